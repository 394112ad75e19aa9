/*
 * Wires combat into the host. OnEnable registers the combat systems and component types, command
 * handlers, a combat event stream that feeds the combat log, an optional save-load hook, an effect
 * broadcaster and a right-tab shell entry. OnDisable tears these down and resets the controllers.
 * Static fields point at the objects of the most recently enabled instance, so the static entry
 * points can reach the log without an instance; they do nothing while no instance is active. The
 * shared NavalOrganizationController.AfterPublishView hook is set on enable and cleared on
 * disable.
 */
using Torlavan.Api;
using Torlavan.Api.Serialization;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Combat.Systems;
using Torlavan4X.Core.Features.Combat.UI;
using Torlavan4X.Core.Features.Combat.Services;
using Torlavan4X.Core.Features.SystemView;

namespace Torlavan4X.Core.Features.Combat;

/// <summary>
/// Combat system feature module.
/// </summary>
[Feature("torlavan4x.core.combat")]
[FeatureDependency(typeof(CoreFeature))]
public sealed class CombatFeature : IFeature
{
    /// <summary>
    /// Both controllers are created once per feature instance and are readonly, so OnDisable calls
    /// Reset on them and a later enable reuses the same objects.
    /// </summary>
    private readonly CombatLogController _combatLogController = new();
    private readonly EngagementOverviewController _engagementOverviewController = new();
    private CombatEventStreamService? _combatEventStreamService;
    private CombatEffectBroadcaster? _combatEffectBroadcaster;
    private ISaveGameManager? _saveGameManager;

    /// <summary>
    /// These static fields are read by OpenCombatLog, ClearCombatLog and MarkCombatLogClosed, and
    /// they stay null until OnEnable runs.
    /// </summary>
    private static CombatLogController? _activeCombatLogController;
    private static CombatEventStreamService? _activeCombatEventStream;

    /// <summary>
    /// Called when the feature is enabled.
    /// </summary>
    public void OnEnable(IFeatureContext context)
    {
        context.RegisterSystem(new ShipComponentInstantiationSystem());
        context.RegisterSystem(new CombatDetectionSystem(context));
        context.RegisterSystem(new ShieldRegenerationSystem());
        context.RegisterSystem(new WeaponRechargeSystem());
        context.RegisterSystem(new PointDefenseSystem());
        context.RegisterSystem(new FireControlTargetingSystem());
        context.RegisterSystem(new MissileLaunchSystem());
        context.RegisterSystem(new BeamWeaponSystem());
        context.RegisterSystem(new DamageResolutionSystem());
        context.RegisterSystem(new CombatReportSystem(context.Events));
        context.RegisterSystem(new ShipWeaponRangeSnapshotSystem(context.Network));
        context.RegisterSystem(new MissileFlightSystem(context.Events));
        context.RegisterSystem(new TargetCleanupSystem());
        context.RegisterSystem(new FleetActiveEngagementsProjectionSystem());
        context.RegisterSystem(new FleetMissileEngagementsProjectionSystem());
        context.RegisterSystem(
            new EngagementOverviewSyncSystem(context, _engagementOverviewController)
        );
        context.RegisterSystem(new EmptyFleetCleanupSystem());

        // Each combat component type is registered with the host under its own fixed string id.
        context.RegisterComponent<ShipWeaponInstance>("torlavan4x.core.ship_weapon_instance");
        context.RegisterComponent<ShipFireControlInstance>(
            "torlavan4x.core.ship_fire_control_instance"
        );
        context.RegisterComponent<ShipMagazineInstance>(
            "torlavan4x.core.ship_magazine_instance"
        );
        context.RegisterComponent<ShipInternalComponentInstance>(
            "torlavan4x.core.ship_internal_component_instance"
        );
        context.RegisterComponent<WeaponRecharge>("torlavan4x.core.weapon_recharge");
        context.RegisterComponent<WeaponAssignment>("torlavan4x.core.weapon_assignment");
        context.RegisterComponent<ShipCombatOrdersComponent>(
            "torlavan4x.core.ship_combat_orders"
        );
        context.RegisterComponent<ShipArmourDamage>("torlavan4x.core.ship_armour_damage");
        context.RegisterComponent<ShipShieldState>("torlavan4x.core.ship_shield_state");
        context.RegisterComponent<ShipDamageControlPool>(
            "torlavan4x.core.ship_damage_control_pool"
        );
        context.RegisterComponent<PendingBeamHit>("torlavan4x.core.pending_beam_hit");
        context.RegisterComponent<MissileSalvo>("torlavan4x.core.missile_salvo");
        context.RegisterComponent<FleetActiveEngagements>(
            "torlavan4x.core.fleet_active_engagements"
        );
        context.RegisterComponent<FleetMissileEngagements>(
            "torlavan4x.core.fleet_missile_engagements"
        );
        context.RegisterComponent<MissileImpactEvent>("torlavan4x.core.missile_impact_event");
        context.RegisterComponent<BeamAttackReport>("torlavan4x.core.beam_attack_report");
        context.RegisterComponent<MissileAttackReport>("torlavan4x.core.missile_attack_report");
        context.RegisterComponent<MissileLaunchReport>("torlavan4x.core.missile_launch_report");
        context.RegisterComponent<PointDefenseEngagementReport>(
            "torlavan4x.core.point_defense_engagement_report"
        );
        context.RegisterComponent<ShipDestroyedReport>("torlavan4x.core.ship_destroyed_report");
        context.RegisterComponent<WreckComponent>("torlavan4x.core.wreck");
        context.RegisterComponent<MagazineExplosionReport>(
            "torlavan4x.core.magazine_explosion_report"
        );
        _combatLogController.RegisterCommands(context);
        _engagementOverviewController.RegisterCommands(context);
        // After an engagement command, this callback republishes the naval organization view for
        // the calling connection and then refreshes that connection's engagement overview.
        EngagementCommandHandlers.RegisterCommands(
            context,
            (c, connId) =>
            {
                NavalOrganizationController.PublishView(c, connId);
                _engagementOverviewController.RefreshConnection(c, connId);
            }
        );
        // A static hook shared across the process; setting it here means any publish of the naval
        // view also refreshes the engagement overview, not only publishes started by engagement
        // commands.
        NavalOrganizationController.AfterPublishView = (c, connId) =>
        {
            _engagementOverviewController.RefreshConnection(c, connId);
        };
        _activeCombatLogController = _combatLogController;
        // Whenever the stream service invokes this callback, every connection that currently has
        // the combat log open is refreshed.
        _combatEventStreamService = new CombatEventStreamService(
            context.Events,
            () =>
            {
                _combatLogController.RefreshOpenConnections(context);
            }
        );
        // The log controller reads entries from the stream's snapshot method. The provider is set
        // before Start, so any refresh triggered once the stream runs already has a source to read
        // from.
        _combatLogController.SetEntriesProvider(_combatEventStreamService.GetEntriesSnapshot);
        _combatEventStreamService.Start();
        // The stream is exposed to the static entry points only after it has started.
        _activeCombatEventStream = _combatEventStreamService;
        // Saves do not hold the log, so a loaded save starts with an empty one.
        _saveGameManager = (context as IFeatureServiceContext)?.Services?.GetService(typeof(ISaveGameManager)) as ISaveGameManager;
        if (_saveGameManager != null)
            _saveGameManager.LoadCompleted += OnLoadCompleted;
        _combatEffectBroadcaster = new CombatEffectBroadcaster(
            context.Events,
            context.Network,
            context.Logger
        );
        _combatEffectBroadcaster.Start();

        // Adds the Combat Log tab to the right-side shell surface, bound to the
        // core.toggle_combat_log command.
        context.Shell.Register(
            new ShellEntry(
                "combat_log",
                ShellSurface.RightTab,
                "Combat Log",
                Icon.Font("⚔"),
                "core.toggle_combat_log",
                null,
                false,
                1100
            )
        );
    }

    /// <summary>
    /// Called when the feature is disabled.
    /// </summary>
    public void OnDisable()
    {
        // Each service is nulled after it is disposed, so a repeated OnDisable finds nothing to
        // dispose or unsubscribe a second time.
        _combatEffectBroadcaster?.Dispose();
        _combatEffectBroadcaster = null;
        if (_saveGameManager != null)
            _saveGameManager.LoadCompleted -= OnLoadCompleted;
        _saveGameManager = null;
        // The static reference is cleared only while it still points at this instance's stream, so
        // disabling an older instance cannot detach a newer instance's stream.
        if (ReferenceEquals(_activeCombatEventStream, _combatEventStreamService))
            _activeCombatEventStream = null;
        _combatEventStreamService?.Dispose();
        _combatEventStreamService = null;
        if (ReferenceEquals(_activeCombatLogController, _combatLogController))
            _activeCombatLogController = null;
        _combatLogController.Reset();
        _engagementOverviewController.Reset();
        // Clears the shared hook so later view publishes no longer call into this instance's
        // overview controller.
        NavalOrganizationController.AfterPublishView = null;
    }

    /// <summary>
    /// Does nothing when no combat feature is enabled.
    /// </summary>
    internal static void OpenCombatLog(IFeatureContext context, string connectionId)
    {
        _activeCombatLogController?.Open(context, connectionId);
    }

    internal static void ClearCombatLog() => _activeCombatEventStream?.Clear();

    /// <summary>
    /// Only a successful load empties the log; after a failed load the existing entries remain.
    /// </summary>
    private void OnLoadCompleted(object? sender, LoadCompletedEventArgs args)
    {
        if (args.Success)
            _combatEventStreamService?.Clear();
    }

    internal static void MarkCombatLogClosed(string connectionId)
    {
        _activeCombatLogController?.MarkClosed(connectionId);
    }
}
