using Torlavan.Api.Serialization;

namespace Torlavan4X.Core.Features.Driver;

/// <summary>
/// A typed load-save payload: the save to load and what to do with data of missing mods. Its text
/// form is the save name, which is how the load handler reads the name of a non-JSON payload.
/// </summary>
public sealed record LoadSaveRequest(string SaveName, ModMismatchAction Policy = ModMismatchAction.RemoveMissingData)
{
    public override string ToString() => SaveName;
}
