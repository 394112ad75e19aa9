/*
 * Exposes create, read, update and delete for UI definition files under api/studio, handing path
 * checks, reading, writing, creation and deletion to UiFileDiscoveryService. Writes are accepted
 * only when the body parses as JSON. Update and create first test existence with LoadFile, so
 * update answers 404 for a missing file and create answers 409 for one that already exists. After
 * a successful update or create, every SignalR client of GameHub is sent the file path through
 * OnUiFileChanged. A failed broadcast is only logged and leaves the HTTP response unchanged. The
 * schema endpoint returns the raw text of a schema file.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Torlavan.Server.DTOs;
using Torlavan.Server.Hubs;
using Torlavan.Server.Services;

namespace Torlavan.Server.Controllers;

/// <summary>
/// Controller for LVT Studio UI file editing
/// </summary>
[ApiController]
[Route("api/studio")]
public sealed class LvtStudioController : ControllerBase
{
    private readonly UiFileDiscoveryService _fileService;
    private readonly IHubContext<GameHub, IGameClient> _hubContext;
    private readonly ILogger<LvtStudioController> _logger;

    public LvtStudioController(
        UiFileDiscoveryService fileService,
        IHubContext<GameHub, IGameClient> hubContext,
        ILogger<LvtStudioController> logger)
    {
        _fileService = fileService;
        _hubContext = hubContext;
        _logger = logger;
    }

    /// <summary>
    /// Get all UI files with metadata
    /// </summary>
    [HttpGet("ui-files")]
    [ProducesResponseType(typeof(IReadOnlyList<UiFileInfo>), 200)]
    public ActionResult<IReadOnlyList<UiFileInfo>> GetUiFiles()
    {
        var files = _fileService.GetAllUiFiles();
        return Ok(files);
    }

    /// <summary>
    /// Get specific UI file content
    /// </summary>
    [HttpGet("ui-files/{*path}")]
    [ProducesResponseType(typeof(UiFileContent), 200)]
    [ProducesResponseType(404)]
    [ProducesResponseType(400)]
    public ActionResult<UiFileContent> GetUiFile(string path)
    {
        // IsValidPath runs before any file access, so a rejected path returns 400 without calling
        // LoadFile.
        if (!_fileService.IsValidPath(path))
        {
            return BadRequest(new { error = "Invalid file path" });
        }

        var content = _fileService.LoadFile(path);

        // A null result from LoadFile is treated as "not found".
        if (content == null)
        {
            return NotFound(new { error = "File not found", path });
        }

        return Ok(content);
    }

    /// <summary>
    /// Update UI file content
    /// </summary>
    [HttpPut("ui-files/{*path}")]
    [ProducesResponseType(204)]
    [ProducesResponseType(400)]
    [ProducesResponseType(404)]
    [ProducesResponseType(500)]
    public async Task<IActionResult> UpdateUiFile(string path, [FromBody] UiFileContent request)
    {
        if (!_fileService.IsValidPath(path))
        {
            return BadRequest(new { error = "Invalid file path" });
        }

        // IsNullOrEmpty lets whitespace-only content through to the JSON check. There it fails to
        // parse and yields 400 Invalid JSON.
        if (request == null || string.IsNullOrEmpty(request.Content))
        {
            return BadRequest(new { error = "Content is required" });
        }

        // Validate JSON
        if (!IsValidJson(request.Content, out var error))
        {
            return BadRequest(new { error = "Invalid JSON: " + error });
        }

        // Saving only overwrites a file that exists; new files go through POST.
        if (_fileService.LoadFile(path) == null)
        {
            return NotFound(new { error = "File not found", path });
        }

        // A false result from SaveFile becomes 500, and in that case no broadcast is sent.
        var success = _fileService.SaveFile(path, request.Content);

        if (!success)
        {
            return StatusCode(500, new { error = "Failed to save file" });
        }

        // Trigger SignalR notification
        await BroadcastUiFileChangedAsync(path);

        return NoContent();
    }

    /// <summary>
    /// Create new UI file
    /// </summary>
    [HttpPost("ui-files")]
    [ProducesResponseType(typeof(UiFileInfo), 201)]
    [ProducesResponseType(400)]
    [ProducesResponseType(409)]
    public async Task<ActionResult<UiFileInfo>> CreateUiFile([FromBody] CreateFileRequest request)
    {
        if (request == null)
        {
            return BadRequest(new { error = "Request body is required" });
        }

        // Create does not call IsValidPath. An unusable path is left to CreateFile, and its null
        // result is answered below with 400.
        if (string.IsNullOrWhiteSpace(request.Path))
        {
            return BadRequest(new { error = "Path is required" });
        }

        if (string.IsNullOrEmpty(request.Content))
        {
            return BadRequest(new { error = "Content is required" });
        }

        // Validate JSON
        if (!IsValidJson(request.Content, out var error))
        {
            return BadRequest(new { error = "Invalid JSON: " + error });
        }

        // Check if file already exists
        var existing = _fileService.LoadFile(request.Path);
        // If LoadFile can already read the path, the request becomes a 409 conflict instead of an
        // overwrite.
        if (existing != null)
        {
            return Conflict(new { error = "File already exists", path = request.Path });
        }

        var fileInfo = _fileService.CreateFile(request.Path, request.Content);

        if (fileInfo == null)
        {
            return BadRequest(new { error = "Failed to create file. Check path format." });
        }

        // Trigger SignalR notification
        await BroadcastUiFileChangedAsync(request.Path);

        // The Location header is built for GetUiFile from fileInfo.Path, the path as returned by
        // CreateFile. The broadcast above sends request.Path instead.
        return CreatedAtAction(nameof(GetUiFile), new { path = fileInfo.Path }, fileInfo);
    }

    /// <summary>
    /// Delete UI file
    /// </summary>
    [HttpDelete("ui-files/{*path}")]
    [ProducesResponseType(204)]
    [ProducesResponseType(400)]
    [ProducesResponseType(404)]
    public IActionResult DeleteUiFile(string path)
    {
        if (!_fileService.IsValidPath(path))
        {
            return BadRequest(new { error = "Invalid file path" });
        }

        // Check if file exists
        var existing = _fileService.LoadFile(path);
        if (existing == null)
        {
            return NotFound(new { error = "File not found", path });
        }

        // Existence is checked first so that a missing file gives 404. A false DeleteFile result
        // therefore means the removal itself failed and becomes 500. No change broadcast is sent
        // for deletes.
        var success = _fileService.DeleteFile(path);

        if (!success)
        {
            return StatusCode(500, new { error = "Failed to delete file" });
        }

        return NoContent();
    }

    /// <summary>
    /// Get UI schema (for editor autocomplete)
    /// </summary>
    [HttpGet("schema")]
    [ProducesResponseType(typeof(System.Text.Json.JsonDocument), 200)]
    [ProducesResponseType(404)]
    public ActionResult GetSchema()
    {
        var schemaPath = _fileService.GetSchemaPath();

        // An empty path from GetSchemaPath and a path with no file on disk both give 404.
        if (string.IsNullOrEmpty(schemaPath) || !System.IO.File.Exists(schemaPath))
        {
            return NotFound(new { error = "UI schema not found" });
        }

        var schemaContent = System.IO.File.ReadAllText(schemaPath);
        // The file text is returned as-is with an application/json content type; it is not parsed
        // or validated here.
        return Content(schemaContent, "application/json");
    }

    /// <summary>
    /// Parses the content once to confirm it is well-formed JSON, then disposes the document right
    /// away. On a JsonException the parser's message is passed out through error for the 400
    /// response. Both callers reject null or empty content first, so Parse never receives null from
    /// them.
    /// </summary>
    private static bool IsValidJson(string content, out string? error)
    {
        error = null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(content);
            return true;
        }
        catch (System.Text.Json.JsonException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Sends the path to all connected clients after a successful save or create. Any exception is
    /// caught and logged as a warning, so a file change that was already made is still reported to
    /// the caller as a success.
    /// </summary>
    private async Task BroadcastUiFileChangedAsync(string filePath)
    {
        try
        {
            _logger.LogInformation("Broadcasting UI file change: {FilePath}", filePath);
            await _hubContext.Clients.All.OnUiFileChanged(filePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast UI file change: {FilePath}", filePath);
        }
    }
}
