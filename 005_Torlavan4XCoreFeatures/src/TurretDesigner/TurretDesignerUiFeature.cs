/*
 * Keeps a turret design draft for each client connection and turns it into a stored turret design
 * entity on request. Player commands carry a connection id, and each one first records the player
 * and Space Master state for that connection. It then edits the static per-connection maps and
 * asks the shared controller to redraw the designer, either by a full reload or by a lighter
 * patch. The create, prototype and instant commands compute the design through the controller,
 * resolve the owning race, and add a new entity with design, metadata and status components. The
 * maps are static, so every command handler, the controller and other features read one shared set
 * of drafts.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan.Api.Network;
using Torlavan4X.Core.Features.ComponentDesigner.Components;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan.Api.UI;
using Torlavan4X.Core.Features.TurretDesigner.State;
using Torlavan4X.Core.Features.TurretDesigner.Components;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.TurretDesigner;

[Feature("torlavan4x.core.turret_designer_ui")]
[FeatureDependency(typeof(CoreFeature))]
public sealed partial class TurretDesignerUiFeature : IFeature
{
    /// <summary>
    /// Set in OnEnable and cleared in OnDisable; every call site uses the null-conditional
    /// operator, so commands that arrive while it is null still change state but redraw nothing.
    /// </summary>
    internal static TurretDesignerUiController? Ui { get; private set; }

    /// <summary>
    /// All per-connection maps use ordinal keys. After MarkClosed the connection keeps a false
    /// entry here and is removed from all other maps.
    /// </summary>
    internal static readonly Dictionary<string, bool> OpenByConnection = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, TurretWeaponSelection> WeaponSelectionByConnection = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, TurretParameterState> ParameterByConnection = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, TurretNameState> NameByConnection = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, long> SelectedDesignByConnection = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled by RememberPlayerContext with non-blank player ids only, and read by GetPlayerId and
    /// by the connection scan in ResolveOwnerRaceId.
    /// </summary>
    internal static readonly Dictionary<string, string> PlayerIdByConnection = new(StringComparer.Ordinal);
    /// <summary>
    /// Set by failed creates, race switches and name generation, and removed by weapon, count and
    /// grid edits.
    /// </summary>
    internal static readonly Dictionary<string, string> StatusTextByConnection = new(StringComparer.Ordinal);
    /// <summary>
    /// Compared case-insensitively against race names in ResolveOwnerRaceId, so "terran" matches a
    /// race named "Terran".
    /// </summary>
    internal static readonly Dictionary<string, string> SelectedRaceByConnection = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, bool> ShowObsoleteByConnection = new(StringComparer.Ordinal);

    public void OnEnable(IFeatureContext context)
    {
        Ui = new TurretDesignerUiController();

        // The string keys given here name the components, so renaming them changes the registered
        // identity of these components.
        context.RegisterComponent<TurretDesign>("torlavan4x.core.turret_design");
        context.RegisterComponent<TurretDesignStatus>("torlavan4x.core.turret_design_status");

        // OpenCommandId points at the toggle command declared below, so the shell entry opens and
        // closes the designer through ToggleTurretDesigner.
        context.Shell.Register(new ShellEntry(
            "turret_designer",
            ShellSurface.Actions,
            "Turret Design",
            Icon: Icon.Font("🎯"),
            OpenCommandId: "core.toggle_turret_designer",
            SortOrder: 510));

        // The lambda captures this context so that OnHotReload can redraw open designers with it.
        context.Events.Subscribe<Torlavan.Api.Events.HotReloadEvent>(evt => OnHotReload(context, evt));
    }

    public void OnDisable()
    {
        Ui = null;
        // The maps are static and outlive this instance, so they are emptied here to drop every
        // connection's draft when the feature is disabled.
        OpenByConnection.Clear();
        WeaponSelectionByConnection.Clear();
        ParameterByConnection.Clear();
        NameByConnection.Clear();
        SelectedDesignByConnection.Clear();
        PlayerIdByConnection.Clear();
        StatusTextByConnection.Clear();
        SelectedRaceByConnection.Clear();
        ShowObsoleteByConnection.Clear();
    }

    internal static void MarkClosed(string connectionId)
    {
        WeaponSelectionByConnection.Remove(connectionId);
        ParameterByConnection.Remove(connectionId);
        NameByConnection.Remove(connectionId);
        SelectedDesignByConnection.Remove(connectionId);
        PlayerIdByConnection.Remove(connectionId);
        StatusTextByConnection.Remove(connectionId);
        SelectedRaceByConnection.Remove(connectionId);
        ShowObsoleteByConnection.Remove(connectionId);

        // The flag is set to false instead of removed, so later open checks see a closed designer
        // either way.
        OpenByConnection[connectionId] = false;
    }

    /// <summary>
    /// Only the three draft states get defaults here. Race, selected design, status, player id and
    /// the obsolete flag stay absent until a command sets them.
    /// </summary>
    internal static void EnsureConnectionDefaults(string connectionId)
    {
        GetOrCreateWeaponSelection(connectionId);
        GetOrCreateParameterState(connectionId);
        GetOrCreateNameState(connectionId);
    }

    [ModCommand("core.toggle_turret_designer", PlayerRole.Player)]
    private void ToggleTurretDesigner(IFeatureContext context, Torlavan.Api.UI.CommandContext ctx, object? _)
    {
        RememberPlayerContext(ctx);

        // A connection with no entry counts as closed, so its first toggle opens the designer.
        if (OpenByConnection.TryGetValue(ctx.ConnectionId, out var open) && open)
        {
            // Closing navigates away first and then drops all of this connection's draft state.
            Torlavan4X.Core.Features.Shared.UI.StaticScreenNavigator.NavigateToDefaultWorldView(context, ctx);
            MarkClosed(ctx.ConnectionId);
            return;
        }

        // On opening, the shared navigator state is cleared before the designer loads with
        // Replace. The open flag is set even when Ui is null.
        Torlavan4X.Core.Features.Shared.UI.StaticScreenNavigator.ClearState(ctx.ConnectionId);

        EnsureConnectionDefaults(ctx.ConnectionId);
        Ui?.ReloadDesigner(context, ctx.ConnectionId, Torlavan.Api.UI.NavMode.Replace);
        OpenByConnection[ctx.ConnectionId] = true;
    }

    [ModCommand("core.turret.select_race", PlayerRole.Player)]
    private void SelectRace(IFeatureContext context, Torlavan.Api.UI.CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);

        var raceName = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
        // A blank or whitespace-only race name changes nothing and only redraws the designer.
        if (string.IsNullOrWhiteSpace(raceName))
        {
            Ui?.ReloadDesigner(context, ctx.ConnectionId, Torlavan.Api.UI.NavMode.Swap);
            return;
        }

        SelectedRaceByConnection[ctx.ConnectionId] = raceName;
        // Switching race resets the weapon, parameter and name drafts and forgets the selected
        // design, so nothing picked under the previous race carries over.
        WeaponSelectionByConnection[ctx.ConnectionId] = TurretWeaponSelection.Default;
        ParameterByConnection[ctx.ConnectionId] = TurretParameterState.Default;
        NameByConnection[ctx.ConnectionId] = TurretNameState.Default;
        SelectedDesignByConnection.Remove(ctx.ConnectionId);
        StatusTextByConnection[ctx.ConnectionId] = $"Switched to race: {raceName}";

        Ui?.ReloadDesigner(context, ctx.ConnectionId, Torlavan.Api.UI.NavMode.Swap);
    }

    [ModCommand("core.turret.select_weapon", PlayerRole.Player)]
    private void SelectWeapon(IFeatureContext context, Torlavan.Api.UI.CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);

        var raw = UiPayloadParser.TryParseInputValue(payload);
        // A missing or unparsable value gives 0 as the base weapon id.
        var weaponId = ParseLong(raw);

        var selection = GetOrCreateWeaponSelection(ctx.ConnectionId);
        selection.BaseWeaponEntityId = weaponId;

        // Storing the selection back keeps the dictionary current, whether the state type is a
        // class or a struct.
        WeaponSelectionByConnection[ctx.ConnectionId] = selection;
        StatusTextByConnection.Remove(ctx.ConnectionId);
        // A patch is used here instead of a full reload; the grid, create and race commands use
        // ReloadDesigner.
        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    [ModCommand("core.turret.set_weapon_count", PlayerRole.Player)]
    private void SetWeaponCount(IFeatureContext context, Torlavan.Api.UI.CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);

        // A missing value counts as "1", and unparsable text also falls back to 1.
        var raw = UiPayloadParser.TryParseInputValue(payload) ?? "1";
        var count = ParseInt(raw, fallback: 1);

        // Count is limited to 1 to 4: "7" becomes 4, "0" becomes 1, and "abc" becomes 1 through
        // the fallback.
        count = Math.Clamp(count, 1, 4);

        var selection = GetOrCreateWeaponSelection(ctx.ConnectionId);
        selection.WeaponCount = count;

        WeaponSelectionByConnection[ctx.ConnectionId] = selection;
        StatusTextByConnection.Remove(ctx.ConnectionId);
        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    [ModCommand("core.turret.grid_edit", PlayerRole.Player)]
    private void GridEdit(IFeatureContext context, Torlavan.Api.UI.CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);
        // Only a JSON object payload is accepted; anything else just redraws the designer.
        if (payload is not JsonElement obj || obj.ValueKind != JsonValueKind.Object)
        {
            Ui?.ReloadDesigner(context, ctx.ConnectionId, Torlavan.Api.UI.NavMode.Swap);
            return;
        }

        var rowKey = obj.TryGetProperty("rowKey", out var rowProp) && rowProp.ValueKind == JsonValueKind.String
            ? rowProp.GetString() ?? ""
            : "";

        // With no "value" property, the default JsonElement has kind Undefined, so the value below
        // parses from null and becomes 0.
        var value = obj.TryGetProperty("value", out var valProp) ? valProp : default;

        if (string.IsNullOrEmpty(rowKey))
        {
            Ui?.ReloadDesigner(context, ctx.ConnectionId, Torlavan.Api.UI.NavMode.Swap);
            return;
        }

        // The grid sends the text typed in the cell; a number is read as it is.
        var rawVal = value.ValueKind == JsonValueKind.Number ? value.GetDouble() : ParseDouble(value.ValueKind == JsonValueKind.String ? value.GetString() : null);
        // rawVal follows invariant-culture parsing, so "12.5" gives 12.5, while "1,5" and "abc"
        // both give 0.
        var parameters = GetOrCreateParameterState(ctx.ConnectionId);

        // Each parameter has a named key and a positional key. An unknown key leaves the
        // parameters unchanged, but they are still stored, the status is cleared and the view is
        // patched.
        switch (rowKey)
        {
            case "param_tracking_speed":
            case "row_0":
                // Negative input is raised to 0, so -3 becomes 0.
                parameters.DesiredTrackingSpeed = Math.Max(0, rawVal);
                break;
            case "param_armour_strength":
            case "row_1":
                parameters.ArmourStrength = Math.Max(0, rawVal);
                break;
        }

        ParameterByConnection[ctx.ConnectionId] = parameters;
        StatusTextByConnection.Remove(ctx.ConnectionId);
        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    [ModCommand("core.turret.set_company_name", PlayerRole.Player)]
    private void SetCompanyName(IFeatureContext context, Torlavan.Api.UI.CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);

        // No redraw happens here; the trimmed name is only kept and is read when a design is
        // created.
        var state = GetOrCreateNameState(ctx.ConnectionId);
        state.CompanyName = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
        NameByConnection[ctx.ConnectionId] = state;
    }

    [ModCommand("core.turret.set_design_name", PlayerRole.Player)]
    private void SetDesignName(IFeatureContext context, Torlavan.Api.UI.CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);

        var state = GetOrCreateNameState(ctx.ConnectionId);
        state.DesignName = (UiPayloadParser.TryParseInputValue(payload) ?? string.Empty).Trim();
        NameByConnection[ctx.ConnectionId] = state;
    }

    [ModCommand("core.turret.toggle_show_obsolete", PlayerRole.Player)]
    private void ToggleShowObsolete(IFeatureContext context, Torlavan.Api.UI.CommandContext ctx, object? payload)
    {
        RememberPlayerContext(ctx);

        // The parsed checkbox state wins. A null parse flips the current flag, which starts as
        // false, so the first unparsed toggle shows obsolete designs.
        var parsed = TryParseCheckboxIsChecked(payload);
        var currentlyShown = ShowObsoleteByConnection.GetValueOrDefault(ctx.ConnectionId, false);
        ShowObsoleteByConnection[ctx.ConnectionId] = parsed ?? !currentlyShown;
        Ui?.PatchDesigner(context, ctx.ConnectionId);
    }

    [ModCommand("core.turret.create", PlayerRole.Player)]
    private void CreateDesign(IFeatureContext context, Torlavan.Api.UI.CommandContext ctx, object? _)
    {
        RememberPlayerContext(ctx);
        // Defaults are created first so that TryCreateDesign finds weapon, parameter and name
        // state for this connection.
        EnsureConnectionDefaults(ctx.ConnectionId);

        if (TryCreateDesign(context, ctx, isPrototype: false, isInstant: false, out var statusMessage, out var rpCost))
        {
            // The toast shows the RP cost with no decimals, so 1234.6 appears as "1235".
            context.Network.SendToConnection(ctx.ConnectionId, "Toast.Show", new ToastDto
            {
                Id = $"turret_create_{Guid.NewGuid():N}",
                Severity = "success",
                Title = "Research Project Created",
                Message = $"{statusMessage} — {rpCost:F0} RP",
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
        }
        else
        {
            // statusMessage contains the failure reason
            StatusTextByConnection[ctx.ConnectionId] = statusMessage;
        }

        Ui?.ReloadDesigner(context, ctx.ConnectionId, Torlavan.Api.UI.NavMode.Swap);
    }

    [ModCommand("core.turret.prototype", PlayerRole.Player)]
    private void PrototypeDesign(IFeatureContext context, Torlavan.Api.UI.CommandContext ctx, object? _)
    {
        RememberPlayerContext(ctx);
        EnsureConnectionDefaults(ctx.ConnectionId);

        // Prototypes reuse the create path with isPrototype set, and the RP cost output is
        // discarded.
        if (TryCreateDesign(context, ctx, isPrototype: true, isInstant: false, out var statusMessage, out var _))
        {
            context.Network.SendToConnection(ctx.ConnectionId, "Toast.Show", new ToastDto
            {
                Id = $"turret_prototype_{Guid.NewGuid():N}",
                Severity = "success",
                Title = "Prototype Created",
                Message = statusMessage,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
        }
        else
        {
            StatusTextByConnection[ctx.ConnectionId] = statusMessage;
        }

        Ui?.ReloadDesigner(context, ctx.ConnectionId, Torlavan.Api.UI.NavMode.Swap);
    }

    [ModCommand("core.turret.instant", PlayerRole.Player)]
    private void InstantDesign(IFeatureContext context, Torlavan.Api.UI.CommandContext ctx, object? _)
    {
        RememberPlayerContext(ctx);
        EnsureConnectionDefaults(ctx.ConnectionId);

        // The check reads the player's profile on each call rather than the cached Space Master
        // state, so turning the mode off takes effect on the next command.
        if (!IsSpaceMasterModeActive(ctx))
        {
            StatusTextByConnection[ctx.ConnectionId] = "Instant designs are only available in Space Master mode.";
            Ui?.ReloadDesigner(context, ctx.ConnectionId, Torlavan.Api.UI.NavMode.Swap);
            return;
        }

        if (TryCreateDesign(context, ctx, isPrototype: false, isInstant: true, out var statusMessage, out var _))
        {
            context.Network.SendToConnection(ctx.ConnectionId, "Toast.Show", new ToastDto
            {
                Id = $"turret_instant_{Guid.NewGuid():N}",
                Severity = "spacemaster",
                Title = "Design Instantly Researched",
                Message = statusMessage,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
        }
        else
        {
            StatusTextByConnection[ctx.ConnectionId] = statusMessage;
        }

        Ui?.ReloadDesigner(context, ctx.ConnectionId, Torlavan.Api.UI.NavMode.Swap);
    }

    [ModCommand("core.turret.company_name", PlayerRole.Player)]
    private void GenerateCompanyName(IFeatureContext context, Torlavan.Api.UI.CommandContext ctx, object? _)
    {
        RememberPlayerContext(ctx);
        EnsureConnectionDefaults(ctx.ConnectionId);

        // The company-name generator belongs to the component designer feature and is shared with
        // it here.
        var generator = Core.Features.ComponentDesigner.ComponentDesignerUiFeature.GetCompanyNameGenerator();
        var state = GetOrCreateNameState(ctx.ConnectionId);
        state.CompanyName = generator.Generate(0);
        NameByConnection[ctx.ConnectionId] = state;
        // An empty or blank generated name produces a message saying no data is available instead
        // of a "Generated" line.
        StatusTextByConnection[ctx.ConnectionId] = string.IsNullOrWhiteSpace(state.CompanyName)
            ? "No company-name data available."
            : $"Generated: {state.CompanyName}";
        Ui?.ReloadDesigner(context, ctx.ConnectionId, Torlavan.Api.UI.NavMode.Swap);
    }

    /// <summary>
    /// On a miss, a default is stored before it is returned, so later lookups for this connection
    /// see the stored entry.
    /// </summary>
    internal static TurretWeaponSelection GetOrCreateWeaponSelection(string connectionId)
    {
        if (!WeaponSelectionByConnection.TryGetValue(connectionId, out var state))
        {
            state = TurretWeaponSelection.Default;
            WeaponSelectionByConnection[connectionId] = state;
        }
        return state;
    }

    internal static TurretParameterState GetOrCreateParameterState(string connectionId)
    {
        if (!ParameterByConnection.TryGetValue(connectionId, out var state))
        {
            state = TurretParameterState.Default;
            ParameterByConnection[connectionId] = state;
        }
        return state;
    }

    internal static TurretNameState GetOrCreateNameState(string connectionId)
    {
        if (!NameByConnection.TryGetValue(connectionId, out var state))
        {
            state = TurretNameState.Default;
            NameByConnection[connectionId] = state;
        }
        return state;
    }

    /// <summary>
    /// Returns an empty string for a connection whose player id was never remembered.
    /// </summary>
    internal static string GetPlayerId(string connectionId)
        => PlayerIdByConnection.GetValueOrDefault(connectionId, string.Empty);

    /// <summary>
    /// Reads the shared state that RememberPlayerContext refreshes on every command in this
    /// feature.
    /// </summary>
    internal static bool IsSpaceMasterMode(string connectionId)
        => Torlavan4X.Core.Features.Shared.SpaceMasterModeState.IsSpaceMasterMode(connectionId);

    /// <summary>
    /// Resolves in three steps: a race chosen by name on any connection of this player, then the
    /// first race owned by the matched player entity, and otherwise EntityId.Invalid.
    /// </summary>
    internal static EntityId ResolveOwnerRaceId(IWorld world, string playerId)
    {
        IEntityRef? playerEntity = null;
        IEntityRef? fallbackPlayer = null;
        world.ForEach<Core.Components.PlayerComponent>((id, ref player) =>
        {
            fallbackPlayer ??= world.GetEntity(id);
            if (playerEntity is null && !string.IsNullOrWhiteSpace(playerId) &&
                string.Equals(player.Name.ToString(), playerId, StringComparison.Ordinal))
                playerEntity = world.GetEntity(id);
        });

        playerEntity ??= fallbackPlayer;

        if (PlayerIdByConnection.Count > 0)
        {
            foreach (var pair in PlayerIdByConnection)
            {
                // Only connections of this same player id that have a non-blank selected race take
                // part; the first such connection with a matching race decides.
                if (pair.Value != playerId) continue;
                if (!SelectedRaceByConnection.TryGetValue(pair.Key, out var raceName) || string.IsNullOrWhiteSpace(raceName)) continue;

                var isSpaceMaster = IsSpaceMasterMode(pair.Key);
                var found = EntityId.Invalid;
                world.ForEach<Core.Components.RaceComponent>((id, ref race) =>
                {
                    // In Space Master mode any race with that name qualifies. Otherwise the race
                    // must be owned by the resolved player entity.
                    if (found == EntityId.Invalid && string.Equals(race.Name.ToString(), raceName, StringComparison.OrdinalIgnoreCase) &&
                        (isSpaceMaster || race.OwnerPlayerId == playerEntity?.Id))
                        found = id;
                });
                if (found != EntityId.Invalid) return found;
            }
        }

        // With no player entities in the world and no race chosen by name, no owner can be found.
        if (playerEntity is null) return EntityId.Invalid;

        var resolvedRace = EntityId.Invalid;
        // The first race owned by the player entity wins; the early return skips the rest once one
        // is found.
        world.ForEach<Core.Components.RaceComponent>((id, ref race) =>
        {
            if (resolvedRace != EntityId.Invalid) return;
            if (race.OwnerPlayerId == playerEntity.Id) resolvedRace = id;
        });

        return resolvedRace;
    }

    /// <summary>
    /// Computes the connection's turret draft and stores it as a design of the player's race:
    /// waiting for research, available at once when <paramref name="isInstant"/> is set, or an
    /// available prototype when <paramref name="isPrototype"/> is set. On success
    /// <paramref name="statusMessage"/> names the design and <paramref name="rpCost"/> is its
    /// development cost; on failure <paramref name="statusMessage"/> says why and nothing is
    /// created.
    /// </summary>
    private static unsafe bool TryCreateDesign(
        IFeatureContext context,
        Torlavan.Api.UI.CommandContext ctx,
        bool isPrototype,
        bool isInstant,
        out string statusMessage,
        out double rpCost)
    {
        rpCost = 0d;
        var weapon = GetOrCreateWeaponSelection(ctx.ConnectionId);
        var parameters = GetOrCreateParameterState(ctx.ConnectionId);
        var names = GetOrCreateNameState(ctx.ConnectionId);
        // The owner is the race resolved for this connection's player, which may be a race
        // selected earlier by name.
        var ownerRaceId = ResolveOwnerRaceId(context.World, GetPlayerId(ctx.ConnectionId));
        if (ownerRaceId == EntityId.Invalid)
        {
            statusMessage = "No race is available to own this design.";
            return false;
        }

        var result = TurretDesignerUiController.TryCalculate(context, ownerRaceId, weapon, parameters);
        // A null output means the calculation failed. Its error is passed on, or a prompt to pick
        // a base weapon when it gives none.
        if (result.Output is null)
        {
            statusMessage = result.Error ?? "Select a base weapon to begin turret design.";
            return false;
        }

        var output = result.Output;
        var autoDesignation = TurretDesignerUiController.BuildAutoDesignation(context, weapon);
        // A blank design name falls back to the generated designation; the auto designation is
        // also stored separately.
        var designName = string.IsNullOrWhiteSpace(names.DesignName) ? autoDesignation : names.DesignName.Trim();
        var design = new TurretDesign
        {
            OwnerRaceId = ownerRaceId,
            BaseWeaponEntityId = weapon.BaseWeaponEntityId,
            WeaponCount = weapon.WeaponCount,
            TrackingSpeed = output.TrackingSpeed,
            ArmourStrength = parameters.ArmourStrength,
            Size = output.TurretSize,
            Cost = output.Cost,
            Crew = output.Crew,
            Htk = output.Htk,
            DevelopmentCost = output.DevelopmentCost,
            GearSize = output.GearSize,
            GearRatioPercent = output.GearRatioPercent,
            Power = output.Power,
            Recharge = output.Recharge,
            FiringInterval = output.FiringInterval,
            MaxRange = output.MaxRange,
            Damage = output.Damage,
            RangeModifier = output.RangeModifier,
            DesignName = designName,
            CompanyName = (names.CompanyName ?? string.Empty).Trim(),
            AutoDesignation = autoDesignation
        };
        // Copies at most 11 material costs; a shorter output array copies only its own length.
        for (int i = 0; i < 11 && i < output.MaterialCosts.Length; i++)
            design.MaterialCosts[i] = output.MaterialCosts[i];

        var entity = context.World.CreateEntity();
        entity.Set(design);
        entity.Set(new MetadataComponent { Name = designName });
        // Instant and prototype designs start Available, while normal designs start Researching;
        // the creation time is stored as UTC ticks.
        entity.Set(new TurretDesignStatus
        {
            State = isInstant || isPrototype ? DesignState.Available : DesignState.Researching,
            IsPrototype = isPrototype,
            CreationTimestampTicks = DateTime.UtcNow.Ticks
        });

        // For a design named "Mk1", the message is "Prototype Mk1 created.", "Mk1 is available."
        // or "Created Mk1.".
        statusMessage = isPrototype
            ? $"Prototype {designName} created."
            : isInstant ? $"{designName} is available." : $"Created {designName}.";
        rpCost = output.DevelopmentCost;
        return true;
    }

    private static void RememberPlayerContext(Torlavan.Api.UI.CommandContext ctx)
    {
        // A blank player id is not stored, so an id remembered earlier for this connection stays
        // in place.
        if (!string.IsNullOrWhiteSpace(ctx.PlayerId))
        {
            PlayerIdByConnection[ctx.ConnectionId] = ctx.PlayerId;
        }
        // Every command refreshes the shared Space Master state from the live profile check.
        Torlavan4X.Core.Features.Shared.SpaceMasterModeState.Update(ctx.ConnectionId, IsSpaceMasterModeActive(ctx));
    }

    private static bool IsSpaceMasterModeActive(Torlavan.Api.UI.CommandContext ctx)
    {
        if (string.IsNullOrWhiteSpace(ctx.PlayerId))
        {
            return false;
        }

        // Without a player id or a registered persistence service, Space Master mode counts as
        // off.
        var persistence = ctx.Services.GetService(typeof(Torlavan.Api.Server.IPlayerPersistence))
            as Torlavan.Api.Server.IPlayerPersistence;
        if (persistence is null)
        {
            return false;
        }

        try
        {
            // The profile is loaded synchronously by blocking on the async call, so the command
            // waits for it.
            var profile = persistence.GetProfile<Torlavan.Api.Network.PlayerProfile>(ctx.PlayerId)
                .GetAwaiter()
                .GetResult();
            // Both the Space Master role and the active mode flag are required; either one alone
            // gives false.
            return profile is not null && profile.Roles.HasRole(Torlavan.Api.Network.PlayerRole.SpaceMaster) && profile.IsSmModeActive;
        }
        catch
        {
            return false;
        }
    }

    private static bool? TryParseCheckboxIsChecked(object? payload)
        => Torlavan4X.Core.Features.Shared.UI.UiPayloadParser.TryParseCheckboxIsChecked(payload);

    private static double ParseDouble(string? raw)
    {
        // Parsing uses the invariant culture and does not allow thousands separators, so "2.5"
        // gives 2.5 and "1,000" fails to 0.
        return double.TryParse(raw, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v : 0;
    }

    private static int ParseInt(string? raw, int fallback = 0)
    {
        return int.TryParse(raw, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v : fallback;
    }

    private static long ParseLong(string? raw)
    {
        return long.TryParse(raw, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v : 0;
    }

    /// <summary>Reloads the turret designer for this connection if it is open.</summary>
    internal static void RefreshOpenSpecDisplays(IFeatureContext context, Torlavan.Api.UI.CommandContext ctx)
    {
        // Connections with no entry or a false flag are skipped, so closed designers are never
        // redrawn.
        if (!OpenByConnection.TryGetValue(ctx.ConnectionId, out var open) || !open)
        {
            return;
        }

        Ui?.ReloadDesigner(context, ctx.ConnectionId, Torlavan.Api.UI.NavMode.Swap);
    }

    private void OnHotReload(IFeatureContext context, Torlavan.Api.Events.HotReloadEvent evt)
    {
        // A reload that reports an error is only logged, and open designers keep their current
        // view.
        if (!string.IsNullOrWhiteSpace(evt.Error))
        {
            context.Logger.Warn("TurretDesigner", evt.Error);
            return;
        }

        // Every connection whose designer is marked open is redrawn with Swap after a successful
        // reload.
        foreach (var kv in OpenByConnection)
        {
            if (kv.Value)
            {
                Ui?.ReloadDesigner(context, kv.Key, Torlavan.Api.UI.NavMode.Swap);
            }
        }
    }
}
