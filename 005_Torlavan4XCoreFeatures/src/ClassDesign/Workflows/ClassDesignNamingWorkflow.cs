/*
 * Command handlers for the two class-naming dialogs: free-text rename, and picking a name from a
 * naming theme. Each handler reads the selected class through ClassDesignFeatureSupport and keeps
 * the dialog state in the per-connection ClassDesignSessionState. The modal flags, the typed text,
 * the chosen theme handle and the picked name all live there between calls. Actual renames and
 * theme changes go through ClassNamingService against the world. Every path, including early
 * failures, ends with an enqueued reload so the UI redraws from the session state.
 */
using Torlavan.Api;
using Torlavan4X.Core.Features.ClassDesign.Components;
using Torlavan4X.Core.Features.Naming;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.ClassDesign.Workflows;

internal sealed class ClassDesignNamingWorkflow
{
    /// <summary>
    /// Opens the rename modal and closes the select-name modal, so at most one of the two naming
    /// dialogs is open. The text box is seeded with the class's current name. If no class is
    /// selected, nothing changes except the reload.
    /// </summary>
    public void ShowRenameDialog(ClassDesignCommandRuntime runtime)
    {
        if (!ClassDesignFeatureSupport.TryGetSelectedClass(runtime.FeatureContext, runtime.ConnectionId, out _, out ShipClass shipClass))
        {
            runtime.Reload(NavMode.Enqueue);
            return;
        }

        ClassDesignSessionState session = runtime.State;
        session.RenameModalOpen = true;
        session.SelectNameModalOpen = false;
        session.RenameText = shipClass.ClassName.ToString();

        runtime.Reload(NavMode.Enqueue);
    }

    public void CancelRename(ClassDesignCommandRuntime runtime)
    {
        runtime.State.RenameModalOpen = false;
        runtime.Reload(NavMode.Enqueue);
    }

    /// <summary>
    /// Stores the raw typed text, with no trimming, so the box shows exactly what the user typed; a
    /// payload with no value stores an empty string.
    /// </summary>
    public void SetRenameText(ClassDesignCommandRuntime runtime, object? payload)
    {
        runtime.State.RenameText = ClassDesignPayloadReader.ReadInputValue(payload, "");
        runtime.Reload(NavMode.Enqueue);
    }

    /// <summary>
    /// Falls back to the stored RenameText when the payload carries no value. If the naming service
    /// rejects the name, the modal stays open and RenameText is left as typed. On success the box
    /// holds the service's normalized form and the modal closes.
    /// </summary>
    public void RenameClass(ClassDesignCommandRuntime runtime, object? payload)
    {
        if (!ClassDesignFeatureSupport.TryGetSelectedClass(runtime.FeatureContext, runtime.ConnectionId, out EntityId classId, out ShipClass _))
        {
            runtime.Reload(NavMode.Enqueue);
            return;
        }

        ClassNamingService namingService = ClassDesignFeatureSupport.ResolveNamingService(runtime.CommandContext);
        ClassDesignSessionState session = runtime.State;
        string enteredName = ClassDesignPayloadReader.ReadInputValue(payload, session.RenameText);

        if (!namingService.RenameClass(runtime.FeatureContext.World, classId, enteredName, out string normalizedName))
        {
            runtime.Reload(NavMode.Enqueue);
            return;
        }

        session.RenameText = normalizedName;
        session.RenameModalOpen = false;
        runtime.Reload(NavMode.Enqueue);
    }

    /// <summary>
    /// Writes the new theme handle onto the class component and stores it back through Set. If the
    /// entity lookup returns null, only the session changes. The session's theme selection is kept
    /// in step with the class.
    /// </summary>
    public void SetNameTheme(ClassDesignCommandRuntime runtime, object? payload)
    {
        if (!ClassDesignFeatureSupport.TryGetSelectedClass(runtime.FeatureContext, runtime.ConnectionId, out EntityId classId, out ShipClass shipClass))
        {
            runtime.Reload(NavMode.Enqueue);
            return;
        }

        if (!ClassDesignPayloadReader.TryParseInt(payload, out int themeHandle))
        {
            runtime.Reload(NavMode.Enqueue);
            return;
        }

        // The modified ShipClass is only persisted by the Set call below; changing the local alone
        // does not touch the world.
        shipClass.NameThemeHandle = themeHandle;
        IEntityRef? classEntity = runtime.FeatureContext.World.GetEntity(classId);
        if (classEntity is not null)
        {
            classEntity.Set(shipClass);
        }

        ClassDesignSessionState session = runtime.State;
        session.SelectNameThemeHandle = themeHandle;

        // Ensure pick is still valid for the selected theme
        ClassNamingService namingService = ClassDesignFeatureSupport.ResolveNamingService(runtime.CommandContext);
        var names = namingService.GetThemeNames(runtime.FeatureContext.Registry, themeHandle);
        if (!names.Exists(name => string.Equals(name, session.SelectNameValue, StringComparison.OrdinalIgnoreCase)))
        {
            session.SelectNameValue = string.Empty;
        }

        if (themeHandle != shipClass.NameThemeHandle)
        {
            session.SelectNameModalOpen = false;
        }

        runtime.Reload(NavMode.Enqueue);
    }

    /// <summary>
    /// Changes only the theme shown in the select-name dialog, not the class; the class gets the
    /// theme later in SelectName. Handles that do not exist as a ShipClass-category theme are
    /// ignored.
    /// </summary>
    public void SelectNameTheme(ClassDesignCommandRuntime runtime, object? payload)
    {
        if (!ClassDesignFeatureSupport.TryGetSelectedClass(runtime.FeatureContext, runtime.ConnectionId, out EntityId classId, out ShipClass shipClass))
        {
            runtime.Reload(NavMode.Enqueue);
            return;
        }

        if (!ClassDesignPayloadReader.TryParseInt(payload, out int themeHandle))
        {
            runtime.Reload(NavMode.Enqueue);
            return;
        }

        ClassNamingService namingService = ClassDesignFeatureSupport.ResolveNamingService(runtime.CommandContext);
        if (!namingService.ThemeExists(runtime.FeatureContext.Registry, themeHandle, NamingThemeCategory.ShipClass))
        {
            runtime.Reload(NavMode.Enqueue);
            return;
        }

        ClassDesignSessionState session = runtime.State;
        session.SelectNameThemeHandle = themeHandle;

        // Clear pick if it's no longer valid for the new theme
        var names = namingService.GetThemeNames(runtime.FeatureContext.Registry, themeHandle);
        if (!names.Exists(name => string.Equals(name, session.SelectNameValue, StringComparison.OrdinalIgnoreCase)))
        {
            session.SelectNameValue = string.Empty;
        }

        runtime.Reload(NavMode.Enqueue);
    }

    /// <summary>
    /// Trims the input and stores blank or whitespace-only input as empty, so empty always means
    /// "no pick".
    /// </summary>
    public void PickName(ClassDesignCommandRuntime runtime, object? payload)
    {
        string selected = ClassDesignPayloadReader.ReadTrimmedInputValue(payload, "");

        runtime.State.SelectNameValue = string.IsNullOrWhiteSpace(selected)
            ? string.Empty
            : selected;

        runtime.Reload(NavMode.Enqueue);
    }

    /// <summary>
    /// Renames first and applies the theme only if the rename succeeds, so a rejected name leaves
    /// both the name and the theme unchanged. The name comes from the payload's "value" field, or
    /// the stored pick when that field is absent.
    /// </summary>
    public void SelectName(ClassDesignCommandRuntime runtime, object? payload)
    {
        if (!ClassDesignFeatureSupport.TryGetSelectedClass(
                runtime.FeatureContext,
                runtime.ConnectionId,
                out EntityId classId,
                out ShipClass shipClass))
        {
            runtime.Reload(NavMode.Enqueue);
            return;
        }

        ClassNamingService namingService = ClassDesignFeatureSupport.ResolveNamingService(runtime.CommandContext);
        ClassDesignSessionState session = runtime.State;

        string enteredName =
            ClassDesignPayloadReader.ReadString(payload, "value")
            ?? session.SelectNameValue;

        // A negative session handle means no theme was chosen in the dialog. For example, a
        // session value of -1 with a class theme of 3 uses 3, while a session value of 5 uses 5.
        int themeHandle =
            session.SelectNameThemeHandle >= 0
                ? session.SelectNameThemeHandle
                : shipClass.NameThemeHandle;

        if (!namingService.RenameClass(
                runtime.FeatureContext.World,
                classId,
                enteredName,
                out string normalizedName))
        {
            runtime.Reload(NavMode.Enqueue);
            return;
        }

        namingService.SetNameTheme(
            runtime.FeatureContext.Registry,
            runtime.FeatureContext.World,
            classId,
            themeHandle);

        session.SelectNameValue = normalizedName;
        session.SelectNameModalOpen = false;

        runtime.Reload(NavMode.Enqueue);
    }

    /// <summary>
    /// Opens the picker on the class's current theme and closes the rename modal. The picker's
    /// theme and pick are overwritten here, so anything left from an earlier visit is discarded.
    /// </summary>
    public void ShowSelectNameDialog(ClassDesignCommandRuntime runtime)
    {
        if (!ClassDesignFeatureSupport.TryGetSelectedClass(
                runtime.FeatureContext,
                runtime.ConnectionId,
                out _,
                out ShipClass shipClass))
        {
            runtime.Reload(NavMode.Enqueue);
            return;
        }

        ClassNamingService namingService = ClassDesignFeatureSupport.ResolveNamingService(runtime.CommandContext);
        ClassDesignSessionState session = runtime.State;

        session.RenameModalOpen = false;
        session.SelectNameModalOpen = true;
        session.SelectNameThemeHandle = shipClass.NameThemeHandle;

        var names = namingService.GetThemeNames(runtime.FeatureContext.Registry, shipClass.NameThemeHandle);

        // Start UI with the current class name if it exists in the selected theme
        string currentName = shipClass.ClassName.ToString().Trim();

        // The comparison ignores case, but the class's own trimmed spelling is what gets stored as
        // the pick.
        session.SelectNameValue =
            names.Exists(name => string.Equals(name, currentName, StringComparison.OrdinalIgnoreCase))
                ? currentName
                : string.Empty;

        runtime.Reload(NavMode.Enqueue);
    }

    public void CancelSelectName(ClassDesignCommandRuntime runtime)
    {
        runtime.State.SelectNameModalOpen = false;
        runtime.Reload(NavMode.Enqueue);
    }
}
