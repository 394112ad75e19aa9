using Torlavan.Api;
using Torlavan.Engine.ECS;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Combat.Components;
using Torlavan4X.Core.Features.Combat.Systems;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Ship.Components;

namespace Torlavan.Tests.Module.Combat;

public sealed class ShipCombatTests
{
    private readonly World _world = new();

    [Fact]
    public void ShieldsFromTheClassDesignRegenerateToTheirMaximumAndNoFurther()
    {
        // Two generators of strength 10 that each refill in 300 s: 20 points at 1/15 per second.
        var design = _world.CreateEntity();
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

        new ShipComponentInstantiationSystem().Update(_world, new GameTime(0, 1, 1));
        var shield = ship.Get<ShipShieldState>();
        Assert.True(shield.ShieldsRaised);
        Assert.Equal(20, shield.MaxStrength, 6);
        Assert.Equal(20, shield.CurrentStrength, 6);

        // Damage has taken 5 points off.
        ship.Get<ShipShieldState>().CurrentStrength = 15;
        var regeneration = new ShieldRegenerationSystem();
        regeneration.Update(_world, new GameTime(60, 60, 1));
        Assert.Equal(19, ship.Get<ShipShieldState>().CurrentStrength, 6);
        regeneration.Update(_world, new GameTime(120, 60, 1));
        Assert.Equal(20, ship.Get<ShipShieldState>().CurrentStrength, 6);

        // Lowered shields stay where they are.
        ship.Get<ShipShieldState>().CurrentStrength = 15;
        ship.Get<ShipShieldState>().ShieldsRaised = false;
        regeneration.Update(_world, new GameTime(180, 60, 1));
        Assert.Equal(15, ship.Get<ShipShieldState>().CurrentStrength, 6);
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
        orphanWeapon.Set(new WeaponAssignment { AssignedFCId = goneFireControl.Id });
        var weapon = _world.CreateEntity();
        weapon.Set(new WeaponAssignment { AssignedFCId = onLive.Id });
        _world.DestroyEntity(goneFireControl.Id);

        new TargetCleanupSystem().Update(_world, new GameTime(5, 5, 1));

        Assert.Equal(EntityId.Invalid, onWreck.Get<ShipFireControlInstance>().TargetEntityId);
        Assert.Equal(live.Id, onLive.Get<ShipFireControlInstance>().TargetEntityId);
        Assert.Equal(EntityId.Invalid, orphanWeapon.Get<WeaponAssignment>().AssignedFCId);
        Assert.Equal(onLive.Id, weapon.Get<WeaponAssignment>().AssignedFCId);
    }
}
