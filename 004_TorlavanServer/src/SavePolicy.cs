/*
 * Reports development-host status as the save policy's dev-build flag, read from the injected host
 * environment.
 */
using Microsoft.Extensions.Hosting;
using Torlavan.Api;

namespace Torlavan.Server;

public sealed class SavePolicy : ISavePolicy
{
    private readonly IHostEnvironment _environment;

    public SavePolicy(IHostEnvironment environment)
    {
        _environment = environment;
    }

    public bool IsDevBuild => _environment.IsDevelopment();
}
