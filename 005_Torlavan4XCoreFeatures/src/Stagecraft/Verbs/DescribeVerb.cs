using System.Linq;
using System.Text.Json;
using Torlavan.Api.World;
namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// describe: list every registered verb with its name and parameter schema, so an author
/// discovers what the engine can do without reading every verb class.
/// </summary>
public sealed class DescribeVerb : IStageAction
{
    public string Verb => "describe";

    public JsonElement ParamSchema { get; } = StageJson.Schema(@"{
  ""type"": ""object"",
  ""additionalProperties"": false,
  ""properties"": {
    ""requestId"": { ""type"": ""string"" }
  }
}");

    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        // The registry is process state held by StagecraftFeature.Registry.
        var registry = StagecraftFeature.Registry;
        // The registry is static process state and can be null when the feature has not set it up;
        // that is reported as a failure, not an exception.
        if (registry == null)
        {
            return StageResult.Failure("Stagecraft registry is not available.");
        }

        // The schema is copied as the verb's own JsonElement, so the payload carries each verb's
        // schema exactly as declared, and the order follows registry.All().
        var verbs = registry.All()
            .Select(v => new VerbDescriptor { Verb = v.Verb, ParamSchema = v.ParamSchema })
            .ToList();

        return StageResult.Success(data: new { verbs });
    }
}

/// <summary>Describe-verb payload element: one verb's name plus its raw JSON parameter schema.</summary>
public sealed class VerbDescriptor
{
    public string Verb { get; set; } = string.Empty;
    public JsonElement ParamSchema { get; set; }
}
