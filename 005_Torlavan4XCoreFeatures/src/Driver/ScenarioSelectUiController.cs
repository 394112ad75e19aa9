/*
 * Holds one selected scenario per connection in a static dictionary and rebuilds the
 * scenario_select widget around it, one card per selectable registry scenario. Open resets the
 * selection to a default, while Reopen keeps an existing one, and both then present the screen as
 * the root view. HandleSelect replaces the selection only with an id that matches a card.
 * HandleConfirm passes the selection to GameInfoUiController and opens Game Info. HandleBack
 * discards the selection and reloads the main menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavan.Api;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Features.Scenarios;
using Torlavan4X.Core.Features.Shared.UI;

namespace Torlavan4X.Core.Features.Driver
{
    /// <summary>
    /// Handles the scenario selection UI for the game between the main menu and Game Info.
    /// </summary>
    internal sealed class ScenarioSelectUiController
    {
        private const string AssetId = "scenario_select";
        private const string CardsContainerId = "scenario_cards";
        private const string ContinueButtonId = "btn_scenario_continue";

        private readonly GameInfoUiController _gameInfoUi;
        private readonly MainMenuUiController _mainMenuUi;

        /// <summary>
        /// Static, so every instance shares it; keys compare case-insensitively. Within this class,
        /// only HandleBack removes an entry.
        /// </summary>
        private static readonly Dictionary<string, ScenarioSelectState> StateByConnection = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each constructor call overwrites this with the newest instance; it stays null until one
        /// is constructed.
        /// </summary>
        internal static ScenarioSelectUiController? Instance { get; private set; }

        public ScenarioSelectUiController(GameInfoUiController gameInfoUi, MainMenuUiController mainMenuUi)
        {
            _gameInfoUi = gameInfoUi;
            _mainMenuUi = mainMenuUi;
            Instance = this;
        }

        public void Open(IFeatureContext context, CommandContext ctx)
        {
            // Unlike Reopen, this always discards any earlier selection for the connection.
            StateByConnection[ctx.ConnectionId] = new ScenarioSelectState(ResolveDefaultScenarioId(context));
            Present(context, ctx);
        }

        /// <summary>
        /// Rebuilds the scenario select layout, keeping any existing selection for the connection.
        /// </summary>
        public void Reopen(IFeatureContext context, CommandContext ctx)
        {
            // State is created only when absent, so a selection made earlier survives the rebuild.
            if (!StateByConnection.ContainsKey(ctx.ConnectionId))
            {
                StateByConnection[ctx.ConnectionId] = new ScenarioSelectState(ResolveDefaultScenarioId(context));
            }

            Present(context, ctx);
        }

        private static string ResolveDefaultScenarioId(IFeatureContext context)
        {
            var scenarios = GetSelectableScenarios(context);
            // Prefers the first Standard-audience scenario in display order. For example, with a
            // Development scenario at SortOrder 1 and a Standard one at SortOrder 2, the Standard
            // one wins. Without a Standard scenario it falls back to the first selectable
            // scenario, and with none at all to the literal id.
            var defaultId = scenarios.FirstOrDefault(s => s.Audience == ScenarioAudience.Standard)?.Id;
            defaultId ??= scenarios.FirstOrDefault()?.Id ?? "p4x.sol_system";
            return defaultId;
        }

        public void HandleSelect(IFeatureContext context, CommandContext ctx, object? payload)
        {
            var scenarioId = UiPayloadParser.TryGetStringProperty(payload, "scenarioId", false);
            // Only an id that names one of the cards is stored; an unknown id leaves the previous
            // selection, so Continue never starts a scenario that does not exist.
            if (!string.IsNullOrWhiteSpace(scenarioId) &&
                GetSelectableScenarios(context).Any(s => string.Equals(NormalizeId(s.Id), NormalizeId(scenarioId), StringComparison.OrdinalIgnoreCase)))
            {
                // Stores the id exactly as sent, not the registry's form. Every comparison goes
                // through NormalizeId, so a dotted and a coloned spelling still match the same
                // card.
                StateByConnection[ctx.ConnectionId] = new ScenarioSelectState(scenarioId);
            }

            Present(context, ctx);
        }

        public void HandleConfirm(IFeatureContext context, CommandContext ctx)
        {
            // When no state exists for the connection, for example when Open never ran, the
            // hard-coded id is used instead.
            var selected = StateByConnection.TryGetValue(ctx.ConnectionId, out var state)
                ? state.SelectedScenarioId
                : "p4x.sol_system";
            // The selection is recorded for this connection before Game Info is opened.
            GameInfoUiController.SetSelectedScenario(ctx.ConnectionId, selected);
            _gameInfoUi.OpenGameInfo(context, ctx, true);
        }

        public void HandleBack(IFeatureContext context, CommandContext ctx)
        {
            // Dropping the state means a later Reopen starts again from the default scenario.
            StateByConnection.Remove(ctx.ConnectionId);
            _mainMenuUi.ReloadCurrentMenu(context, ctx);
        }

        private void Present(IFeatureContext context, CommandContext ctx)
        {
            var layout = BuildLayout(context, ctx.ConnectionId);
            // A missing asset has already been logged in BuildLayout, so no navigation happens.
            if (layout is null)
            {
                return;
            }

            // Root mode is used on every presentation, both first open and each rebuild after a
            // selection.
            context.Navigation.NavigateTo(ctx.ConnectionId, AssetId, ViewType.Widget, layout, NavMode.Root);
        }

        private static WidgetDefinition? BuildLayout(IFeatureContext context, string connectionId)
        {
            var source = context.Assets.Get<WidgetDefinition>(AssetId);
            if (source is null)
            {
                context.Logger.Error("ScenarioSelect", $"Missing UI asset: {AssetId}");
                return null;
            }

            // Cards are added to the clone, not to the source returned by Assets.Get.
            var clone = WidgetUtils.CloneWidget(source);
            if (WidgetUtils.FindById(clone, CardsContainerId) is not StackDefinition container)
            {
                context.Logger.Error("ScenarioSelect", $"Screen '{AssetId}' missing container '{CardsContainerId}'.");
                // Returns the clone without cards or a Continue state, so the screen still appears
                // even though the container is wrong.
                return clone;
            }

            // Any children authored in the asset are replaced by cards built from the registry.
            container.Children.Clear();

            var selectedId = StateByConnection.TryGetValue(connectionId, out var state)
                ? state.SelectedScenarioId
                : null;
            // With no selection this is empty, so no card whose id has text is marked selected.
            var normalizedSelectedId = NormalizeId(selectedId);

            foreach (var scenario in GetSelectableScenarios(context))
            {
                container.Children.Add(BuildCard(scenario, string.Equals(NormalizeId(scenario.Id), normalizedSelectedId, StringComparison.OrdinalIgnoreCase)));
            }

            if (WidgetUtils.FindById(clone, ContinueButtonId) is ButtonDefinition continueButton)
            {
                // Continue is enabled whenever an id is stored; only ids of cards are stored.
                continueButton.IsEnabled = !string.IsNullOrWhiteSpace(selectedId);
            }

            return clone;
        }

        /// <summary>
        /// Maps null or whitespace to empty and otherwise turns every '.' into ':'. For example,
        /// "p4x.sol_system" becomes "p4x:sol_system", so it matches "p4x:sol_system" too.
        /// </summary>
        internal static string NormalizeId(string? id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return string.Empty;
            }

            return id.Replace('.', ':');
        }

        private static IReadOnlyList<ScenarioDefinition> GetSelectableScenarios(IFeatureContext context)
        {
            var all = context.Registry.Get<ScenarioDefinition>().GetAll();
            var selectable = new List<ScenarioDefinition>();
            foreach (var scenario in all)
            {
                // A SortOrder of zero or below hides a scenario from this screen, and therefore
                // also from default selection and HandleSelect.
                if (scenario.SortOrder <= 0)
                {
                    continue;
                }

                selectable.Add(scenario);
            }

            // Sorts by ascending SortOrder, then by name ignoring case. For example, (2 "Beta"),
            // (1 "Zeta"), (2 "alpha") come out as Zeta, alpha, Beta.
            selectable.Sort((a, b) =>
            {
                var sortCompare = a.SortOrder.CompareTo(b.SortOrder);
                return sortCompare != 0 ? sortCompare : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });

            return selectable;
        }

        private static WidgetDefinition BuildCard(ScenarioDefinition scenario, bool isSelected)
        {
            // Both separators become underscores, so "p4x.sol_system" gives "p4x_sol_system". This
            // suffix builds every widget id on the card (card_, img_, name_, desc_, badge_,
            // text_).
            var safeId = scenario.Id.Replace('.', '_').Replace(':', '_');

            // Clicking the card sends p4x.scenario.select with the raw scenario id under
            // scenarioId, the property HandleSelect reads.
            var card = new PanelDefinition
            {
                Id = $"card_{safeId}",
                Width = "480px",
                Command = "p4x.scenario.select",
                CommandPayload = new { scenarioId = scenario.Id },
                Classes = isSelected
                    ? new List<string> { "ps-scenario-card", "ps-panel--card", "ps-scenario-card--selected" }
                    : new List<string> { "ps-scenario-card", "ps-panel--card" },
                Children = new List<WidgetDefinition>
                {
                    // Preview image at the top of the card.
                    string.IsNullOrWhiteSpace(scenario.PreviewImage)
                        ? new PanelDefinition
                        {
                            Id = $"img_placeholder_{safeId}",
                            Height = "270px",
                            Width = "480px",
                            Classes = new List<string> { "ps-scenario-card__placeholder" },
                            Children = new List<WidgetDefinition>
                            {
                                new LabelDefinition
                                {
                                    // Shown when the scenario has no preview image; the
                                    // placeholder keeps the image's 480 by 270 size so cards line
                                    // up.
                                    Text = "No preview",
                                    Style = "Label.Caption",
                                    HorizontalAlignment = "Center",
                                    VerticalAlignment = "Center"
                                }
                            }
                        }
                        : new ImageDefinition
                        {
                            Id = $"img_{safeId}",
                            Asset = scenario.PreviewImage!,
                            Stretch = "UniformToFill",
                            Height = "270px",
                            Width = "480px"
                        },

                    // Name + description below the image.
                    new StackDefinition
                    {
                        Id = $"text_{safeId}",
                        Orientation = "Vertical",
                        Gap = 6,
                        Margin = "16px 18px",
                        Children = scenario.Audience == ScenarioAudience.Development
                            ? new List<WidgetDefinition>
                            {
                                new LabelDefinition
                                {
                                    // Development-audience scenarios get a Warning badge between
                                    // name and description. Both branches show "—" when the
                                    // description is blank.
                                    Id = $"name_{safeId}",
                                    Text = scenario.Name,
                                    Style = "Label.Title"
                                },
                                new BadgeDefinition
                                {
                                    Id = $"badge_{safeId}",
                                    Text = "Development",
                                    Variant = "Warning",
                                    Size = "small",
                                    Shape = "square"
                                },
                                new LabelDefinition
                                {
                                    Id = $"desc_{safeId}",
                                    Text = string.IsNullOrWhiteSpace(scenario.Description) ? "—" : scenario.Description,
                                    Style = "Label.Caption",
                                    AllowHtml = false
                                }
                            }
                            : new List<WidgetDefinition>
                            {
                                new LabelDefinition
                                {
                                    // Every audience other than Development shows only the name
                                    // and description labels.
                                    Id = $"name_{safeId}",
                                    Text = scenario.Name,
                                    Style = "Label.Title"
                                },
                                new LabelDefinition
                                {
                                    Id = $"desc_{safeId}",
                                    Text = string.IsNullOrWhiteSpace(scenario.Description) ? "—" : scenario.Description,
                                    Style = "Label.Caption",
                                    AllowHtml = false
                                }
                            }
                    }
                }
            };

            // Only the card's classes depend on isSelected; its ids and command are the same
            // either way.
            return card;
        }

        /// <summary>
        /// Holds only the selected id; the controller replaces the whole record rather than
        /// changing it.
        /// </summary>
        private sealed record ScenarioSelectState(string SelectedScenarioId);
    }
}
