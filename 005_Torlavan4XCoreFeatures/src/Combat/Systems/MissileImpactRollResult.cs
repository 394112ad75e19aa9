using Torlavan.Api.Features.Components;
using Torlavan.Api.Features.Factions;
using Torlavan.Api.Features.Game.Systems;
using Torlavan.Api.Features.Orders;
using Torlavan.Api.Features.Ships.Systems;
using Torlavan.Api.Features.StarSystems.Systems;
using Torlavan.Api.Services.GameTick;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Combat.Models;
using Torlavan4X.Core.Features.Combat.Orders;
using Torlavan4X.Core.Features.Game.Circumstance.Comp;
using Torlavan4X.Core.Features.Game;

namespace Torlavan4X.Core.Features.Combat.Systems;

/// <summary>
/// Outcome of one missile impact roll; a readonly record struct, so it compares by value and
/// deconstructs in parameter order.
/// </summary>
internal readonly record struct MissileImpactRollResult(int Hits, int DecoysConsumed, int MissesRemaining);
