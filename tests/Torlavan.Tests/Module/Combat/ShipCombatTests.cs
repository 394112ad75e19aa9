/*
 * Tests ship combat in two ways. End-to-end tests start a server or quick-start session, turn on
 * Space Master mode by console and spawn hostile fleets at Survey Squadron 1's position. They then
 * drive the clock with RunUntilAsync and wait on beam events, event-log entries or UI patches. UI
 * tests walk the JSON of views and overlays with Find and Descendants from SweepFleetTests, and
 * send the commands a node carries as a click or drop would. The remaining tests call single
 * systems directly on the local World, covering shield regeneration, damage through armour, target
 * cleanup and missile flight.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Torlavan.Api;
using Torlavan.Engine.ECS;
using Torlavan.Engine.Events;
using Torlavan.Engine.Logging;
using Torlavan.Tests.Engine;
using Torlavan.Tests.Module.Session;
using Torlavan.Tests.Module.Ships;
using Torlavan.Tests.Server;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Combat.Events;
using Torlavan4X.Core.Features.Combat.Systems;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.EventLog.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Features.Sensors.Components;
using Torlavan4X.Core.Features.Sensors.Enums;
using Torlavan4X.Core.Features.Ship.Components;
using Torlavan4X.Core.Features.SystemView;

using static Torlavan.Tests.Module.SystemView.SweepFleetTests;

namespace Torlavan.Tests.Module.Combat;

/// <summary>
/// Tests in one xUnit collection run one after another, so those that share the working directory
/// do not overlap.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public sealed class ShipCombatTests
{
    /// <summary>
    /// Used only by the tests that run systems directly; the server tests use the server's own
    /// world.
    /// </summary>
    private readonly World _world = new();

    [Fact]
    public async Task AHostileFleetAtEarthIsSeenByTheSurveyShipsSensorsAndTradesFireWithAnArmedPlayerShip()
    {
        using var server = new ServerFixture();
        var world = server.Services.GetRequiredService<IWorld>();
        // Filled by the event handler while the test polls it, so every access takes a lock on the
        // list.
        var shots = new List<(long Attacker, long Target)>();
        server.Services.GetRequiredService<IEventBus>().Subscribe<CombatBeamAttackEvent>(e =>
        {
            lock (shots) shots.Add((e.AttackerId.Id, e.TargetId.Id));
        });
        await using var player = await server.QuickStartAsync();
        // Space Master mode is confirmed on before the spawn command is sent.
        Assert.StartsWith("Space Master mode is now ACTIVE.", await player.ConsoleAsync(server, "sm.toggle"));
        // Balanced: beam escorts, a missile boat and a sensor picket, built from the module's
        // designs, where the survey fleet orbits Earth.
        var survey = (await server.LookupAsync("Survey Squadron 1")).Single();
        // Invariant formatting keeps a dot as decimal separator whatever the test machine's
        // culture, so the console parses the coordinates.
        var spawned = await player.ConsoleAsync(server, FormattableString.Invariant(
            $"core.sm_spawn_hostile_fleet {survey.GetProperty("x").GetDouble()} {survey.GetProperty("y").GetDouble()}"));
        // The new race's id is read out of the console reply text.
        var hostiles = long.Parse(Regex.Match(spawned, @"Race ID: (\d+)").Groups[1].Value);
        var races = new Dictionary<long, long>();
        // Maps ship entity id to race, built once after the spawn; ships spawned later are
        // missing, so lookups on them give 0.
        world.ForEach((EntityId id, ref ShipInstance ship) => races[id.Id] = ship.RaceEntityId);
        // The player's race is taken as the first race among ships that is not the hostiles'.
        var humans = races.Values.First(r => r != hostiles);

        // The hostiles close on the survey ships at Earth; the survey ships' active sensor holds them.
        await RunUntilAsync(player, () => { lock (shots) return shots.Any(s => races.GetValueOrDefault(s.Target) == humans); });
        var contacts = new List<SensorContact>();
        world.ForEach((EntityId _, ref SensorContact contact) => contacts.Add(contact));
        // The player's side must hold the hostiles as an active-sensor contact, not only be shot
        // by them.
        Assert.Contains(contacts, c => c.DetectingFactionId == humans && c.ContactFactionId == hostiles && c.ContactMethod == ContactMethod.Active);

        // An armed ship of the player's joins at Earth and is ordered to fire at will.
        var defender = (await server.StageAsync("spawn_ship", new { player = "Humans", @class = "Hostile Beam Escort", at = "Earth" }))
            .GetProperty("created")[0].GetProperty("id").GetProperty("id").GetInt64();
        // The commands after the selection carry no payload and act on the selected ship; the 300
        // ms pauses let each command take effect before the next.
        foreach (var (command, payload) in new (string, object?)[]
                 {
                     ("core.toggle_naval_organization", null),
                     ("core.system_view.select_naval_node", new { nodeType = "Ship", entityId = defender }),
                     ("core.naval_org.ship_combat_auto_assign_fc", null),
                     ("core.naval_org.ship_combat_fire_at_will", null),
                 })
        {
            await player.SendCommandAsync(command, payload);
            await Task.Delay(300);
        }

        // The defender is matched by id directly, since it was spawned after the race map was
        // built.
        await RunUntilAsync(player, () => { lock (shots) return shots.Any(s => s.Attacker == defender && races.GetValueOrDefault(s.Target) == hostiles); });
    }

    [Fact]
    public async Task AtHighSpeedTheBeamAttackInTheDefendersLogNamesTheDetectedAttacker()
    {
        await using var session = await QuickStartSession.StartAsync();
        var logged = new List<string>();
        session.Server.Services.GetRequiredService<IEventBus>().Subscribe<GameEventOccurred>(e =>
        {
            lock (logged) logged.Add(e.EventDescription.ToString());
        });
        await session.Player.ConsoleAsync(session.Server, "sm.toggle");
        // The hostiles' fleet, with its sensor picket, holds station two million km from Earth; one
        // of their escorts and an armed ship of the player's orbit Earth together.
        var survey = (await session.Server.LookupAsync("Survey Squadron 1")).Single();
        await session.Player.ConsoleAsync(session.Server, FormattableString.Invariant(
            $"core.sm_spawn_hostile_fleet {survey.GetProperty("x").GetDouble() + 2e6} {survey.GetProperty("y").GetDouble()}"));
        await session.Server.StageAsync("spawn_ship", new { player = "Unknown Hostiles", @class = "Hostile Beam Escort", at = "Earth" });
        // The id from the spawn reply is wrapped as an EntityId so it can be passed to
        // ShipCombatService.
        var defender = new EntityId((await session.Server.StageAsync("spawn_ship", new { player = "Humans", @class = "Hostile Beam Escort", at = "Earth" }))
            .GetProperty("created")[0].GetProperty("id").GetProperty("id").GetInt64(), 0);
        // The sensors find the hostiles; then weapons to fire controls (R1 tracking), fire at will
        // and open fire, as the naval window's Ship Combat buttons do.
        var firing = 0;
        // Runs 300 ms of 3600x time and then reapplies the orders on the game loop thread, until
        // at least one of the defender's fire controls is set to open fire or 30 s of waits pass.
        for (var waited = 0; waited < 30_000 && firing == 0; waited += 300)
        {
            await session.RunAsync(3600, 300);
            await session.OnGameLoopAsync(w =>
            {
                ShipCombatService.AutoAssignFC(w, defender, 1250);
                ShipCombatService.FireAtWill(w, defender, EntityId.Invalid);
                ShipCombatService.SetOpenFireAll(w, defender, true);
                // Counts the defender's fire controls that are set to open fire, which ends the
                // loop.
                w.ForEach((EntityId _, ref ShipFireControlInstance fc) => firing += fc.ShipEntityId == defender && fc.OpenFire ? 1 : 0);
            });
        }

        // At 3600x the beams fire in the frame's tail step, a game minute past the last detection
        // increment, which found the player's ship.
        await RunUntilAsync(session.Player, () => { lock (logged) return logged.Any(d => d.StartsWith("Beam Attack (")); }, 3600);
        // The first beam attack entry in the log must name the defender as the attacker.
        lock (logged)
            Assert.Equal("Beam Attack (Defender)", logged.First(d => d.StartsWith("Beam Attack (")));
    }

    [Fact]
    public async Task ASensorContactClickedInTheContactsPanelShowsItsDetails()
    {
        using var server = new ServerFixture();
        var world = server.Services.GetRequiredService<IWorld>();
        await using var player = await server.QuickStartAsync();
        await player.ConsoleAsync(server, "sm.toggle");
        var survey = (await server.LookupAsync("Survey Squadron 1")).Single();
        await player.ConsoleAsync(server, FormattableString.Invariant(
            $"core.sm_spawn_hostile_fleet {survey.GetProperty("x").GetDouble()} {survey.GetProperty("y").GetDouble()}"));
        // Waits until the world holds at least one sensor contact, so the contacts tree has a leaf
        // to click.
        await RunUntilAsync(player, () => { var any = false; world.ForEach((EntityId _, ref SensorContact c) => any = true); return any; });

        // Recording the message count makes the wait below look only at messages received after
        // this point.
        var since = player.Count;
        await player.SendCommandAsync("system_view.switch_side_tab", new { tabId = "contacts" });
        await player.SendCommandAsync("core.system_view.set_contact_age_filter", new { selectedValue = "All" });
        var patch = await player.WaitForAsync("UI.Patch", p => ContactsPatch(p, "sv_sensor_contacts_tree", v => Descendants(v).Any(IsContactLeaf)), since);
        // The leaf is taken from the last patch of the tree view, the latest state sent.
        var leaf = Descendants(ContactsValue(patch, "sv_sensor_contacts_tree")).First(IsContactLeaf);

        since = player.Count;
        // The leaf's own command and payload are sent back, as a click on it does.
        await player.SendCommandAsync(leaf.GetProperty("command").GetString()!, leaf.GetProperty("commandPayload"));
        // The detail panel's value turning true shows it was opened for the contact.
        await player.WaitForAsync("UI.Patch", p => ContactsPatch(p, "sv_sensor_contact_detail_panel", v => v.ValueKind == JsonValueKind.True), since);

        static bool IsContactLeaf(JsonElement n) => n.TryGetProperty("id", out var id) && id.GetString()!.StartsWith("sensor_contact_");
    }

    [Fact]
    public async Task TheContactsAgeFilterOffersTheAgeItFiltersBy()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        // The age choices are read from the first system view update, before the contacts tab is
        // opened.
        var view = await player.WaitForAsync("UI.Update", u => SessionClient.ViewId(u) == "system_view");
        var choices = Find(view, "sv_sensor_contact_age_group")!.Value.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("value").GetString()).ToList();

        var since = player.Count;
        await player.SendCommandAsync("system_view.switch_side_tab", new { tabId = "contacts" });
        var patch = await player.WaitForAsync("UI.Patch", p => ContactsPatch(p, "sv_sensor_contact_age_group", _ => true), since);

        // After switching tabs, the filter shows a value that is among the choices it offered.
        Assert.Contains(ContactsValue(patch, "sv_sensor_contact_age_group").GetString(), choices);
    }

    [Fact]
    public async Task AWeaponDraggedOntoAFireControlInTheEngagementWindowIsAssignedToIt()
    {
        using var server = new ServerFixture();
        await using var player = await server.QuickStartAsync();
        var ship = await Torlavan.Tests.Module.SystemView.SweepFleetTests.ArmedShipAtEarthAsync(server, player);

        await player.SendAndWaitForViewAsync("core.toggle_naval_organization", null, "naval_organization");
        var since = player.Count;
        await player.SendCommandAsync("core.engagement.open", new { shipId = ship });
        // Waits for the engagement overlay whose assignment tree already lists beam weapons.
        var overlay = await player.WaitForAsync("UI.OverlayWindows", o => Find(o, "engagement_assignment_tree") is { } t
            && Descendants(t).Any(n => Id(n).StartsWith("shipcombat:BeamWeapon:")), since);
        var tree = Find(overlay, "engagement_assignment_tree")!.Value;
        // A fire control with no weapon under it is chosen, so the weapon showing up as its child
        // proves the move.
        var fc = Descendants(tree).First(n => Id(n).StartsWith("shipcombat:BeamFC:") && Descendants(n).All(c => !Id(c).StartsWith("shipcombat:BeamWeapon:")));
        var weapon = Id(Descendants(tree).First(n => Id(n).StartsWith("shipcombat:BeamWeapon:")));
        // The tree names the command it expects on a node move as a string.
        Assert.True(tree.TryGetProperty("onNodeMoved", out var onNodeMoved) && onNodeMoved.ValueKind == JsonValueKind.String);
        // Sends the tree's move command with the weapon and fire control ids, as dropping the
        // weapon on the fire control does.
        await player.SendCommandAsync(onNodeMoved.GetString()!, new { nodeId = weapon, targetId = Id(fc) });

        since = player.Count;
        // Selecting the ship again makes the server send a patch with the refreshed tree.
        await player.SendCommandAsync("core.engagement.select_ship", new { shipId = ship });
        await player.WaitForAsync("UI.Patch", p => p.TryGetProperty("changes", out var changes)
            && Descendants(changes).Any(n => Id(n) == Id(fc) && Descendants(n).Any(c => Id(c) == weapon)), since);

        // Nodes without a string id give an empty string, so the StartsWith checks on them just
        // fail.
        static string Id(JsonElement n) => n.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString()! : "";
    }

    /// <summary>
    /// True when any entry of the patch's "patches" array is for the given view id and its value
    /// passes the predicate; false when the array is absent.
    /// </summary>
    private static bool ContactsPatch(JsonElement patch, string id, Func<JsonElement, bool> match)
        => patch.TryGetProperty("patches", out var patches) && patches.EnumerateArray()
            .Any(p => p.TryGetProperty("viewId", out var v) && v.GetString() == id && match(p.GetProperty("val")));

    [Fact]
    public async Task AnotherRacesShipIsNeitherSentToOverhaulNorHasItsTransponderSwitchedUnlessBySpaceMaster()
    {
        await using var session = await QuickStartSession.StartAsync();
        await session.Server.StageAsync("spawn_npr", new { race_name = "Rivals" });
        // The Rivals race spawned just above, found by name.
        var rivals = session.All<RaceComponent>().Single(r => r.Value.Name.ToString() == "Rivals").Id;
        // The first colony the Rivals own is their home, where their ship is spawned.
        var colony = session.World.GetEntity(session.All<ColonyComponent>().First(c => c.Value.OwnerRaceId.Id == rivals.Id).Id)!;
        var home = colony.Get<MetadataComponent>().Name.ToString();
        var own = session.All<ShipInstance>().First(s => s.Value.ShipName.ToString() == "Columbus 001").Id;
        // Reads the class name of the player's own ship so the rival ship is spawned in the same
        // class.
        var shipClass = session.World.GetEntity(new EntityId(session.World.GetEntity(own)!.Get<ShipClassRef>().ClassEntityId, 0))!.Get<ShipClass>().ClassName.ToString();
        var rival = (await session.Server.StageAsync("spawn_ship", new { player = "Rivals", @class = shipClass, at = home }))
            .GetProperty("created")[0].GetProperty("id").GetProperty("id").GetInt64();
        // Ships join their maintenance groups as time runs; the Rivals' home gets the facilities an NPR's homeworld has.
        await session.OnGameLoopAsync(_ => colony.Get<ColonyIndustryCapacityComponent>().MaintenanceFacilityCount = 25);
        await session.RunAsync(1, 500);
        session.Player.Watch("Sensors.SettingsChanged");
        await session.Player.SendCommandAsync("core.ship_toggle_overhaul", new { shipEntityId = rival });
        await session.Player.SendCommandAsync("core.ship.toggle_transponder", new { shipEntityId = rival });
        // Waiting for the own ship's change gives the two rival commands sent before it time to be
        // handled.
        await session.Player.SendCommandAsync("core.ship.toggle_transponder", new { shipEntityId = own.Id });
        await session.Player.WaitForAsync("Sensors.SettingsChanged", m => m.GetProperty("shipEntityId").GetInt64() == own.Id);
        var ship = session.World.GetEntity(new EntityId(rival, 0))!;
        // Without Space Master mode the rival ship's maintenance state stays at 0 and its
        // transponder stays off.
        Assert.Equal(0, ship.Get<ShipMaintenanceState>().State);
        Assert.False(ship.Get<SensorSettings>().TransponderActive);

        await session.Player.ConsoleAsync(session.Server, "sm.toggle");
        // The same two commands are sent again, now with Space Master mode on.
        await session.Player.SendCommandAsync("core.ship_toggle_overhaul", new { shipEntityId = rival });
        await session.Player.SendCommandAsync("core.ship.toggle_transponder", new { shipEntityId = rival });
        await session.Player.WaitForAsync("Sensors.SettingsChanged", m => m.GetProperty("shipEntityId").GetInt64() == rival);
        // With Space Master mode on, the overhaul order goes through and the state becomes 1.
        Assert.Equal(1, ship.Get<ShipMaintenanceState>().State);
    }

    /// <summary>
    /// Returns the value of the last patch for the view; Last throws when there is none.
    /// </summary>
    private static JsonElement ContactsValue(JsonElement patch, string id)
        => patch.GetProperty("patches").EnumerateArray().Last(p => p.TryGetProperty("viewId", out var v) && v.GetString() == id).GetProperty("val");

    /// <summary>
    /// Lets the game run until the condition holds on the beam reports, starting the clock again
    /// each second as a player does after a new contact pauses the game.
    /// </summary>
    private static async Task RunUntilAsync(GameClient player, Func<bool> condition, int factor = 20)
    {
        // Polls every 100 ms for up to 60 s; if the condition never holds, the final assertion
        // fails.
        for (var waited = 0; waited < 60_000 && !condition(); waited += 100)
        {
            // At 0, 1000, 2000 ms and so on the speed is sent again, restarting a clock that a new
            // contact has paused.
            if (waited % 1000 == 0)
                await player.SendCommandAsync("core.set_speed", new { factor });
            await Task.Delay(100);
        }
        // Pausing and then waiting 300 ms leaves the world settled before the condition is checked
        // once more.
        await player.SendCommandAsync("core.speed_pause");
        await Task.Delay(300);
        Assert.True(condition());
    }

    [Fact]
    public void ShieldsFromTheClassDesignRegenerateToTheirMaximumAndNoFurther()
    {
        // Two generators of strength 10 that each refill in 300 s: 20 points at 1/15 per second.
        var design = _world.CreateEntity();
        // The class design holds two of these generators, so the ship's shield totals 2 × 10 = 20.
        design.Set(new ComponentDesign
        {
            ComponentType = "shield",
            StatsJson = """{"shield_strength":10,"recharge_time":300,"htk":1}""",
        });
        var shipClass = _world.CreateEntity();
        _world.CreateEntity().Set(new ClassComponent
        {
            ShipClassEntityId = shipClass.Id.Id, ComponentDesignEntityId = design.Id.Id, Quantity = 2,
        });
        var ship = _world.CreateEntity();
        ship.Set(new ShipInstance());
        ship.Set(new ShipClassRef { ClassEntityId = shipClass.Id.Id });

        // Instantiation builds the ship's shield state from the class components; it starts raised
        // and full.
        new ShipComponentInstantiationSystem().Update(_world, new GameTime(0, 1, 1));
        var shield = ship.Get<ShipShieldState>();
        Assert.True(shield.ShieldsRaised);
        Assert.Equal(20, shield.MaxStrength, 6);
        Assert.Equal(20, shield.CurrentStrength, 6);

        // Damage has taken 5 points off.
        ship.Get<ShipShieldState>().CurrentStrength = 15;
        var regeneration = new ShieldRegenerationSystem();
        // 60 s at 20/300 = 1/15 per second restores 4 points: 15 + 4 = 19.
        regeneration.Update(_world, new GameTime(60, 60, 1));
        Assert.Equal(19, ship.Get<ShipShieldState>().CurrentStrength, 6);
        // Another 60 s would reach 23, but the strength stops at the maximum of 20.
        regeneration.Update(_world, new GameTime(120, 60, 1));
        Assert.Equal(20, ship.Get<ShipShieldState>().CurrentStrength, 6);

        // Lowered shields stay where they are.
        ship.Get<ShipShieldState>().CurrentStrength = 15;
        ship.Get<ShipShieldState>().ShieldsRaised = false;
        // With shields lowered a full 60 s step restores nothing.
        regeneration.Update(_world, new GameTime(180, 60, 1));
        Assert.Equal(15, ship.Get<ShipShieldState>().CurrentStrength, 6);
    }

    [Fact]
    public void OnlyTheDamageThatGetsThroughTheArmourReachesTheComponentsInside()
    {
        // Armour 4 deep on a ship of ten one-HTK components; a beam of 6 leaves 2 to go inside.
        var shipClass = _world.CreateEntity();
        shipClass.Set(new ShipClassStats { ArmourRating = 4 });
        var ship = _world.CreateEntity();
        ship.Set(new ShipInstance());
        ship.Set(new ShipClassRef { ClassEntityId = shipClass.Id.Id });
        // Eight armour columns are set; the hit damages one of them.
        ship.Set(new ShipArmourDamage { ColumnCount = 8 });
        for (var i = 0; i < 10; i++)
            _world.CreateEntity().Set(new ShipInternalComponentInstance { ShipEntityId = ship.Id, ComponentIndex = i, CurrentHTK = 1, MaxHTK = 1 });
        // The pending hit entity is how a beam's damage is handed to DamageResolutionSystem.
        _world.CreateEntity().Set(new PendingBeamHit { TargetEntityId = ship.Id, Damage = 6 });

        // Every roll is 0: no spall, and each point inside destroys one component.
        new DamageResolutionSystem(() => 0).Update(_world, new GameTime(5, 5, 1));

        var intact = 0;
        _world.ForEach((EntityId _, ref ShipInternalComponentInstance c) => intact += c.CurrentHTK > 0 ? 1 : 0);
        // 6 damage minus 4 armour leaves 2 points inside, each destroying one of the ten one-HTK
        // components: 10 − 2 = 8.
        Assert.Equal(8, intact);
        // Column 4 records the full armour depth of 4 that the beam cut through.
        Assert.Equal(4, ship.Get<ShipArmourDamage>().GetDamageAt(4));
    }

    [Fact]
    public void TargetCleanupDropsDestroyedTargetsAndAssignmentsToVanishedFireControls()
    {
        var wreck = _world.CreateEntity();
        wreck.Set(new ShipInstance { Destroyed = true });
        var live = _world.CreateEntity();
        live.Set(new ShipInstance());
        var onWreck = _world.CreateEntity();
        onWreck.Set(new ShipFireControlInstance { TargetEntityId = wreck.Id });
        var onLive = _world.CreateEntity();
        onLive.Set(new ShipFireControlInstance { TargetEntityId = live.Id });
        var goneFireControl = _world.CreateEntity();
        goneFireControl.Set(new ShipFireControlInstance());
        var orphanWeapon = _world.CreateEntity();
        // This weapon points to a fire control that is destroyed just below, before cleanup runs.
        orphanWeapon.Set(new WeaponAssignment { AssignedFCId = goneFireControl.Id });
        var weapon = _world.CreateEntity();
        weapon.Set(new WeaponAssignment { AssignedFCId = onLive.Id });
        _world.DestroyEntity(goneFireControl.Id);

        // Cleanup must clear the target on the wreck and the weapon's link to the vanished fire
        // control, leaving the live ones as they are.
        new TargetCleanupSystem().Update(_world, new GameTime(5, 5, 1));

        Assert.Equal(EntityId.Invalid, onWreck.Get<ShipFireControlInstance>().TargetEntityId);
        Assert.Equal(live.Id, onLive.Get<ShipFireControlInstance>().TargetEntityId);
        Assert.Equal(EntityId.Invalid, orphanWeapon.Get<WeaponAssignment>().AssignedFCId);
        Assert.Equal(onLive.Id, weapon.Get<WeaponAssignment>().AssignedFCId);
    }

    [Fact]
    public void ASalvoThatReachesItsTargetOnItsLastSecondOfEnduranceStillHits()
    {
        var target = _world.CreateEntity();
        // The salvo starts at X 0, so the target is 1000 away, exactly one second at speed 1000.
        target.Set(new FleetComponent { X = 1000 });
        var salvo = _world.CreateEntity();
        salvo.Set(new MissileSalvo
        {
            MissileCount = 1, MissileSpeed = 1000, EnduranceRemaining = 1,
            TargetEntityId = target.Id, CurrentDetonationRange = 10,
        });

        // One one-second step uses the salvo's last second of endurance, and it arrives in that
        // same step.
        new MissileFlightSystem(new EventBus(new GameLogger(writeToConsole: false))).Update(_world, new GameTime(1, 1, 1));

        var impacts = new List<MissileImpactEvent>();
        // Impacts are stored as MissileImpactEvent components on entities, so they are collected
        // from the world.
        _world.ForEach((EntityId _, ref MissileImpactEvent e) => impacts.Add(e));
        Assert.Equal(target.Id, Assert.Single(impacts).TargetEntityId);
    }
}
