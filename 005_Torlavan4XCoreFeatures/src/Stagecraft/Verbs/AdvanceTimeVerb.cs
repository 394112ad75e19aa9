/*
 * Sets how fast the game loop runs from one verb call. It takes the loop from the context's
 * services, and picks a time scale by priority: an explicit pause first, then speed, then ticks or
 * days, then a default of 1. It writes that scale to the loop's TimeScale, logs it, and returns
 * the scale with a readable description.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.World;
namespace Torlavan4X.Core.Features.Stagecraft.Verbs;

/// <summary>
/// advance_time: run or pause the simulation by setting the game loop's TimeScale;
/// TimeScale=0 pauses.
/// </summary>
public sealed class AdvanceTimeVerb : IStageAction
{
    /// <summary>
    /// This name is also what the describe verb reports for this action.
    /// </summary>
    public string Verb => "advance_time";

    /// <summary>
    /// The schema rejects unknown properties and negative speed, but Execute clamps a negative
    /// speed to 0 on its own as well.
    /// </summary>
    public JsonElement ParamSchema { get; } = StageJson.Schema(@"{
  ""type"": ""object"",
  ""additionalProperties"": false,
  ""properties"": {
    ""speed"": { ""type"": ""number"", ""minimum"": 0, ""description"": ""Time scale to set (0 = pause)."" },
    ""pause"": { ""type"": ""boolean"", ""description"": ""If true, pauses the sim (TimeScale=0)."" },
    ""ticks"": { ""type"": ""integer"", ""minimum"": 1, ""description"": ""v1: unpauses at speed 1 (discrete stepping deferred)."" },
    ""days"": { ""type"": ""number"", ""minimum"": 0, ""description"": ""v1: unpauses at speed 1 (discrete stepping deferred)."" },
    ""requestId"": { ""type"": ""string"" }
  }
}");

    public StageResult Execute(StageContext ctx, JsonElement args)
    {
        // Failing here returns before any branch runs, so nothing is set or logged without a loop.
        if (ctx.Services.GetService(typeof(IGameLoop)) is not IGameLoop loop)
        {
            return StageResult.Failure("Game loop is not available; cannot control simulation speed.");
        }

        double timeScale;
        string description;

        // Pause wins when "pause" is true (or "true"); {"pause": false, "speed": 2} runs at speed 2.
        if ((StageJson.HasField(args, "pause") && args.GetProperty("pause").ValueKind == JsonValueKind.True)
            || StageJson.GetString(args, "pause") == "true")
        {
            timeScale = 0.0;
            description = "paused";
        }
        else if (StageJson.GetDouble(args, "speed") is { } speed)
        {
            // A negative speed clamps to 0 and is described as paused. A speed of 2.5 gives "speed
            // 2.5", since the format keeps up to three decimals.
            timeScale = speed < 0.0 ? 0.0 : speed;
            description = timeScale == 0.0 ? "paused" : $"speed {timeScale:0.###}";
        }
        else if (StageJson.GetInt(args, "ticks") is not null || StageJson.GetDouble(args, "days") is not null)
        {
            // Ticks and days only need to be present. Their values are never read, and any speed
            // given alongside them takes precedence.
            timeScale = 1.0;
            description = "running (speed 1; discrete tick-stepping deferred — see PRD Q1)";
        }
        else
        {
            // Calling with no arguments resumes at speed 1 rather than leaving the current scale
            // in place.
            timeScale = 1.0;
            description = "running (speed 1)";
        }

        loop.TimeScale = timeScale;

        // The logger is optional, and the null-conditional skips logging when it is absent.
        ctx.Logger?.Info("Stagecraft", $"advance_time: set TimeScale={timeScale} ({description}).");

        // The note is chosen on timeScale > 0, so a clamped or zero speed reports "Simulation
        // paused".
        return StageResult.Success(data: new
        {
            timeScale,
            description,
            note = timeScale > 0.0
                ? "Simulation is now running; systems will tick over subsequent frames."
                : "Simulation paused."
        });
    }
}
