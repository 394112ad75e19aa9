/*
 * Handles the class-design editor's ordnance commands. They record the chosen ordnance design and
 * quantities in session state, set, add or remove entries in the selected ship class's ordnance
 * template, and answer unbuilt actions with a warning toast. Each command reads its input through
 * ClassDesignPayloadReader, works on runtime.State and the world entity for the selected class,
 * and every public command ends with runtime.Reload(NavMode.Edit), rejected paths included.
 * Template writes clamp quantities against the class's MagazineCapacity, using GetDesignMsp to
 * price existing entries. The changed component is then stored with classEntity.Set, and
 * RecalculateClass runs afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Torlavan.Api;
using Torlavan.Api.Network;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.ComponentDesigner;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.OrdnanceDesigner;
using Torlavan4X.Core.Features.OrdnanceDesigner.Components;

namespace Torlavan4X.Core.Features.ClassDesign.Workflows;

/// <summary>
/// Holds no fields, so all per-connection state lives in runtime.State and all game data in the
/// world entities.
/// </summary>
internal sealed class ClassDesignTemplateWorkflow
{
    public void SetOrdnanceDesign(ClassDesignCommandRuntime runtime, object? payload)
    {
        // Only positive ids replace the selection; an unparsable or non-positive payload keeps the
        // previous selection but still reloads.
        if (ClassDesignPayloadReader.TryParseLong(payload, out var designId)
            && designId > 0)
        {
            runtime.State.SelectedOrdnanceDesignId = designId;
        }

        runtime.Reload(NavMode.Edit);
    }

    public void SetOrdnanceQuantity(ClassDesignCommandRuntime runtime, object? payload)
    {
        string text = ClassDesignPayloadReader.ReadInputValue(payload);
        // Blank input is stored as "0". Other text is stored as typed and only becomes 0 when
        // SetOrdnanceTemplate fails to parse it.
        runtime.State.OrdnanceTemplateQuantity = string.IsNullOrWhiteSpace(text) ? "0" : text;
        runtime.Reload(NavMode.Edit);
    }

    public void SetOrdnanceTemplate(ClassDesignCommandRuntime runtime, object? payload)
    {
        ClassDesignSessionState state = runtime.State;
        EntityId classId = state.SelectedClassId;
        var classEntity = runtime.FeatureContext.World.GetEntity(classId);
        if (classId == EntityId.Invalid || classEntity is null)
        {
            runtime.Reload(NavMode.Edit);
            return;
        }

        // A class entity without a ShipClass component skips the lock check and may still be
        // edited.
        if (classEntity.Has<ShipClass>() && classEntity.Get<ShipClass>().Locked)
        {
            runtime.Reload(NavMode.Edit);
            return;
        }

        long selectedDesignId = state.SelectedOrdnanceDesignId;
        // A designId in the payload overrides the stored selection and is written back to state,
        // so later quantity edits target the same design.
        if (ClassDesignPayloadReader.TryGetInt(payload, "designId", out int payloadDesignId) && payloadDesignId > 0)
        {
            selectedDesignId = payloadDesignId;
            state.SelectedOrdnanceDesignId = payloadDesignId;
        }

        if (selectedDesignId <= 0)
        {
            runtime.Reload(NavMode.Edit);
            return;
        }

        // Design ids are turned into an EntityId with 0 as the second argument, the same form used
        // by AddOrdnance and GetDesignMsp.
        var designEntity = runtime.FeatureContext.World.GetEntity(new EntityId(selectedDesignId, 0));
        if (designEntity is null || !designEntity.Has<OrdnanceDesign>() || !designEntity.Has<OrdnanceDesignStatus>())
        {
            runtime.Reload(NavMode.Edit);
            return;
        }

        if (designEntity.Get<OrdnanceDesignStatus>().State != DesignState.Available)
        {
            runtime.Reload(NavMode.Edit);
            return;
        }

        // The payload quantity wins over the stored text. Negative or unparsable values become 0,
        // and 0 is still passed to SetQuantity rather than removing the entry.
        string? quantityText = ClassDesignPayloadReader.ReadString(payload, "quantity") ?? state.OrdnanceTemplateQuantity;
        if (!int.TryParse(quantityText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int quantity) || quantity < 0)
        {
            quantity = 0;
        }

        // Ensures the component exists before it is fetched by reference below.
        if (!classEntity.Has<ShipClassOrdnanceTemplate>())
        {
            classEntity.Set(new ShipClassOrdnanceTemplate());
        }

        ref var template = ref classEntity.Get<ShipClassOrdnanceTemplate>();

        // Designs with a TotalMsp of zero or less skip the capacity clamp, so any requested
        // quantity is accepted.
        double designMsp = designEntity.Get<OrdnanceDesign>().TotalMsp;
        if (designMsp > 0)
        {
            var classStats = classEntity.Has<ShipClassStats>()
                ? classEntity.Get<ShipClassStats>()
                : new ShipClassStats();

            // Entries for the selected design are excluded because its quantity is being replaced,
            // not added to. For example, with capacity 100, other entries using 40 and a design of
            // 12 MSP, available is 60 and the maximum is 5, so a request for 8 becomes 5.
            double otherMsp = 0;
            var raceDesigns = OrdnanceDesignerUiFeature.GetRaceDesigns(runtime.FeatureContext.World, EntityId.Invalid);
            for (int i = 0; i < template.Count; i++)
            {
                if (template.TryGetEntry(i, out int dId, out int dQty) && dId != (int)selectedDesignId)
                {
                    otherMsp += GetDesignMsp(runtime.FeatureContext.World, dId, raceDesigns) * dQty;
                }
            }

            double available = classStats.MagazineCapacity - otherMsp;
            // Math.Min keeps the int cast in range when designMsp is tiny compared with the free
            // space.
            int maxQuantity = available > 0 ? (int)Math.Min(available / designMsp, int.MaxValue) : 0;
            quantity = Math.Min(quantity, maxQuantity);
        }

        template.SetQuantity((int)selectedDesignId, quantity);
        classEntity.Set(template);
        ClassDesignUiController.RecalculateClass(runtime.FeatureContext, classId);

        // Echoes the clamped quantity back, so the input shows what was actually stored.
        state.OrdnanceTemplateQuantity = quantity.ToString(CultureInfo.InvariantCulture);
        runtime.Reload(NavMode.Edit);
    }

    public void CreateTemplate(ClassDesignCommandRuntime runtime)
    {
        // Placeholder action: it only shows a warning toast and changes no state.
        runtime.FeatureContext.Network.SendToConnection(
            runtime.ConnectionId,
            "Toast.Show",
            new ToastDto
            {
                Id = $"class_design_template_{Guid.NewGuid():N}",
                Severity = "warning",
                Title = "Class Design",
                Message = "Create Template is not implemented yet.",
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });

        runtime.Reload(NavMode.Edit);
    }

    public void SetOrdnanceAddQuantity(ClassDesignCommandRuntime runtime, object? payload)
    {
        // Only positive values are kept. This one quantity drives both AddOrdnance and
        // RemoveOrdnance.
        if (ClassDesignPayloadReader.TryParseInt(payload, out var qty) && qty > 0)
        {
            runtime.State.OrdnanceAddQuantity = qty;
        }

        runtime.Reload(NavMode.Edit);
    }

    public void AddOrdnance(ClassDesignCommandRuntime runtime, object? payload)
    {
        var state = runtime.State;
        var classId = state.SelectedClassId;
        if (classId == EntityId.Invalid)
        {
            runtime.Reload(NavMode.Edit);
            return;
        }

        var classEntity = runtime.FeatureContext.World.GetEntity(classId);
        if (classEntity == null || !classEntity.Has<ShipClass>())
        {
            runtime.Reload(NavMode.Edit);
            return;
        }

        var shipClass = classEntity.Get<ShipClass>();
        if (shipClass.Locked)
        {
            runtime.Reload(NavMode.Edit);
            return;
        }

        if (!ClassDesignPayloadReader.TryGetInt(payload, "designId", out var designId) || designId <= 0)
        {
            runtime.Reload(NavMode.Edit);
            return;
        }

        var designEntity = runtime.FeatureContext.World.GetEntity(new EntityId(designId, 0));
        if (designEntity == null || !designEntity.Has<OrdnanceDesign>() || !designEntity.Has<OrdnanceDesignStatus>())
        {
            runtime.Reload(NavMode.Edit);
            return;
        }

        if (designEntity.Get<OrdnanceDesignStatus>().State != DesignState.Available)
        {
            runtime.Reload(NavMode.Edit);
            return;
        }

        if (!classEntity.Has<ShipClassOrdnanceTemplate>())
        {
            classEntity.Set(new ShipClassOrdnanceTemplate());
        }

        // The amount comes from state set by SetOrdnanceAddQuantity, not from this payload.
        int addQty = state.OrdnanceAddQuantity;
        double msp = designEntity.Get<OrdnanceDesign>().TotalMsp;

        var stats = classEntity.Has<ShipClassStats>()
            ? classEntity.Get<ShipClassStats>()
            : new ShipClassStats();
        double capacity = stats.MagazineCapacity;

        ref var template = ref classEntity.Get<ShipClassOrdnanceTemplate>();

        // Unlike SetOrdnanceTemplate, the sum includes the existing entry of the same design,
        // because adding stacks onto it.
        double usedMsp = 0;
        var allDesigns = OrdnanceDesignerUiFeature.GetRaceDesigns(runtime.FeatureContext.World, EntityId.Invalid);
        for (int i = 0; i < template.Count; i++)
        {
            if (template.TryGetEntry(i, out int dId, out int dQty))
            {
                double dMsp = GetDesignMsp(runtime.FeatureContext.World, dId, allDesigns);
                usedMsp += dMsp * dQty;
            }
        }

        double remaining = capacity - usedMsp;
        double addedMsp = addQty * msp;

        int actualAdd;
        // With capacity 100, used 70, an 8 MSP design and addQty 5, addedMsp is 40, which is more
        // than the remaining 30, so actualAdd is (int)(30 / 8) = 3. A design of 0 MSP fits
        // whenever any space remains, so it is added in full.
        if (remaining <= 0)
        {
            actualAdd = 0;
        }
        else if (addedMsp <= remaining)
        {
            actualAdd = addQty;
        }
        else
        {
            actualAdd = msp > 0 ? (int)(remaining / msp) : 0;
        }

        // Reached when no space is left or less than one unit fits. The toast reports the magazine
        // as full and the template is left untouched.
        if (actualAdd <= 0)
        {
            runtime.FeatureContext.Network.SendToConnection(
                runtime.ConnectionId,
                "Toast.Show",
                new ToastDto
                {
                    Id = $"class_design_magazine_full_{Guid.NewGuid():N}",
                    Severity = "warning",
                    Title = "Class Design",
                    Message = "Magazine is full. No more ordnance can be added.",
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                });

            runtime.Reload(NavMode.Edit);
            return;
        }

        // Adds to any quantity already in the template rather than overwriting it.
        int current = template.GetQuantity(designId);
        template.SetQuantity(designId, current + actualAdd);

        classEntity.Set(template);
        ClassDesignUiController.RecalculateClass(runtime.FeatureContext, classId);
        runtime.Reload(NavMode.Edit);
    }

    /// <summary>
    /// Looks the design up first in the list from GetRaceDesigns, matching on Id.Id, and otherwise
    /// falls back to the world entity. Unknown designs count as 0 MSP, so they take no magazine
    /// space in the sums above.
    /// </summary>
    private static double GetDesignMsp(IWorld world, int designHandle, IReadOnlyList<OrdnanceDesignerUiFeature.OrdnanceDesignRecord> designs)
    {
        for (int i = 0; i < designs.Count; i++)
        {
            if (designs[i].Id.Id == designHandle)
            {
                return designs[i].Design.TotalMsp;
            }
        }

        var entity = world.GetEntity(new EntityId(designHandle, 0));
        if (entity is not null && entity.Has<OrdnanceDesign>())
        {
            return entity.Get<OrdnanceDesign>().TotalMsp;
        }

        return 0;
    }

    public void RemoveOrdnance(ClassDesignCommandRuntime runtime, object? payload)
    {
        var state = runtime.State;
        var classId = state.SelectedClassId;
        if (classId == EntityId.Invalid)
        {
            runtime.Reload(NavMode.Edit);
            return;
        }

        var classEntity = runtime.FeatureContext.World.GetEntity(classId);
        // With no template component there is nothing to remove, so the command only reloads.
        if (classEntity is null || !classEntity.Has<ShipClass>() || !classEntity.Has<ShipClassOrdnanceTemplate>())
        {
            runtime.Reload(NavMode.Edit);
            return;
        }

        var shipClass = classEntity.Get<ShipClass>();
        if (shipClass.Locked)
        {
            runtime.Reload(NavMode.Edit);
            return;
        }

        // Unlike the add paths, the design's existence and status are not checked here, so entries
        // for designs that are no longer Available can still be reduced.
        if (!ClassDesignPayloadReader.TryGetInt(payload, "designId", out var designId) || designId <= 0)
        {
            runtime.Reload(NavMode.Edit);
            return;
        }

        int removeQty = state.OrdnanceAddQuantity;
        ref var template = ref classEntity.Get<ShipClassOrdnanceTemplate>();
        int current = template.GetQuantity(designId);
        // Subtraction is floored at 0, and a result of 0 removes the entry instead of keeping it.
        // For example, current 3 with removeQty 5 gives 0, so the entry is removed.
        int newQty = Math.Max(0, current - removeQty);
        if (newQty > 0)
        {
            template.SetQuantity(designId, newQty);
        }
        else
        {
            template.Remove(designId);
        }

        classEntity.Set(template);
        ClassDesignUiController.RecalculateClass(runtime.FeatureContext, classId);
        runtime.Reload(NavMode.Edit);
    }

    public void AddFighter(ClassDesignCommandRuntime runtime, object? payload)
    {
        // Placeholder: the payload is ignored and only a warning toast is sent.
        runtime.FeatureContext.Network.SendToConnection(
            runtime.ConnectionId,
            "Toast.Show",
            new ToastDto
            {
                Id = $"class_design_fighter_{Guid.NewGuid():N}",
                Severity = "warning",
                Title = "Class Design",
                Message = "Fighter assignment is not implemented yet.",
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });

        runtime.Reload(NavMode.Edit);
    }

    public void AddGround(ClassDesignCommandRuntime runtime, object? payload)
    {
        // Placeholder like AddFighter: it sends a warning toast and changes no state.
        runtime.FeatureContext.Network.SendToConnection(
            runtime.ConnectionId,
            "Toast.Show",
            new ToastDto
            {
                Id = $"class_design_ground_{Guid.NewGuid():N}",
                Severity = "warning",
                Title = "Class Design",
                Message = "Ground forces assignment is not implemented yet.",
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });

        runtime.Reload(NavMode.Edit);
    }
}
