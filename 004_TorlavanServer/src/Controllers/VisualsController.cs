/*
 * Serves the visual definitions from VisualDefinitionService through one GET endpoint, returning
 * the service's list unchanged with status 200.
 */
using Microsoft.AspNetCore.Mvc;
using Torlavan.Api.Client;
using Torlavan.Server.Services;

namespace Torlavan.Server.Controllers;

[ApiController]
[Route("api/visuals")]
public sealed class VisualsController : ControllerBase
{
    private readonly VisualDefinitionService _service;

    public VisualsController(VisualDefinitionService service)
    {
        _service = service;
    }

    [HttpGet("definitions")]
    public ActionResult<IReadOnlyList<VisualDefinition>> GetDefinitions()
    {
        return Ok(_service.GetDefinitions());
    }
}
