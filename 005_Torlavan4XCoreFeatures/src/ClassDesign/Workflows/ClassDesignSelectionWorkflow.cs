/*
 * Command handlers for selection, filter and view settings on the class design screen. Each
 * handler reads a UI payload through ClassDesignPayloadReader and writes the result into the
 * per-connection ClassDesignSessionState. Every handler ends with an enqueued reload, even when
 * the input is invalid or ignored. Numeric inputs are clamped or rejected so the stored values
 * never go below their limits.
 */
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.ClassDesign.Workflows;

internal sealed class ClassDesignSelectionWorkflow
{
    /// <summary>
    /// The selected class id is stored even if no such entity exists, and both naming modals are
    /// closed. SelectedHullId is updated only when the entity has a ShipClass; otherwise the
    /// previous hull id stays.
    /// </summary>
    public void SelectClass(ClassDesignCommandRuntime runtime, object? payload)
    {
        EntityId classId = ClassDesignPayloadReader.ReadEntityId(payload);
        ClassDesignSessionState session = runtime.State;

        session.SelectedClassId = classId;
        session.RenameModalOpen = false;
        session.SelectNameModalOpen = false;

        IEntityRef? classEntity = runtime.FeatureContext.World.GetEntity(classId);
        if (classEntity is not null && classEntity.Has<ShipClass>())
        {
            session.SelectedHullId = classEntity.Get<ShipClass>().HullDescriptionId;
        }

        runtime.Reload(NavMode.Enqueue);
    }

    public void SelectComponent(ClassDesignCommandRuntime runtime, object? payload)
    {
        runtime.State.SelectedComponentId = ClassDesignPayloadReader.ReadEntityId(payload);
        runtime.Reload(NavMode.Enqueue);
    }

    /// <summary>
    /// Negative tab indices are clamped to 0 (for example -2 becomes 0). A missing or unparsable
    /// tabIndex leaves the current tab unchanged.
    /// </summary>
    public void SelectTab(ClassDesignCommandRuntime runtime, object? payload)
    {
        if (ClassDesignPayloadReader.TryGetInt(payload, "tabIndex", out int selectedTab))
        {
            runtime.State.SelectedTab = Math.Max(0, selectedTab);
        }

        runtime.Reload(NavMode.Enqueue);
    }

    /// <summary>
    /// A tabIndex of 1 selects "class" and any other integer selects "race". Without an integer,
    /// the mode is taken from "viewMode", then "value", then the whole payload as a string. Only a
    /// case-insensitive "class" gives "class", and null or anything else gives "race".
    /// </summary>
    public void SetComponentViewMode(ClassDesignCommandRuntime runtime, object? payload)
    {
        if (ClassDesignPayloadReader.TryParseInt(payload, "tabIndex", out int tabIndex))
        {
            runtime.State.ComponentViewMode = tabIndex == 1 ? "class" : "race";
        }
        else
        {
            string? viewMode =
                ClassDesignPayloadReader.ReadString(payload, "viewMode")
                ?? ClassDesignPayloadReader.ReadString(payload, "value")
                ?? UiPayloadParser.TryParseString(payload);

            runtime.State.ComponentViewMode = string.Equals(viewMode, "class", StringComparison.OrdinalIgnoreCase)
                ? "class"
                : "race";
        }

        // The selected component is cleared whenever this handler runs, even if the mode did not
        // change.
        runtime.State.SelectedComponentId = EntityId.Invalid;
        runtime.Reload(NavMode.Enqueue);
    }

    /// <summary>
    /// Zero, negative or unparsable quantities are ignored, so AddQuantity keeps its last positive
    /// value.
    /// </summary>
    public void SetQuantity(ClassDesignCommandRuntime runtime, object? payload)
    {
        if (ClassDesignPayloadReader.TryParseInt(payload, out int qty) && qty > 0)
        {
            runtime.State.AddQuantity = qty;
        }

        runtime.Reload(NavMode.Enqueue);
    }

    /// <summary>
    /// Each known filter id flips one session flag. A null or unknown id changes nothing but still
    /// reloads.
    /// </summary>
    public void ToggleFilter(ClassDesignCommandRuntime runtime, object? payload)
    {
        ClassDesignSessionState session = runtime.State;
        string? target = ClassDesignPayloadReader.ReadString(payload, "filterId");

        switch (target)
        {
            case "obsolete_class":
                session.ShowObsoleteClasses = !session.ShowObsoleteClasses;
                break;
            case "civilian":
                session.ShowCivilianClasses = !session.ShowCivilianClasses;
                break;
            case "obsolete_component":
                session.ShowObsoleteComponents = !session.ShowObsoleteComponents;
                break;
            case "obsolete_component_highlight":
                session.HighlightObsoleteComponents = !session.HighlightObsoleteComponents;
                break;
            case "prototype":
                session.ShowPrototypeComponents = !session.ShowPrototypeComponents;
                break;
            case "hull_category":
                session.UseHullCategoryGrouping = !session.UseHullCategoryGrouping;
                break;
        }

        runtime.Reload(NavMode.Enqueue);
    }

    /// <summary>
    /// Negative speeds are stored as 0.0 (for example -5 becomes 0.0); unparsable input keeps the
    /// previous value.
    /// </summary>
    public void SetTargetSpeed(ClassDesignCommandRuntime runtime, object? payload)
    {
        if (ClassDesignPayloadReader.TryParseDouble(payload, out double value))
        {
            runtime.State.TargetSpeed = Math.Max(0.0, value);
        }

        runtime.Reload(NavMode.Enqueue);
    }

    /// <summary>
    /// The range band follows the same rule: negatives are clamped to 0.0 and unparsable input is
    /// ignored.
    /// </summary>
    public void SetRangeValue(ClassDesignCommandRuntime runtime, object? payload)
    {
        if (ClassDesignPayloadReader.TryParseDouble(payload, out double value))
        {
            runtime.State.RangeBandValue = Math.Max(0.0, value);
        }

        runtime.Reload(NavMode.Enqueue);
    }

    public void ToggleShowBands(ClassDesignCommandRuntime runtime)
    {
        runtime.State.ShowBands = !runtime.State.ShowBands;
        runtime.Reload(NavMode.Enqueue);
    }

    public void ToggleWideView(ClassDesignCommandRuntime runtime)
    {
        runtime.State.WideView = !runtime.State.WideView;
        runtime.Reload(NavMode.Enqueue);
    }
}
