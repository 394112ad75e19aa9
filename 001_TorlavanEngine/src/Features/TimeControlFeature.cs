/*
 * Registers speed-control commands that set IGameLoop.TimeScale and push the new value to clients
 * as a UI.Patch broadcast. The fixed commands set 0, 1 or 5. core.set_speed takes a number from a
 * JSON or text payload, and core.request_speed accepts the same payloads but is registered only in
 * SinglePlayer mode. core.toggle_pause switches between 0 and the last positive speed. That speed
 * is stored in _lastNonZeroSpeed, which SetSpeed updates.
 */
using System;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Api.Network;
using Torlavan.Api.UI;

namespace Torlavan.Engine.Features
{
    [FeatureAttribute("core.time_controls")]
    public class TimeControlFeature : IFeature
    {
        private INetworkService? _network;
        /// <summary>
        /// Starts at 1.0 so a toggle from pause before any positive speed was set resumes at normal
        /// speed.
        /// </summary>
        private double _lastNonZeroSpeed = 1.0;

        public void OnEnable(IFeatureContext context)
        {
            _network = context.Network;

            context.CommandDispatcher.Register("core.set_speed", HandleSpeedCommand);

            var mode = context.Config.Get<string>("Server", "Mode") ?? string.Empty;
            // Server:Mode is trimmed and compared without case, so " singleplayer " also enables
            // core.request_speed.
            if (mode.Trim().Equals("SinglePlayer", StringComparison.OrdinalIgnoreCase))
            {
                context.CommandDispatcher.Register("core.request_speed", HandleSpeedCommand);
            }

            // The payload is ignored; these commands always pass their fixed factor to SetSpeed.
            context.CommandDispatcher.Register("core.speed_pause", (ctx, _) => SetSpeed(ctx, 0.0));
            context.CommandDispatcher.Register("core.speed_normal", (ctx, _) => SetSpeed(ctx, 1.0));
            context.CommandDispatcher.Register("core.speed_fast", (ctx, _) => SetSpeed(ctx, 5.0));

            context.CommandDispatcher.Register("core.toggle_pause", (ctx, _) =>
            {
                var gl = ctx.Services.GetService<IGameLoop>();
                if (gl is null) return;

                // Exact comparison with 0.0. For example, after core.speed_fast the first toggle
                // sets 0 and the second restores 5.
                var next = gl.TimeScale == 0.0 ? _lastNonZeroSpeed : 0.0;
                SetSpeed(ctx, next);
            });
        }

        public void OnDisable()
        {
        }

        private class SpeedPayload
        {
            public double Factor { get; set; }
        }

        private void HandleSpeedCommand(CommandContext ctx, object payload)
        {
            // A JsonElement is read by shape: a bare number, an object with a numeric "factor", or
            // an object with "value" as a number or numeric string.
            if (payload is JsonElement rawElement)
            {
                try
                {
                    var factor = 0.0;
                    // factor starts at 0.0 and is passed to SetSpeed even when no shape matches,
                    // so an unrecognised JSON payload pauses the game.
                    if (rawElement.ValueKind == JsonValueKind.Number)
                    {
                        factor = rawElement.GetDouble();
                    }
                    else if (rawElement.ValueKind == JsonValueKind.Object)
                    {
                        // A numeric "factor" takes priority, and "value" is read only when
                        // "factor" is absent or not a number.
                        if (rawElement.TryGetProperty("factor", out var factorElement) && factorElement.ValueKind == JsonValueKind.Number)
                        {
                            factor = factorElement.GetDouble();
                        }
                        else if (rawElement.TryGetProperty("value", out var valElement))
                        {
                            if (valElement.ValueKind == JsonValueKind.Number)
                                factor = valElement.GetDouble();
                            else if (valElement.ValueKind == JsonValueKind.String && double.TryParse(valElement.GetString(), out var parsed))
                                factor = parsed;
                        }
                    }

                    SetSpeed(ctx, factor);
                }
                catch (Exception ex)
                {
                    ctx.Logger.LogException("TimeControls", ex);
                }
            }
            else
            {
                // A non-JSON payload is parsed from its ToString text, and a null payload or text
                // that does not parse leaves the speed unchanged.
                var s = payload?.ToString();
                if (s != null && double.TryParse(s, out var factor))
                {
                    SetSpeed(ctx, factor);
                }
            }
        }

        private void SetSpeed(CommandContext ctx, double speed)
        {
            var gl = ctx.Services.GetService<IGameLoop>();
            if (gl != null)
            {
                // Zero and negative speeds are applied but not remembered, so a toggle from pause
                // resumes at the last positive value.
                if (speed > 0)
                    _lastNonZeroSpeed = speed;

                gl.TimeScale = speed;
                // Invariant "0.##" keeps at most two decimals: 5 gives "5", 1.5 gives "1.5" and
                // 0.333 gives "0.33".
                var speedStr = speed.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                // The broadcast task is discarded and not awaited, and nothing is sent when no
                // network service was supplied at enable time.
                _ = _network?.BroadcastEventAsync("UI.Patch", new
                {
                    patches = new[]
                    {
                        new { id = "hud_speed_preset", prop = "SelectedValue", val = speedStr }
                    }
                });
                ctx.Logger.Log("TimeControls", LogLevel.Info, $"Set Game Speed to {speed}x (TimeScale={gl.TimeScale})");
            }
        }
    }
}
