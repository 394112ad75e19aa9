/*
 * Drives the shipyard part of the colony screen with the commands the client sends, then reads the
 * Shipyard and ShipyardTask components to check the world. Both tests pick a yard and settings
 * first, which the server keeps as a selection; the apply and create commands carry little of
 * their own, so those selection commands must come before them. ButtonPayload takes the payload
 * the server last patched onto the apply button from the UI.Patch messages the player received,
 * since the client sends exactly that back.
 */
using System.Text.Json;
using Torlavan.Tests.Engine;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Shipyard.Components;

namespace Torlavan.Tests.Module.Ships;

[Collection(WorkingDirectoryCollection.Name)]
public sealed class ShipyardTests
{
    [Fact]
    public async Task AContinualExpansionAppliedFromTheShipyardPanelTakesTheTargetTypedThere()
    {
        await using var session = await QuickStartSession.StartAsync();
        // The first commercial yard of the quick start; First throws if there is none.
        var yardId = session.All<Shipyard>().First(y => y.Value.Type == ShipyardType.Commercial).Id;
        await session.SendAsync("core.toggle_colony");
        await session.SendAsync("core.select_colony_tab", new { tabIndex = 3 });
        // The yard is named by its entity id as text, as the grid's selection sends it.
        await session.SendAsync("core.shipyard_selection_changed", new { selectedKey = yardId.Id.ToString() });
        // The upgrade type goes as the enum's integer value in text, as a select's option value
        // does.
        await session.SendAsync("core.shipyard_select_upgrade_type", new { value = ((int)ShipyardUpgradeType.Continual).ToString() });
        // Typed as text; the assertion expects it read back as the number 12000.
        await session.SendAsync("core.shipyard_set_target_capacity", new { value = "12000" });

        // Apply, as the client sends it: the button's own payload.
        await session.SendAsync("core.shipyard.set_activity", ButtonPayload(session, "btn_sy_activity_apply"));

        // Read again after all commands, so the values are those the handlers left.
        var yard = session.World.GetEntity(yardId)!.Get<Shipyard>();
        Assert.Equal(ShipyardUpgradeType.Continual, yard.UpgradeType);
        Assert.Equal(12000, yard.CapacityTarget);
    }

    [Fact]
    public async Task ConstructionTasksQueueInTheOrderGivenAtTheirClassBuildCost()
    {
        await using var session = await QuickStartSession.StartAsync();
        var yardId = session.All<Shipyard>().First(y => y.Value.Type == ShipyardType.Naval).Id;
        // The class is found by the start of its name; the tuple gives its entity id and its
        // value.
        var (classId, shipClass) = session.All<ShipClass>().First(c => c.Value.ClassName.ToString().StartsWith("Beam Destroyer"));
        await session.SendAsync("core.toggle_colony");
        await session.SendAsync("core.select_colony_tab", new { tabIndex = 3 });
        await session.SendAsync("core.shipyard_selection_changed", new { selectedKey = yardId.Id.ToString() });
        // An untooled yard is tooled for its first class at once.
        await session.SendAsync("core.shipyard_select_upgrade_type", new { value = ((int)ShipyardUpgradeType.Retool).ToString() });
        // The retool class is named by its id as text.
        await session.SendAsync("core.shipyard_select_retool_class", new { selectedKey = classId.Id.ToString() });
        await session.SendAsync("core.shipyard.set_activity", ButtonPayload(session, "btn_sy_activity_apply"));
        await session.SendAsync("core.shipyard_select_task_type", new { value = ((int)ShipyardTaskType.Construction).ToString() });
        await session.SendAsync("core.shipyard_select_task_class", new { value = classId.Id.ToString() });

        // The create button names no more than the selected yard: the task is read from the selection.
        await session.SendAsync("core.shipyard.create_task");
        // A second create with the selection unchanged, so two tasks of the same kind and class
        // are expected.
        await session.SendAsync("core.shipyard.create_task");

        // This yard's tasks in entity-id order; their priorities are expected to be 0 and then 1.
        var tasks = session.All<ShipyardTask>().Where(t => t.Value.ShipyardId.Id == yardId.Id).OrderBy(t => t.Id.Id).Select(t => t.Value).ToList();
        Assert.Equal([0, 1], tasks.Select(t => t.Priority));
        Assert.All(tasks, t => Assert.Equal(ShipyardTaskType.Construction, t.TaskType));
        Assert.All(tasks, t => Assert.Equal(classId.Id, t.ClassId.Id));
        var buildCost = session.World.GetEntity(classId)!.Get<ShipClassStats>().TotalBuildCost;
        // Every task's build points must equal the class's TotalBuildCost.
        Assert.All(tasks, t => Assert.Equal(buildCost, t.TotalBP));
    }

    /// <summary>The payload the shipyard panel last gave the button, which the client sends back.</summary>
    private static JsonElement ButtonPayload(QuickStartSession session, string buttonId)
    {
        // Stays null until a match; messages are searched in the order received and a later match
        // overwrites an earlier, so the last payload sent wins.
        JsonElement? payload = null;
        foreach (var message in session.Player.Received("UI.Patch"))
            Find(message, buttonId, ref payload);
        // Value throws if no patch named the button.
        return payload!.Value;

        static void Find(JsonElement element, string buttonId, ref JsonElement? payload)
        {
            // Arrays are searched element by element.
            if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray())
                    Find(item, buttonId, ref payload);
                return;
            }
            if (element.ValueKind != JsonValueKind.Object)
                return;
            // The object's property values in order, which the checks below and the payload choice
            // depend on.
            var values = element.EnumerateObject().Select(p => p.Value).ToList();
            // An object with one string equal to the button id and another equal to
            // "CommandPayload" is the patch setting that button's payload, as in the id/prop/val
            // shape of patches.
            if (values.Any(v => v.ValueKind == JsonValueKind.String && v.GetString() == buttonId)
                && values.Any(v => v.ValueKind == JsonValueKind.String && v.GetString() == "CommandPayload"))
            {
                // The last property, which in that shape is the value.
                payload = values.Last();
                return;
            }
            // Otherwise the search goes into every property value.
            foreach (var value in values)
                Find(value, buttonId, ref payload);
        }
    }
}
