/*
 * Builds the view data for the leaders screen: a tree of leaders grouped by type and rank,
 * property-grid sections for a single leader, select-option lists, and data-grid rows for
 * assignment targets and leader search. Every builder reads the world's components fresh on each
 * call. The only outside state it reads is the per-connection selection and the custom rank lists
 * held by LeadersUiFeature. BuildAssignmentRows picks a row builder from the assignment-type
 * string, and every builder except the research-project one emits the same row keys through
 * CreateEntityRowKey and CreateEntityIdPayload. BuildSearchRows and BuildSearchColumns must agree
 * on the bonus column field names.
 */
using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.UI;
using Torlavan.Api.UI.Serialization;
using Torlavan4X.Core.Components;
using Torlavan4X.Core.Features.Naming;
using Torlavan4X.Core.Features.Shared.UI;
using Torlavan4X.Core.Features._Shared;

namespace Torlavan4X.Core.Features.Leaders;

/// <summary>
/// Stateless helper class. Each method takes the world (and sometimes the registry) and returns new
/// lists or definitions on every call.
/// </summary>
internal static class LeadersUiBuilders
{
    /// <summary>
    /// Returns exactly five root nodes in the fixed order naval, ground, scientists, admins,
    /// retired. A first pass over leaders places each one under a rank or category node. Later
    /// passes add empty rank nodes so that rank levels nobody holds still appear. A final pass
    /// sorts the children of each root.
    /// </summary>
    internal static List<TreeNodeDefinition> BuildTree( IFeatureContext context, string connectionId ) {
        IWorld world = context.World;
        IGameRegistry registry = context.Registry;
        // A connection that has never selected a leader gets EntityId.Invalid, so no leader node
        // is marked selected or forces its branch open.
        var selectedLeader = LeadersUiFeature.SelectedLeaderByConnection.GetValueOrDefault( connectionId, EntityId.Invalid );

        var naval = CreateCategory( "leaders_cat_naval", "Naval Commanders" );
        var ground = CreateCategory( "leaders_cat_ground", "Ground Forces Commanders" );
        var scientists = CreateCategory( "leaders_cat_science", "Scientists" );
        var admins = CreateCategory( "leaders_cat_admin", "Administrators" );
        var retired = CreateCategory( "leaders_cat_retired", "Retired / Died" );
        // Holds one subgroup per leader type under the retired root, created lazily the first time
        // a retired leader of that type is seen.
        var retiredByType = new Dictionary<LeaderType, TreeNodeDefinition>();

        // Keyed "{categoryId}:{rankKey}", for example "leaders_cat_naval:naval_3". The leader pass
        // and every fill pass below share this map, so each rank node is created once, whether a
        // leader or a rank list reaches it first.
        var byTypeRank = new Dictionary<string, TreeNodeDefinition>( StringComparer.Ordinal );

        world.ForEach<LeaderComponent>( ( id, ref leader ) =>
        {
            // A leader whose entity reference cannot be resolved is left out of the tree entirely.
            IEntityRef? entityRef = world.GetEntity( id );
            if (entityRef is null)
                return;

            // An inactive leader counts as retired even without a lifecycle component.
            bool retiredLeader = !leader.IsActive;

            // Also group deceased leaders into the retired sub-group
            if (entityRef.Has<LeaderLifecycleComponent>()) {
                var lifecycle = entityRef.Get<LeaderLifecycleComponent>();
                // Any one of deceased, retired or a recorded death cause moves the leader to the
                // retired group, even if LeaderComponent still reports it as active.
                if (lifecycle.IsDeceased || lifecycle.IsRetired || lifecycle.DeathCause != LeaderDeathCause.None)
                    retiredLeader = true;
            }

            // A blank display name falls back to "Leader {LeaderId}", so every node has visible
            // text.
            string leaderName = NamingService.EnsureLeaderDisplayName( world, registry, id );
            if (string.IsNullOrWhiteSpace( leaderName ))
                leaderName = $"Leader {leader.LeaderId}";

            string? bonus = null;
            // Only the first bonus category of the leader's type feeds the node's meta text. A
            // type with no categories leaves the meta text null.
            ReadOnlySpan<int> bonusSourceCategories = LeaderBonusCatalog.GetCategoriesForLeaderType( leader.Type );
            if (bonusSourceCategories.Length > 0) {
                float effectiveBonus = LeaderBonusLookup.GetBonus( world, id, bonusSourceCategories[0] );
                float defaultValue = LeaderBonusTypeRegistry.GetDefaultValue( bonusSourceCategories[0] );
                // The shown value is the offset from the category default. For example, an
                // effective 1.15 against a default of 1.0 in a percentage category gives 0.15,
                // formatted as "+15%". The "+0;-0" format rounds to a whole number and always
                // writes a sign.
                float modifier = effectiveBonus - defaultValue;

                // Offsets within 0.0001 of zero count as no bonus, so float noise does not show up
                // as "+0".
                if (Math.Abs( modifier ) > 0.0001f)
                    bonus = LeaderBonusTypeRegistry.IsPercentage( bonusSourceCategories[0] )
                        ? $"{modifier * 100f:+0;-0}%"
                        : $"{modifier:+0;-0}";
            }

            // Both Id and Generation must match, so a recycled slot holding a different leader is
            // not shown as selected.
            bool isSelected = selectedLeader != EntityId.Invalid
                              && selectedLeader.Id == id.Id
                              && selectedLeader.Generation == id.Generation;

            // The node Id embeds both parts of the entity id, for example "leader_42v3". DataId,
            // the select command and the rename menu item all carry the same Id/Generation pair.
            // Only active naval and ground commanders can be dragged.
            var node = new TreeNodeDefinition {
                Id = $"leader_{id.Id}v{id.Generation}",
                Text = leaderName,
                MetaText = bonus,
                TooltipChildren = null,
                DataId = new { id.Id, id.Generation },
                Command = "core.leaders_select",
                CommandPayload = new { id.Id, id.Generation },
                IsSelected = isSelected,
                IsDraggable = !retiredLeader && leader.Type is LeaderType.NavalCommander or LeaderType.GroundForceCommander,
                ContextMenuItems = new List<MenuItemDefinition> {
                    new() { Text = "Rename…", Command = "core.leaders_rename_open", CommandPayload = new { id.Id, id.Generation } }
                }
            };

            // Retired leaders return early and never reach DetermineGroup or the rank map, so they
            // add nothing to any rank node's count.
            if (retiredLeader) {
                if (!retiredByType.TryGetValue( leader.Type, out var retiredTypeNode )) {
                    // The subgroup Id uses the enum name, and TypeName supplies its label.
                    retiredTypeNode = new TreeNodeDefinition {
                        Id = $"leaders_retired_{leader.Type}",
                        Text = TypeName( leader.Type ),
                        IsExpanded = false
                    };
                    retiredByType[leader.Type] = retiredTypeNode;
                    retired.Children.Add( retiredTypeNode );
                }

                // Opening both the retired root and the type subgroup keeps the selected leader
                // visible after a rebuild.
                if (isSelected) {
                    retired.IsExpanded = true;
                    retiredTypeNode.IsExpanded = true;
                }

                retiredTypeNode.Children.Add( node );
                return;
            }

            (TreeNodeDefinition parent, string rankLabel, string rankKey) group = DetermineGroup( world, registry, id, leader, naval, ground, scientists, admins );
            TreeNodeDefinition node2 = group.parent;
            string rankLabel = group.rankLabel;
            string rankKey = group.rankKey;

            // The category Id is part of the key, so naval rank 3 and ground rank 3 stay separate
            // nodes.
            var typeRankKey = $"{node2.Id}:{rankKey}";
            if (!byTypeRank.TryGetValue( typeRankKey, out TreeNodeDefinition? rankNode )) {
                // The first leader seen at a rank creates the node and fixes its label. Only naval
                // and ground rank nodes accept drops. The payload is "{Type}|{RankLevel}", for
                // example "NavalCommander|3". For scientists the node is keyed by research area
                // but the payload still carries RankLevel.
                rankNode = new TreeNodeDefinition {
                    Id = "leaders_rank_" + node2.Id + "_" + rankKey,
                    Text = rankLabel,
                    IsExpanded = false,
                    IsDropTarget = leader.Type is LeaderType.NavalCommander or LeaderType.GroundForceCommander,
                    Command = "core.leaders_select_rank",
                    CommandPayload = $"{leader.Type}|{leader.RankLevel}"
                };
                byTypeRank[typeRankKey] = rankNode;
                node2.Children.Add( rankNode );
            }

            // Expands the path down to the selected leader, in the same way as for retired
            // leaders.
            if (isSelected) {
                node2.IsExpanded = true;
                rankNode.IsExpanded = true;
            }

            rankNode.Children.Add( node );
        } );

        // Show the number of leaders in each rank node
        foreach (var kvp in byTypeRank) {
            // Counts are written here, before the fill passes below run. Rank nodes those passes
            // add are created after this loop and get no count text.
            int count = kvp.Value.Children.Count;
            kvp.Value.MetaText = count > 0 ? count.ToString() : "0";
        }

        // Populate all rank nodes from the custom ranks, or from the theme when none are defined,
        // independent of whether leaders exist at that rank
        // This ensures ranks are displayed even if no leaders hold those ranks yet
        bool hasCustomRanks = false;
        // Any entry in the custom rank map sets hasCustomRanks, even one with an empty list, and
        // that switches off the theme fallback. Ranks from every race are merged into the same
        // naval and ground roots. For each level the first label seen wins, including a label
        // already set by a leader.
        foreach (var raceRanks in LeadersUiFeature.CustomRanksByRace) {
            hasCustomRanks = true;
            foreach (LeadersUiFeature.CustomRank customRank in raceRanks.Value) {
                // "naval_{Level}" matches the key DetermineGroup builds from RankLevel, so a level
                // already created by a leader is found and not duplicated.
                string navalKey = $"naval_{customRank.Level}";
                string navalTypeKey = $"{naval.Id}:{navalKey}";
                if (!byTypeRank.ContainsKey( navalTypeKey )) {
                    byTypeRank[navalTypeKey] = new TreeNodeDefinition {
                        Id = "leaders_rank_" + naval.Id + "_" + navalKey,
                        Text = customRank.NavalName,
                        IsExpanded = false,
                        IsDropTarget = true,
                        Command = "core.leaders_select_rank",
                        CommandPayload = $"{LeaderType.NavalCommander}|{customRank.Level}"
                    };
                    naval.Children.Add( byTypeRank[navalTypeKey] );
                }

                // The ground key follows the same pattern, so one custom rank yields a naval node
                // and a ground node at the same level.
                string groundKey = $"ground_{customRank.Level}";
                string groundTypeKey = $"{ground.Id}:{groundKey}";
                if (!byTypeRank.ContainsKey( groundTypeKey )) {
                    byTypeRank[groundTypeKey] = new TreeNodeDefinition {
                        Id = "leaders_rank_" + ground.Id + "_" + groundKey,
                        Text = customRank.GroundName,
                        IsExpanded = false,
                        IsDropTarget = true,
                        Command = "core.leaders_select_rank",
                        CommandPayload = $"{LeaderType.GroundForceCommander}|{customRank.Level}"
                    };
                    ground.Children.Add( byTypeRank[groundTypeKey] );
                }
            }
        }

        // The theme fallback runs only when no custom ranks exist. It visits every race that has a
        // rank profile, and for each level the first race's label wins.
        if (!hasCustomRanks) {
            world.ForEach<RaceComponent, FactionRankProfileComponent>( ( raceId, ref _, ref rankProfile ) =>
            {
                // Populate naval & ground rank nodes
                var entries = NamingThemeRegistry.GetRankEntries( registry, rankProfile.RankThemeHandle );
                // Each theme entry carries both a naval and a ground title for its level, handled
                // the same way as a custom rank.
                foreach (Features.Naming.RankEntry entry in entries) {
                    string navalKey = $"naval_{entry.Level}";
                    string navalTypeKey = $"{naval.Id}:{navalKey}";
                    if (!byTypeRank.ContainsKey( navalTypeKey )) {
                        byTypeRank[navalTypeKey] = new TreeNodeDefinition {
                            Id = "leaders_rank_" + naval.Id + "_" + navalKey,
                            Text = entry.Naval,
                            IsExpanded = false,
                            IsDropTarget = true,
                            Command = "core.leaders_select_rank",
                            CommandPayload = $"{LeaderType.NavalCommander}|{entry.Level}"
                        };
                        naval.Children.Add( byTypeRank[navalTypeKey] );
                    }

                    // The ground key is built the same way as the naval key so that it lines up
                    // with nodes created from ground commanders.
                    string groundKey = $"ground_{entry.Level}";
                    string groundTypeKey = $"{ground.Id}:{groundKey}";
                    if (!byTypeRank.ContainsKey( groundTypeKey )) {
                        byTypeRank[groundTypeKey] = new TreeNodeDefinition {
                            Id = "leaders_rank_" + ground.Id + "_" + groundKey,
                            Text = entry.Ground,
                            IsExpanded = false,
                            IsDropTarget = true,
                            Command = "core.leaders_select_rank",
                            CommandPayload = $"{LeaderType.GroundForceCommander}|{entry.Level}"
                        };
                        ground.Children.Add( byTypeRank[groundTypeKey] );
                    }
                }
            } );
        }

        // Populate admin rank nodes from 1 up to the highest admin rating held by a leader.
        int maxAdminRank = 1;
        // Only leader-created admin nodes can have children at this point, so this finds the
        // highest rating actually held. The suffix after the last '_' is the rating, for example
        // "leaders_cat_admin:admin_4" gives 4. With no administrators the maximum stays 1.
        foreach (var kvp in byTypeRank) {
            if (kvp.Key.StartsWith( admins.Id + ":admin_" ) && kvp.Value.Children.Count > 0) {
                string idSuffix = kvp.Key.Substring( kvp.Key.LastIndexOf( '_' ) + 1 );
                if (int.TryParse( idSuffix, out int level ) && level > maxAdminRank)
                    maxAdminRank = level;
            }
        }
        // Fills every rating from 1 up to the maximum. For example, leaders rated 2 and 5 make the
        // loop add empty nodes for 1, 3 and 4. Ratings above the highest held one never appear.
        for (int adminRank = maxAdminRank; adminRank >= 1; adminRank--) {
            string rankKey = $"admin_{adminRank}";
            string typeRankKey = $"{admins.Id}:{rankKey}";
            if (!byTypeRank.ContainsKey( typeRankKey )) {
                // Empty admin rating nodes take no drops and carry no command, so clicking one
                // does nothing.
                var node = new TreeNodeDefinition {
                    Id = "leaders_rank_" + admins.Id + "_" + rankKey,
                    Text = $"Admin Rating {adminRank}",
                    IsExpanded = false,
                    IsDropTarget = false
                    // No command or payload - these are display-only when empty
                };
                byTypeRank[typeRankKey] = node;
                admins.Children.Add( node );
            }
        }

        // Populate scientist research nodes for all research categories.
        foreach (ScientistResearchCategory category in Enum.GetValues<ScientistResearchCategory>()) {
            // Uses the enum name, the same form DetermineGroup uses, so every research category
            // gets exactly one node whether or not a scientist holds it.
            string categoryKey = $"science_{category}";
            string categoryTypeKey = $"{scientists.Id}:{categoryKey}";
            if (!byTypeRank.ContainsKey( categoryTypeKey )) {
                var node = new TreeNodeDefinition {
                    Id = "leaders_rank_" + scientists.Id + "_" + categoryKey,
                    Text = RankHelper.GetResearchCategoryName( category ),
                    IsExpanded = false,
                    IsDropTarget = false
                };
                byTypeRank[categoryTypeKey] = node;
                scientists.Children.Add( node );
            }
        }

        // Sort children inside naval and ground nodes (rank 0 last)
        naval.Children = naval.Children.OrderBy( n => {
            if (n.Id.EndsWith( "_naval_0" ))
                return 99;

            return int.TryParse( n.Id.AsSpan( n.Id.LastIndexOf( '_' ) + 1 ), out int val ) ? val : 99;
        } ).ToList();

        // Uses the same ordering as naval, with rank 0 last.
        ground.Children = ground.Children.OrderBy( n => {
            if (n.Id.EndsWith( "_ground_0" ))
                return 99;

            return int.TryParse( n.Id.AsSpan( n.Id.LastIndexOf( '_' ) + 1 ), out int val ) ? val : 99;
        } ).ToList();

        // Scientist categories are ordered by their display name, not by enum order.
        scientists.Children = scientists.Children.OrderBy( n => n.Text ).ToList();

        // Admin ratings are listed highest first. An Id without '_' or without a numeric suffix
        // sorts as 0, which puts it last.
        admins.Children = admins.Children.OrderByDescending( n => {
            int lastUnderscore = n.Id.LastIndexOf( '_' );
            if (lastUnderscore < 0)
                return 0;

            string suffix = n.Id.Substring( lastUnderscore + 1 );
            return int.TryParse( suffix, out int val ) ? val : 0;
        } ).ToList();

        // Sort retired subgroups alphabetically too
        retired.Children = retired.Children.OrderBy( n => n.Text ).ToList();

        return new List<TreeNodeDefinition> { naval, ground, scientists, admins, retired };
    }

    /// <summary>
    /// Children starts as an empty list because BuildTree adds to it directly. Categories start
    /// collapsed, and BuildTree expands one only to reveal a selected leader.
    /// </summary>
    internal static TreeNodeDefinition CreateCategory( string id, string text ) {
        return new TreeNodeDefinition {
            Id = id,
            Text = text,
            IsExpanded = false,
            Children = []
        };
    }

    /// <summary>
    /// Any leader type not listed falls back to its enum name.
    /// </summary>
    internal static string TypeName( LeaderType type ) {
        return type switch {
            LeaderType.NavalCommander          => "Naval Commanders",
            LeaderType.GroundForceCommander    => "Ground Forces Commanders",
            LeaderType.Scientist               => "Scientists",
            LeaderType.CivilianAdministrator   => "Administrators",
            _                                  => type.ToString()
        };
    }

    /// <summary>
    /// Scientists are grouped by research area, defaulting to PowerAndPropulsion when there is no
    /// skills component. Administrators are grouped by administration rating, clamped to at least
    /// 1. Ground commanders are grouped by RankLevel. The default branch sends naval commanders,
    /// and any other type, to the naval root.
    /// </summary>
    internal static (TreeNodeDefinition parent, string rankLabel, string rankKey) DetermineGroup(
        IWorld world, IGameRegistry registry, EntityId id, in LeaderComponent leader,
        TreeNodeDefinition naval, TreeNodeDefinition ground, TreeNodeDefinition scientists, TreeNodeDefinition admins ) {
        switch (leader.Type) {
            case LeaderType.Scientist: {
                IEntityRef? entity = world.GetEntity( id );
                ScientistResearchCategory category = ScientistResearchCategory.PowerAndPropulsion;
                if (entity is not null && entity.Has<LeaderSkillsComponent>())
                    category = entity.Get<LeaderSkillsComponent>().ResearchArea;

                return (scientists, RankHelper.GetResearchCategoryName( category ), $"science_{category}");
            }
            case LeaderType.CivilianAdministrator: {
                IEntityRef? entity = world.GetEntity( id );
                int adminRating = 1;
                if (entity is not null && entity.Has<LeaderSkillsComponent>())
                {
                    adminRating = entity.Get<LeaderSkillsComponent>().AdministrationRating;
                    // A rating of 0 or below is shown as rating 1, so the key "admin_0" never
                    // arises. This matches the admin fill loop in BuildTree, which starts at 1.
                    if (adminRating <= 0)
                        adminRating = 1;
                }
                return (admins, $"Admin Rating {adminRating}", $"admin_{adminRating}");
            }
            case LeaderType.GroundForceCommander: {
                string? rankTitle = LeadersUiQueries.ResolveCustomOrThemeRankTitle( world, registry, id, leader );
                // Used only when no custom or theme title resolves. Rank level 0 gets the bare
                // label "Rank".
                string rankLabel = leader.RankLevel > 0 ? $"Rank {leader.RankLevel}" : "Rank";
                string displayLabel = string.IsNullOrWhiteSpace( rankTitle ) ? rankLabel : rankTitle!;
                string rankKey = $"ground_{leader.RankLevel}";
                return (ground, displayLabel, rankKey);
            }
            case LeaderType.NavalCommander:
            default: {
                string? rankTitle = LeadersUiQueries.ResolveCustomOrThemeRankTitle( world, registry, id, leader );
                string rankLabel = leader.RankLevel > 0 ? $"Rank {leader.RankLevel}" : "Rank";
                string displayLabel = string.IsNullOrWhiteSpace( rankTitle ) ? rankLabel : rankTitle!;
                // The naval key uses the same "naval_{RankLevel}" form as the custom and theme
                // fill passes in BuildTree.
                string rankKey = $"naval_{leader.RankLevel}";
                return (naval, displayLabel, rankKey);
            }
        }
    }

    /// <summary>
    /// Returns an empty list when the entity is missing or is not a leader. Otherwise it returns
    /// one untitled section with five fields. Each field shows "—" when its source data is missing.
    /// </summary>
    internal static List<PropertySection> BuildProfileSections( IWorld world, IGameRegistry registry, EntityId leaderId ) {
        IEntityRef? entity = world.GetEntity( leaderId );
        if (entity is null || !entity.Has<LeaderComponent>())
            return new List<PropertySection>();

        ref LeaderComponent leader = ref entity.Get<LeaderComponent>();
        bool hasProfile = entity.Has<LeaderProfileComponent>();
        // The default profile is never read as data. Every use below is guarded by hasProfile.
        LeaderProfileComponent profile = default;
        if (hasProfile)
            profile = entity.Get<LeaderProfileComponent>();

        // Homeworld
        string homeworldStr = "—";
        if (hasProfile && profile.HomeworldId != EntityId.Invalid)
            homeworldStr = LeadersUiQueries.ResolveEntityName( world, profile.HomeworldId, "Homeworld" );

        // Education / Academy colony
        string educationLabel = leader.Type is LeaderType.Scientist or LeaderType.CivilianAdministrator
            ? "University" : "Military Academy";
        string educationStr = "—";
        if (hasProfile && profile.EducationColonyId != EntityId.Invalid)
            educationStr = LeadersUiQueries.ResolveEntityName( world, profile.EducationColonyId, educationLabel );

        // Age and Health
        int age = 0;
        // Without a lifecycle component the age stays 0, and the age/health field then shows "—"
        // whatever the health risk is.
        if (entity.Has<LeaderLifecycleComponent>())
            age = entity.Get<LeaderLifecycleComponent>().Age;

        int healthRisk = hasProfile ? profile.HealthRisk : 0;
        string healthLabel = ComputeHealthLabel( age, healthRisk );

        string ageHealthStr = age > 0 ? $"{age} / {healthLabel}" : "—";

        // Start Date / Commission Date
        string labelStart = leader.Type is LeaderType.Scientist or LeaderType.CivilianAdministrator
            ? "Career Start Date" : "Date of Commission";
        string dateStr = "—";
        if (hasProfile && profile.CommissionDateSeconds != 0.0) {
            // Commission time is stored as seconds from 1 Jan of the game's starting year, so in a
            // 2050 game 86400 shows as "2 Jan 2050". A value of exactly 0 means unset and shows "—".
            dateStr = GameTimeHelper.SecondsToDateString( world, profile.CommissionDateSeconds );
        }

        // Promotion Score
        string scoreStr = "0";
        // Without a promotion score component the field shows "0". Otherwise the score is
        // formatted with one decimal place.
        if (entity.Has<LeaderPromotionScoreComponent>())
            scoreStr = FormatHelper.FormatDecimal( entity.Get<LeaderPromotionScoreComponent>().Score, 1 );

        return PropertyGridBuilder.Create()
            .Section( null )
            .Field( "Homeworld", homeworldStr )
            .Field( educationLabel, educationStr )
            .Field( "Age and Health", ageHealthStr )
            .Field( labelStart, dateStr )
            .Field( "Promotion Score", scoreStr )
            .Build();
    }

    /// <summary>
    /// Each full two years past age 60 add one point, and the profile's health risk is added on
    /// top. For example, age 70 with risk 1 gives (70-60)/2 = 5, plus 1 = 6, which is "Poor". Age
    /// 61 adds nothing because of integer division. A total of 1 or below, including negatives, is
    /// "Excellent".
    /// </summary>
    internal static string ComputeHealthLabel( int age, int healthRisk ) {
        int healthPoints = age <= 60 ? 0 : (age - 60) / 2;
        healthPoints += healthRisk;

        return healthPoints switch {
            <= 1 => "Excellent",
            2 => "Good",
            <= 4 => "Fair",
            <= 7 => "Poor",
            _ => "Very Poor"
        };
    }

    /// <summary>
    /// Returns two sections from one builder: "Stats", listing bonuses that differ from their
    /// defaults, then "Attributes", listing up to four trait names. Each section falls back to a
    /// single "—" row when it has nothing to show. A missing or non-leader entity gives an empty
    /// list.
    /// </summary>
    internal static List<PropertySection> BuildStatsAndAttributesSections( IWorld world, IGameRegistry registry, EntityId leaderId ) {
        IEntityRef? entity = world.GetEntity( leaderId );
        if (entity is null || !entity.Has<LeaderComponent>())
            return new List<PropertySection>();

        ref LeaderComponent leader = ref entity.Get<LeaderComponent>();

        // Stats section — bonuses only
        PropertyGridBuilder statsBuilder = PropertyGridBuilder.Create();
        // The Stats fields are all added before the Attributes section is opened below, which
        // keeps every stat row under the Stats heading.
        PropertyGridBuilder statsSection = statsBuilder.Section( "Stats" );
        var hasStats = false;

        foreach (LeaderBonusTypeDefinition type in LeaderBonusTypeRegistry.GetOrderedFor( leader.Type )) {
            // The research ship bonus is left out of this grid entirely.
            if (type.Id == (int)LeaderBonusTypeId.ResearchShipBonus)
                continue;

            // For scientists, the administration rating slot also shows the raw skill rating as
            // "Research Admin". Execution then continues into the default comparison below, so a
            // non-default bonus for that slot appears as a second row.
            if (type.Id == (int)LeaderBonusTypeId.AdministrationRating && leader.Type == LeaderType.Scientist
                && entity.Has<LeaderSkillsComponent>()) {
                hasStats = true;
                var admin = entity.Get<LeaderSkillsComponent>().AdministrationRating;
                statsSection.Field( "Research Admin", admin.ToString(), "accent" );
            }

            float value = LeaderBonusLookup.GetBonus( world, leaderId, type.Id );
            float defaultValue = LeaderBonusTypeRegistry.GetDefaultValue( type.Id );
            // Only values at least 0.0001 away from the default are listed. Values above the
            // default use the "accent" style and values below use "warning".
            if (Math.Abs( value - defaultValue ) >= 0.0001f) {
                hasStats = true;
                string name = type.Name;
                string formatted = LeadersUiQueries.FormatBonusValue( type.Id, value );
                var positive = value > defaultValue;
                statsSection.Field( name, formatted, positive ? "accent" : "warning" );
            }
        }

        if (!hasStats)
            statsSection.Field( "—", "No bonuses" );

        // Attributes section
        PropertyGridBuilder attrSection = statsBuilder.Section( "Attributes" );
        if (entity.Has<LeaderTraitAssignmentComponent>()) {
            LeaderTraitAssignmentComponent traits = entity.Get<LeaderTraitAssignmentComponent>();
            if (traits.Count > 0) {
                // Each slot shows only when Count reaches it and its trait id is non-zero. For
                // example, with Count 2 and TraitId2 = 0, only the first trait is listed.
                if (traits.Count > 0 && traits.TraitId1 != 0)
                    attrSection.Field( LeaderTraitRegistry.GetName( traits.TraitId1 ), "" );
                if (traits.Count > 1 && traits.TraitId2 != 0)
                    attrSection.Field( LeaderTraitRegistry.GetName( traits.TraitId2 ), "" );
                if (traits.Count > 2 && traits.TraitId3 != 0)
                    attrSection.Field( LeaderTraitRegistry.GetName( traits.TraitId3 ), "" );
                if (traits.Count > 3 && traits.TraitId4 != 0)
                    attrSection.Field( LeaderTraitRegistry.GetName( traits.TraitId4 ), "" );
            }
            else
                attrSection.Field( "—", "No traits assigned" );
        }
        else
            attrSection.Field( "—", "No traits assigned" );

        return statsBuilder.Build();
    }

    /// <summary>
    /// Reads the stored bonuses component directly, with the registry default as the fallback for
    /// types it does not hold. The two placeholder rows tell apart "no bonus component" and "only
    /// default values".
    /// </summary>
    internal static List<PropertySection> BuildBonusSections( IWorld world, EntityId leaderId ) {
        IEntityRef? entity = world.GetEntity( leaderId );
        if (entity is null || !entity.Has<LeaderComponent>() || !entity.Has<LeaderBonusesComponent>()) {
            return PropertyGridBuilder.Create()
                .Section( "Bonuses" )
                .Field( "No bonus data", "" )
                .Build();
        }

        ref LeaderComponent leader = ref entity.Get<LeaderComponent>();
        var bonuses = new List<(string name, string value)>();

        foreach (LeaderBonusTypeDefinition type in LeaderBonusTypeRegistry.GetOrderedFor( leader.Type )) {
            float value = entity.Get<LeaderBonusesComponent>().GetBonus( type.Id, LeaderBonusTypeRegistry.GetDefaultValue( type.Id ) );
            float defaultValue = LeaderBonusTypeRegistry.GetDefaultValue( type.Id );
            // Values within 0.0001 of the default are dropped, using the same tolerance as the
            // other builders.
            if (Math.Abs( value - defaultValue ) < 0.0001f)
                continue;
            bonuses.Add( (type.Name, LeadersUiQueries.FormatBonusValue( type.Id, value )) );
        }

        if (bonuses.Count == 0) {
            return PropertyGridBuilder.Create()
                .Section( "Bonuses" )
                .Field( "No non-default bonuses", "" )
                .Build();
        }

        PropertyGridBuilder builder = PropertyGridBuilder.Create().Section( "Bonuses" );
        // Rows are sorted by bonus name, ignoring case, instead of following the registry's order
        // for the type.
        foreach ((string name, string value) in bonuses.OrderBy( b => b.name, StringComparer.OrdinalIgnoreCase ))
            builder.Field( name, value );

        return builder.Build();
    }

    /// <summary>
    /// Returns an empty list when the entity is missing or is not a leader. Any type without a case
    /// also gets an empty list. Each option has a label and a value, and the value is what
    /// BuildAssignmentRows switches on. The administrator values "Colony" and "Sector" match none
    /// of its named cases, so they fall through to BuildTargetCategoryRows, which compares them
    /// with target assignment category names.
    /// </summary>
    internal static List<SelectOptionDefinition> BuildAssignmentTypeOptions( IWorld world, EntityId leaderId ) {
        IEntityRef? entity = world.GetEntity( leaderId );
        if (entity is null || !entity.Has<LeaderComponent>())
            return new List<SelectOptionDefinition>();

        LeaderType type = entity.Get<LeaderComponent>().Type;

        var builder = new SelectOptionBuilder();
        switch (type) {
            case LeaderType.NavalCommander:
                builder.Add( "Warships", "Warships" );
                builder.Add( "Military Ships", "Military Ships" );
                builder.Add( "Fighters and Small Craft", "Fighters and Small Craft" );
                builder.Add( "Commercial Ships", "Commercial Ships" );
                builder.Add( "Academy Commandant", "Academy Commandant" );
                builder.Add( "Naval Admin Commands", "Naval Admin Commands" );
                builder.Add( "Fleet Commander", "Fleet Commander" );
                builder.Add( "Executive Officer - Military", "Executive Officer - Military" );
                builder.Add( "Executive Officer - Commercial", "Executive Officer - Commercial" );
                builder.Add( "Chief Engineer", "Chief Engineer" );
                builder.Add( "Commander, Air Group", "Commander, Air Group" );
                builder.Add( "Tactical Officer", "Tactical Officer" );
                builder.Add( "Science Officer", "Science Officer" );
                break;
            case LeaderType.GroundForceCommander:
                builder.Add( "Ground Formations", "Ground Formations" );
                builder.Add( "Academy Commandant", "Academy Commandant" );
                break;
            case LeaderType.CivilianAdministrator:
                builder.Add( "Populations", "Colony" );
                builder.Add( "Sectors", "Sector" );
                builder.Add( "Academy Commandant", "Academy Commandant" );
                break;
            case LeaderType.Scientist:
                builder.Add( "Academy Commandant", "Academy Commandant" );
                break;
        }
        return builder.Build();
    }

    /// <summary>
    /// Produces the same option lists as BuildAssignmentTypeOptions, case for case, but from a type
    /// alone without looking up an entity.
    /// </summary>
    internal static List<SelectOptionDefinition> BuildAssignmentTypeOptionsForType( LeaderType leaderType ) {
        var builder = new SelectOptionBuilder();
        switch (leaderType) {
            case LeaderType.NavalCommander:
                builder.Add( "Warships", "Warships" );
                builder.Add( "Military Ships", "Military Ships" );
                builder.Add( "Fighters and Small Craft", "Fighters and Small Craft" );
                builder.Add( "Commercial Ships", "Commercial Ships" );
                builder.Add( "Academy Commandant", "Academy Commandant" );
                builder.Add( "Naval Admin Commands", "Naval Admin Commands" );
                builder.Add( "Fleet Commander", "Fleet Commander" );
                builder.Add( "Executive Officer - Military", "Executive Officer - Military" );
                builder.Add( "Executive Officer - Commercial", "Executive Officer - Commercial" );
                builder.Add( "Chief Engineer", "Chief Engineer" );
                builder.Add( "Commander, Air Group", "Commander, Air Group" );
                builder.Add( "Tactical Officer", "Tactical Officer" );
                builder.Add( "Science Officer", "Science Officer" );
                break;
            case LeaderType.GroundForceCommander:
                builder.Add( "Ground Formations", "Ground Formations" );
                builder.Add( "Academy Commandant", "Academy Commandant" );
                break;
            case LeaderType.CivilianAdministrator:
                builder.Add( "Populations", "Colony" );
                builder.Add( "Sectors", "Sector" );
                builder.Add( "Academy Commandant", "Academy Commandant" );
                break;
            case LeaderType.Scientist:
                builder.Add( "Academy Commandant", "Academy Commandant" );
                break;
        }
        return builder.Build();
    }

    /// <summary>
    /// A blank type yields no rows. A negative leader id skips the lookup, and without a leader
    /// both filters are forced off, the commander rank is 0 and the leader type is the enum
    /// default. The ship officer cases pass a slot label and a rank offset from the ship's
    /// estimated rank. For example, Chief Engineer uses +2 and Fleet Commander uses -1. Any string
    /// not listed here is treated as a target assignment category.
    /// </summary>
    internal static List<Dictionary<string, object?>> BuildAssignmentRows( IWorld world, IGameRegistry registry, EntityId leaderId, string assignmentType, bool eligibleOnly, bool availableOnly ) {
        if (string.IsNullOrWhiteSpace( assignmentType ))
            return new List<Dictionary<string, object?>>();

        IEntityRef? leaderEntity = leaderId.Id >= 0 ? world.GetEntity( leaderId ) : null;
        bool hasLeader = leaderEntity is not null && leaderEntity.Has<LeaderComponent>();

        LeaderType leaderType = hasLeader ? leaderEntity!.Get<LeaderComponent>().Type : default;
        var commanderRank = hasLeader ? leaderEntity!.Get<LeaderComponent>().RankLevel : 0;
        bool eligibleOnlyFilter = hasLeader && eligibleOnly;
        bool availableOnlyFilter = hasLeader && availableOnly;

        // Ship-based assignment types must scan ships of the leader's race
        return assignmentType switch {
            "Warships" => BuildShipRows( world, leaderId, commanderRank, leaderType, commercial: false, fighter: false, armed: true, eligibleOnlyFilter, availableOnlyFilter ),
            "Military Ships" => BuildShipRows( world, leaderId, commanderRank, leaderType, commercial: false, fighter: false, armed: false, eligibleOnlyFilter, availableOnlyFilter ),
            "Fighters and Small Craft" => BuildShipRows( world, leaderId, commanderRank, leaderType, commercial: false, fighter: true, armed: false, eligibleOnlyFilter, availableOnlyFilter ),
            "Commercial Ships" => BuildShipRows( world, leaderId, commanderRank, leaderType, commercial: true, fighter: false, armed: false, eligibleOnlyFilter, availableOnlyFilter ),
            "Naval Admin Commands" => BuildAdminCommandRows( world, leaderId, commanderRank, eligibleOnlyFilter, availableOnlyFilter ),
            "Academy Commandant" => BuildAcademyRows( world, leaderId, leaderType, eligibleOnlyFilter, availableOnlyFilter ),
            "Ground Formations" => BuildGroundFormationRows( world, leaderId, commanderRank, eligibleOnlyFilter, availableOnlyFilter ),
            "Fleet Commander" => BuildShipOfficerRows( world, leaderId, commanderRank, leaderType, "Fleet Commander", commercial: false, rankOffset: -1, eligibleOnlyFilter, availableOnlyFilter ),
            "Executive Officer - Military" => BuildShipOfficerRows( world, leaderId, commanderRank, leaderType, "Executive Officer", commercial: false, rankOffset: +1, eligibleOnlyFilter, availableOnlyFilter ),
            "Executive Officer - Commercial" => BuildShipOfficerRows( world, leaderId, commanderRank, leaderType, "Executive Officer", commercial: true, rankOffset: +1, eligibleOnlyFilter, availableOnlyFilter ),
            "Chief Engineer" => BuildShipOfficerRows( world, leaderId, commanderRank, leaderType, "Chief Engineer", commercial: false, rankOffset: +2, eligibleOnlyFilter, availableOnlyFilter ),
            "Commander, Air Group" => BuildShipOfficerRows( world, leaderId, commanderRank, leaderType, "CAG", commercial: false, rankOffset: +1, eligibleOnlyFilter, availableOnlyFilter ),
            "Tactical Officer" => BuildShipOfficerRows( world, leaderId, commanderRank, leaderType, "Tactical Officer", commercial: false, rankOffset: +2, eligibleOnlyFilter, availableOnlyFilter, armed: true ),
            "Science Officer" => BuildShipOfficerRows( world, leaderId, commanderRank, leaderType, "Science Officer", commercial: false, rankOffset: +1, eligibleOnlyFilter, availableOnlyFilter ),
            // Assignment categories (governors/sectors, research projects, anomalies…)
            _ => BuildTargetCategoryRows( world, registry, leaderId, leaderType, assignmentType, eligibleOnlyFilter, availableOnlyFilter )
        };
    }

    /// <summary>
    /// Builds rows for ship-compatible assignment types (Warships, Military Ships, Fighters, Commercial).
    /// Iterates ships of the leader's race, estimates the rank from the ship class,
    /// and optionally skips ships that already have a commanding officer.
    /// </summary>
    internal static List<Dictionary<string, object?>> BuildShipRows(
        IWorld world, EntityId leaderId, int commanderRank, LeaderType leaderType,
        bool commercial, bool fighter, bool armed, bool eligibleOnly, bool availableOnly ) {
        // A negative leader id cannot be eligible for anything, so the eligibility filter is
        // switched off and all matching ships are listed.
        if (leaderId.Id < 0)
            eligibleOnly = false;

        // Only ships whose RaceEntityId equals this value are listed.
        long raceId = LeadersUiQueries.ResolveLeaderRaceId( world, leaderId );
        var rows = new List<(int rank, Dictionary<string, object?> row)>();

        world.ForEach<Ship.Components.ShipInstance, Ship.Components.ShipClassRef>( ( shipId, ref ship, ref classRef ) => {
            if (ship.Destroyed)
                return;

            if (ship.RaceEntityId != raceId)
                return;

            // The class reference is turned into an EntityId with generation 0 before lookup. A
            // ship whose class entity is missing or has no ShipClass is skipped.
            IEntityRef? classEntity = world.GetEntity( new EntityId( (long)classRef.ClassEntityId, 0 ) );
            if (classEntity is null || !classEntity.Has<Features.ClassDesign.Components.ShipClass>())
                return;

            ref Features.ClassDesign.Components.ShipClass shipClass = ref classEntity.Get<Features.ClassDesign.Components.ShipClass>();
            // Both class flags must match exactly. "Military Ships" is any non-commercial,
            // non-fighter class. "Warships" is the same set with NoArmour classes removed by the
            // armed check.
            if (shipClass.Commercial != commercial)
                return;

            if (shipClass.FighterClass != fighter)
                return;

            if (armed && shipClass.NoArmour)
                return;

            // Estimate rank from ship class
            int estimatedRank = EstimateShipClassRank( shipClass );

            // Lower rank numbers mean more senior, so a commander qualifies for ships whose
            // estimated rank is equal to or above their own number. For example, a rank 4
            // commander sees ships estimated at 4, 5 and 6, but not a SeniorCO ship estimated at
            // 2.
            if (eligibleOnly && estimatedRank < commanderRank)
                return;

            // Check if already commanded by a leader
            string? currentCO = FindShipCO( world, shipId );
            if (availableOnly && currentCO is not null)
                return;

            // An occupied ship shows as "ClassName — CO name". A free ship shows only the class
            // name.
            string assignment = currentCO is null ? shipClass.ClassName.ToString() : $"{shipClass.ClassName} — {currentCO}";

            rows.Add( (estimatedRank, new Dictionary<string, object?> {
                ["id"] = CreateEntityRowKey( shipId ),
                ["DataId"] = CreateEntityIdPayload( shipId ),
                ["rank"] = $"R{estimatedRank}",
                ["assignment"] = assignment
            }) );
        } );

        // Rows are sorted by estimated rank ascending, most senior first. The sort is stable, so
        // ships of equal rank keep the world's iteration order.
        return rows.OrderBy( r => r.rank ).Select( r => r.row ).ToList();
    }

    /// <summary>
    /// Builds rows for ship officer roles (Fleet Commander, Exec Officer, Chief Engineer, CAG, etc.).
    /// These roles focus on ship officer candidates with specific rank offsets from the ship's rank,
    /// scanning ships of the leader's race.
    /// </summary>
    internal static List<Dictionary<string, object?>> BuildShipOfficerRows(
        IWorld world, EntityId leaderId, int commanderRank, LeaderType leaderType,
        string slotLabel, bool commercial, int rankOffset, bool eligibleOnly, bool availableOnly,
        bool armed = false) {
        // A negative leader id switches off eligibility, as in BuildShipRows.
        if (leaderId.Id < 0)
            eligibleOnly = false;

        long raceId = LeadersUiQueries.ResolveLeaderRaceId( world, leaderId );
        var rows = new List<(int rank, Dictionary<string, object?> row)>();

        world.ForEach<Ship.Components.ShipInstance, Ship.Components.ShipClassRef>( ( shipId, ref ship, ref classRef ) => {
            if (ship.Destroyed)
                return;

            if (ship.RaceEntityId != raceId)
                return;

            // The class lookup and the commercial, armed and race filters work the same way as in
            // BuildShipRows. Fighters and classes flagged NoOfficers are also excluded.
            IEntityRef? classEntity = world.GetEntity( new EntityId( (long)classRef.ClassEntityId, 0 ) );
            if (classEntity is null || !classEntity.Has<Features.ClassDesign.Components.ShipClass>())
                return;

            ref Features.ClassDesign.Components.ShipClass shipClass = ref classEntity.Get<Features.ClassDesign.Components.ShipClass>();
            if (shipClass.Commercial != commercial)
                return;
            // Officer roles are non-fighter ship positions
            if (shipClass.FighterClass)
                return;

            if (armed && shipClass.NoArmour)
                return;

            // Exclude ships that have no crew / officer positions (uncrewable / no-command classes)
            if (shipClass.NoOfficers)
                return;

            // The slot's rank is the ship's estimated rank plus the offset. For example, a
            // non-commercial ship of size 600 estimates to 3, so its Executive Officer slot (+1)
            // is rank 4. A SeniorCO ship estimates to 2, so its Fleet Commander slot (-1) is rank
            // 1.
            int shipRank = EstimateShipClassRank( shipClass );
            int effectiveRank = shipRank + rankOffset;

            // Unlike ship command, officer slots need an exact match. A rank 4 leader sees only
            // slots whose effective rank is 4.
            if (eligibleOnly && effectiveRank != commanderRank)
                return;

            // The label names the class and the slot, for example "ClassName [Chief Engineer]". No
            // current holder is looked up.
            string coInfo = $"{shipClass.ClassName} [{slotLabel}]";

            rows.Add( (effectiveRank, new Dictionary<string, object?> {
                ["id"] = CreateEntityRowKey( shipId ),
                ["DataId"] = CreateEntityIdPayload( shipId ),
                ["rank"] = $"R{effectiveRank}",
                ["assignment"] = coInfo
            }) );
        } );

        return rows.OrderBy( r => r.rank ).Select( r => r.row ).ToList();
    }

    /// <summary>
    /// Builds rows for "Naval Admin Commands" — uses NavalAdminCommand entities (fixed).
    /// </summary>
    internal static List<Dictionary<string, object?>> BuildAdminCommandRows(
        IWorld world, EntityId leaderId, int commanderRank, bool eligibleOnly, bool availableOnly ) {
        // Lists naval admin commands of the leader's race. A MinimumRankPriority of 0 means no
        // requirement and is shown as "R0".
        long raceId = LeadersUiQueries.ResolveLeaderRaceId( world, leaderId );
        var rows = new List<(int rank, Dictionary<string, object?> row)>();

        world.ForEach<Ship.Components.NavalAdminCommand>( ( cmdId, ref cmd ) => {
            if (cmd.RaceEntityId != raceId)
                return;

            // A command is hidden when its minimum number is below the leader's rank number. For
            // example, a command with minimum 3 is hidden from a rank 5 leader and shown to a rank
            // 2 leader.
            if (eligibleOnly && cmd.MinimumRankPriority > 0 && cmd.MinimumRankPriority < commanderRank)
                return;

            bool hasCurrentLeader = false;
            string? currentLeaderName = null;
            IEntityRef? cmdEntity = world.GetEntity( cmdId );
            if (cmdEntity is not null && cmdEntity.Has<LeaderAssignmentTargetComponent>()) {
                var target = cmdEntity.Get<LeaderAssignmentTargetComponent>();
                // The stored leader id is normalized before it is checked and used for a name
                // lookup. A command whose id normalizes to Invalid counts as free.
                var normalizedLeader = LeadersUiEntityIdCodec.NormalizeEntityId( target.CurrentLeader );
                hasCurrentLeader = normalizedLeader != EntityId.Invalid;
                if (hasCurrentLeader)
                    currentLeaderName = LeadersUiQueries.ResolveLeaderName( world, normalizedLeader );
            }

            if (availableOnly && hasCurrentLeader)
                return;

            string rank = $"R{cmd.MinimumRankPriority}";
            string assignment = currentLeaderName is not null ? $"{cmd.Name} — {currentLeaderName}" : cmd.Name.ToString();

            rows.Add( (cmd.MinimumRankPriority, new Dictionary<string, object?> {
                ["id"] = CreateEntityRowKey( cmdId ),
                ["DataId"] = CreateEntityIdPayload( cmdId ),
                ["rank"] = rank,
                ["assignment"] = assignment
            }) );
        } );

        // Commands are listed by minimum rank ascending.
        return rows.OrderBy( r => r.rank ).Select( r => r.row ).ToList();
    }

    /// <summary>
    /// Builds rows for "Academy Commandant" — finds colonies with academies.
    /// </summary>
    internal static List<Dictionary<string, object?>> BuildAcademyRows(
        IWorld world, EntityId leaderId, LeaderType leaderType, bool eligibleOnly, bool availableOnly ) {
        // Scans every colony academy with no race filter. Each row's rank is the colony's academy
        // count, and colonies are listed from the most academies down.
        var rows = new List<(int rank, Dictionary<string, object?> row)>();

        world.ForEach<Features.Academy.Components.ColonyAcademyComponent>( ( colonyId, ref academy ) => {
            // Both EntityId.Invalid and an id of 0 mean no commandant.
            bool hasCommandant = academy.CommandantId != EntityId.Invalid && academy.CommandantId.Id != 0;

            if (availableOnly && hasCommandant)
                return;

            IEntityRef? colonyEntity = world.GetEntity( colonyId );
            if (colonyEntity is null || !colonyEntity.Has<ColonyComponent>())
                return;

            // A colony without an industry capacity component counts as having no academies and is
            // skipped on the next check.
            int academyCount = colonyEntity.Has<Features.Industry.Components.ColonyIndustryCapacityComponent>()
                ? colonyEntity.Get<Features.Industry.Components.ColonyIndustryCapacityComponent>().AcademyCount
                : 0;

            if (academyCount <= 0)
                return;

            // Scientists must have an administration rating at least equal to the academy count.
            // Every other type compares RankLevel with the count instead. For example, a colony
            // with 2 academies needs rating or rank level 2 or more. When the leader or its skills
            // cannot be found, every colony is hidden.
            if (eligibleOnly) {
                IEntityRef? leaderEntity2 = world.GetEntity( leaderId );
                if (leaderEntity2 is null || !leaderEntity2.Has<LeaderComponent>())
                    return;
                if (leaderType == LeaderType.Scientist) {
                    if (!leaderEntity2.Has<LeaderSkillsComponent>())
                        return;
                    if (leaderEntity2.Get<LeaderSkillsComponent>().AdministrationRating < academyCount)
                        return;
                }
                else if (leaderEntity2.Get<LeaderComponent>().RankLevel < academyCount)
                    return;
            }

            string colonyName = LeadersUiQueries.ResolveEntityName( world, colonyId, "Colony" );
            string? commandantLabel = null;
            if (hasCommandant) {
                var normalizedLeader = LeadersUiEntityIdCodec.NormalizeEntityId( academy.CommandantId );
                commandantLabel = LeadersUiQueries.ResolveLeaderName( world, normalizedLeader );
            }

            // Scientist rows show the requirement as "RA{count}"; all other types show "R{count}".
            string rankLabel = leaderType == LeaderType.Scientist ? $"RA{academyCount}" : $"R{academyCount}";
            string label = commandantLabel is not null ? $"{colonyName} — {commandantLabel}" : colonyName;

            rows.Add( (academyCount, new Dictionary<string, object?> {
                ["id"] = CreateEntityRowKey( colonyId ),
                ["DataId"] = CreateEntityIdPayload( colonyId ),
                ["rank"] = rankLabel,
                ["assignment"] = label
            }) );
        } );

        return rows.OrderByDescending( r => r.rank ).Select( r => r.row ).ToList();
    }

    /// <summary>
    /// Builds rows for "Ground Formations" — uses actual GroundFormation entities.
    /// </summary>
    internal static List<Dictionary<string, object?>> BuildGroundFormationRows(
        IWorld world, EntityId leaderId, int commanderRank, bool eligibleOnly, bool availableOnly ) {
        // Lists ground formations of the leader's race, comparing only the Id part of the
        // formation's race reference.
        long raceId = LeadersUiQueries.ResolveLeaderRaceId( world, leaderId );
        var rows = new List<(int rank, Dictionary<string, object?> row)>();

        world.ForEach<Features.GroundCombat.Components.GroundFormation>( ( formationId, ref formation ) => {
            if (formation.RaceEntityId.Id != raceId)
                return;

            // This uses the same rule as naval admin commands: a RequiredRank of 0 never filters,
            // and a positive requirement below the leader's rank number hides the formation.
            if (eligibleOnly && formation.RequiredRank > 0 && formation.RequiredRank < commanderRank)
                return;

            bool hasCurrentLeader = false;
            string? currentLeaderName = null;
            IEntityRef? formationEntity = world.GetEntity( formationId );
            // The current holder is resolved from the normalized target leader id, as for admin
            // commands.
            if (formationEntity is not null && formationEntity.Has<LeaderAssignmentTargetComponent>()) {
                var target = formationEntity.Get<LeaderAssignmentTargetComponent>();
                var normalizedLeader = LeadersUiEntityIdCodec.NormalizeEntityId( target.CurrentLeader );
                hasCurrentLeader = normalizedLeader != EntityId.Invalid;
                if (hasCurrentLeader)
                    currentLeaderName = LeadersUiQueries.ResolveLeaderName( world, normalizedLeader );
            }

            if (availableOnly && hasCurrentLeader)
                return;

            string formationName = LeadersUiQueries.ResolveEntityName( world, formationId, "Formation" );
            string label = currentLeaderName is not null ? $"{formationName} — {currentLeaderName}" : formationName;
            rows.Add( (formation.RequiredRank, new Dictionary<string, object?> {
                ["id"] = CreateEntityRowKey( formationId ),
                ["DataId"] = CreateEntityIdPayload( formationId ),
                ["rank"] = $"R{formation.RequiredRank}",
                ["assignment"] = label
            }) );
        } );

        // Formations are listed by required rank descending.
        return rows.OrderByDescending( r => r.rank ).Select( r => r.row ).ToList();
    }

    /// <summary>
    /// Builds rows for assignment categories driven by LeaderAssignmentTargetComponent entities
    /// (colony governor, sector, research projects, anomaly investigation, etc.).
    /// </summary>
    internal static List<Dictionary<string, object?>> BuildTargetCategoryRows(
        IWorld world, IGameRegistry registry, EntityId leaderId, LeaderType leaderType, string assignmentType,
        bool eligibleOnly, bool availableOnly ) {
        // Scientists asking for "ResearchProject", in any letter case, get project rows instead of
        // target rows. That path takes neither filter flag and uses different column keys.
        if (leaderType == LeaderType.Scientist
            && string.Equals( assignmentType, "ResearchProject", StringComparison.OrdinalIgnoreCase ))
            return BuildResearchProjectRows( world, registry, leaderId );

        var rows = new List<Dictionary<string, object?>>();

        // A target is listed only if its category's enum name matches the requested type (ignoring
        // case) and its required leader type equals the leader's type.
        world.ForEach<LeaderAssignmentTargetComponent>( ( targetId, ref target ) => {
            string category = target.AssignmentCategory.ToString();
            if (!string.Equals( category, assignmentType, StringComparison.OrdinalIgnoreCase ))
                return;

            if (!TargetAppliesToLeaderType( in target, leaderType ))
                return;

            // Both EntityId.Invalid and an id of 0 mean the target is free. The raw id decides
            // this, while name and rank lookups below use the normalized id.
            bool hasLeader = target.CurrentLeader != EntityId.Invalid && target.CurrentLeader.Id != 0;
            if (availableOnly && hasLeader)
                return;

            // Eligibility is decided by LeaderAssignmentSystem.CanAssignTo, not by a rank
            // comparison here.
            if (eligibleOnly && !LeaderAssignmentSystem.CanAssignTo( world, leaderId, targetId ))
                return;

            var normalizedLeaderId = LeadersUiEntityIdCodec.NormalizeEntityId( target.CurrentLeader );
            IEntityRef? leaderEntity = normalizedLeaderId != EntityId.Invalid
                ? world.GetEntity( normalizedLeaderId )
                : null;

            string rank;
            // Colony targets show their minimum admin rating, for example "A3". Other targets show
            // the current holder's rank level, or "—" when nobody holds them or the holder is not
            // a leader.
            if (string.Equals( category, "Colony", StringComparison.OrdinalIgnoreCase ))
                rank = $"A{target.Requirement.MinAdminRating}";
            else {
                rank = "—";
                if (leaderEntity is not null && leaderEntity.Has<LeaderComponent>()) {
                    ref LeaderComponent lc = ref leaderEntity.Get<LeaderComponent>();
                    rank = $"R{lc.RankLevel}";
                }
            }

            string assignment = LeadersUiQueries.ResolveAssignmentName( world, targetId, in target );
            if (hasLeader)
                assignment += " — " + LeadersUiQueries.ResolveLeaderName( world, normalizedLeaderId );

            rows.Add( new Dictionary<string, object?> {
                ["id"] = CreateEntityRowKey( targetId ),
                ["DataId"] = CreateEntityIdPayload( targetId ),
                ["rank"] = rank,
                ["assignment"] = assignment
            } );
        } );

        // Rows are sorted by the assignment text, ignoring case.
        return rows.OrderBy( row => row["assignment"]?.ToString(), StringComparer.OrdinalIgnoreCase ).ToList();
    }

    /// <summary>
    /// Estimates a ship class rank requirement for commander eligibility.
    /// Based on ship size/type heuristics.
    /// </summary>
    internal static int EstimateShipClassRank( Features.ClassDesign.Components.ShipClass shipClass ) {
        // Commercial ships: low rank requirement
        if (shipClass.Commercial)
            return 8;

        // Fighters: lowest rank
        if (shipClass.FighterClass)
            return 6;

        // Capital ships require higher-rank officers
        if (shipClass.SeniorCO)
            return 2;

        // Size modifier: larger ships need higher-ranked commanders
        double totalSize = shipClass.TotalSize;
        // The checks run in order, so commercial (8) wins over fighter (6), which wins over
        // SeniorCO (2). Otherwise size decides, with strict bounds. For example, a size of 300
        // gives 4, exactly 500 also gives 4, and 501 gives 3. Lower results mean more senior
        // commanders.
        int baseRank;
        if (totalSize > 1000)
            baseRank = 2;
        else if (totalSize > 500)
            baseRank = 3;
        else if (totalSize > 200)
            baseRank = 4;
        else if (totalSize > 50)
            baseRank = 5;
        else
            baseRank = 6;

        return baseRank;
    }

    /// <summary>
    /// Finds the CO name for a ship by scanning LeaderAssignmentComponent entities.
    /// Uses normalized entity IDs to handle generation inconsistencies across the codebase.
    /// </summary>
    internal static string? FindShipCO( IWorld world, EntityId shipId ) {
        // Stays null when no assignment points at the ship.
        string? result = null;
        EntityId normalizedShip = LeadersUiEntityIdCodec.NormalizeEntityId( shipId );

        // The first matching assignment supplies the name. After a match, each further callback
        // returns at once, but ForEach still visits every remaining component.
        world.ForEach<LeaderAssignmentComponent>( ( assigneeId, ref assignment ) => {
            if (result is not null)
                return;

            // Both sides are normalized before comparing, so ids that differ only in a way the
            // codec removes still match.
            if (LeadersUiEntityIdCodec.NormalizeEntityId( assignment.CurrentAssignment ) == normalizedShip)
                result = LeadersUiQueries.ResolveLeaderName( world, LeadersUiEntityIdCodec.NormalizeEntityId( assigneeId ) );
        } );

        return result;
    }

    /// <summary>
    /// Builds rows for "Research Projects" assignment — lists research projects with
    /// project name, current scientist, and location (which colony).
    /// Used by Scientist leaders to assign scientists to research projects.
    /// </summary>
    internal static List<Dictionary<string, object?>> BuildResearchProjectRows(
        IWorld world, IGameRegistry registry, EntityId scientistId ) {
        // These rows use the keys target, currentLeader and location in place of rank and
        // assignment.
        var projects = new List<Dictionary<string, object?>>();
        // The scientist's current project is exempt from the eligibility check below, so it always
        // stays in the list.
        EntityId currentProjectId = LeadersUiQueries.FindScientistProjectAssignment( world, scientistId );

        world.ForEach<Features.Research.Components.ResearchProjectAssignment>( ( projectId, ref project ) => {
            // Projects that are inactive or paused never appear.
            if (!project.IsActive || project.IsPaused)
                return;

            // If this project has an assigned scientist and it's not the one we're editing, skip it
            if (project.AssignedScientist != EntityId.Invalid &&
                !LeadersUiEntityIdCodec.EntityIdEquals( project.AssignedScientist, scientistId ))
                return;

            string? ineligibleReason;
            // The reason returned for an ineligible project is discarded. The project is simply
            // left out.
            if (!LeadersUiEntityIdCodec.EntityIdEquals( projectId, currentProjectId ) &&
                !Features.Research.Systems.ScientistAssignmentSystem.CanAssignScientist(
                    world, scientistId, projectId, out ineligibleReason ))
                return;

            string projectName = LeadersUiQueries.ResolveResearchProjectName( in project );
            EntityId normalizedScientist = LeadersUiEntityIdCodec.NormalizeEntityId( project.AssignedScientist );
            string currentLeader = LeadersUiQueries.ResolveLeaderName( world, normalizedScientist );
            string location = LeadersUiQueries.ResolveResearchProjectLocation( world, project.ColonyId );

            projects.Add( new Dictionary<string, object?> {
                ["id"] = CreateEntityRowKey( projectId ),
                ["DataId"] = CreateEntityIdPayload( projectId ),
                ["target"] = projectName,
                ["currentLeader"] = currentLeader,
                ["location"] = location
            } );
        } );

        // Projects are sorted by name, ignoring case.
        return projects.OrderBy( row => row["target"]?.ToString(), StringComparer.OrdinalIgnoreCase )
            .ToList();
    }

    /// <summary>
    /// Produces one row per leader that passes the type and rank filters. Naval and ground
    /// commanders get a rank abbreviation; administrators show "CIV" and every other type shows
    /// "SCI". Each entry in bonusTypes adds a column keyed by its name, which must match a Field
    /// from BuildSearchColumns.
    /// </summary>
    internal static List<Dictionary<string, object?>> BuildSearchRows( IWorld world, IGameRegistry registry, string? searchType, int minRank, int maxRank, List<(int type, string name, string label)> bonusTypes ) {
        var rows = new List<Dictionary<string, object?>>();

        world.ForEach<LeaderComponent>( ( leaderId, ref leader ) =>
        {
            IEntityRef? entity = world.GetEntity( leaderId );
            // A leader whose entity cannot be resolved is skipped before any filter runs.
            if (entity is null || !LeadersUiBuilders.LeaderMatchesSearchFilters( entity, in leader, searchType, minRank, maxRank ))
                return;

            var row = new Dictionary<string, object?> {
                ["id"] = CreateEntityRowKey( leaderId ),
                ["DataId"] = CreateEntityIdPayload( leaderId ),
                ["rank"] = leader.Type is LeaderType.NavalCommander or LeaderType.GroundForceCommander
                    ? LeadersUiQueries.ResolveRankAbbrev( world, registry, leaderId, leader )
                    : leader.Type == LeaderType.CivilianAdministrator ? "CIV" : "SCI",
                ["name"] = NamingService.EnsureLeaderDisplayName( world, registry, leaderId ),
                ["assignment"] = LeadersUiQueries.ResolveCurrentAssignmentLabel( world, leaderId )
            };

            foreach ((int type, string name, string label) bonusEntry in bonusTypes) {
                int bonusType = bonusEntry.type;
                string columnName = bonusEntry.name;
                float value = LeaderBonusLookup.GetBonus( world, leaderId, bonusType );
                float defaultValue = LeaderBonusTypeRegistry.GetDefaultValue( bonusType );
                float modifier = value - defaultValue;

                // A bonus at its default leaves the cell empty. Otherwise the signed offset is
                // formatted as in BuildTree, for example "+15%" or "-2".
                if (Math.Abs( modifier ) < 0.0001f)
                    row[columnName] = "";
                else
                    row[columnName] = LeaderBonusTypeRegistry.IsPercentage( bonusType )
                        ? $"{modifier * 100f:+0;-0}%"
                        : $"{modifier:+0;-0}";
            }

            rows.Add( row );
        } );

        if (bonusTypes.Count > 0) {
            string firstField = bonusTypes[0].name;
            // The first bonus column decides the order, highest value first. Trailing '%' and '+'
            // are trimmed before parsing, so "+15%" becomes "+15", which parses as 15. An empty
            // cell fails to parse and counts as 0, which places it between positive and negative
            // values. Ties are ordered by name, ignoring case.
            rows = rows.OrderByDescending( row => {
                if (!row.TryGetValue( firstField, out object? val ))
                    return 0f;
                string cleaned = val?.ToString()?.TrimEnd( '%', '+' ) ?? "0";
                return float.TryParse( cleaned, out float f ) ? f : 0f;
            } ).ThenBy( row => row["name"]?.ToString(), StringComparer.OrdinalIgnoreCase ).ToList();
        } else
            rows = rows.OrderBy( row => row["name"]?.ToString(), StringComparer.OrdinalIgnoreCase ).ToList();

        return rows;
    }

    /// <summary>
    /// No leader type gives an empty list. Each option value is the bonus type id written with the
    /// invariant culture, for example "3".
    /// </summary>
    internal static List<SelectOptionDefinition> BuildSortBonusOptions( LeaderType? leaderType ) {
        var builder = new SelectOptionBuilder();
        if (!leaderType.HasValue)
            return builder.Build();

        foreach (var bonusType in LeaderBonusTypeRegistry.GetOrderedFor( leaderType.Value )) {
            builder.Add( bonusType.Name, bonusType.Id.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
        }
        return builder.Build();
    }

    /// <summary>
    /// Always starts with the Rank, Commander and Assignment columns, then adds one 90px column per
    /// bonus type. Each column's Field is the bonus name that BuildSearchRows uses as the row key,
    /// and its Header is the label.
    /// </summary>
    internal static List<DataGridColumnDefinition> BuildSearchColumns( List<(int type, string name, string label)> bonusTypes ) {
        var columns = new List<DataGridColumnDefinition> {
            new() { Header = "Rank",       Field = "rank",       Width = "50px" },
            new() { Header = "Commander",  Field = "name",       Width = "1fr" },
            new() { Header = "Assignment", Field = "assignment", Width = "1fr" }
        };

        foreach ((int type, string name, string label) bonusType in bonusTypes) {
            string columnName = bonusType.name;
            string header = bonusType.label;

            columns.Add( new DataGridColumnDefinition { Header = header, Field = columnName, Width = "90px" } );
        }

        return columns;
    }

    /// <summary>
    /// The "All" option's empty value is the one LeaderMatchesSearchFilters treats as no type
    /// filter. The other values are enum names, which the filter compares while ignoring case.
    /// </summary>
    internal static List<SelectOptionDefinition> BuildSearchTypeOptions() {
        return new SelectOptionBuilder()
            .Add( "All", string.Empty )
            .Add( "Naval Officer", LeaderType.NavalCommander.ToString() )
            .Add( "Ground Force Commander", LeaderType.GroundForceCommander.ToString() )
            .Add( "Civilian Administrator", LeaderType.CivilianAdministrator.ToString() )
            .Add( "Scientist", LeaderType.Scientist.ToString() )
            .Build();
    }

    /// <summary>
    /// No type, or Scientist, gives an empty list. Administrators get "Any Rating" plus ratings 1
    /// to 10. Other types get "Any Rank" plus theme ranks, or "Rank 1" to "Rank 11" when no theme
    /// entries are available. The empty "Any" value is read as no bound.
    /// </summary>
    internal static List<SelectOptionDefinition> BuildRankOptions( IWorld world, IGameRegistry registry, LeaderType? leaderType ) {
        var builder = new SelectOptionBuilder();
        if (!leaderType.HasValue || leaderType.Value == LeaderType.Scientist)
            return builder.Build();

        if (leaderType.Value == LeaderType.CivilianAdministrator) {
            builder.Add( "Any Rating", string.Empty );
            for (var level = 1; level <= 10; level++)
                builder.Add( $"Admin Rating {level}", level.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
            return builder.Build();
        }

        builder.Add( "Any Rank", string.Empty );

        Features.Naming.RankEntry[]? entries = null;
        // The ??= assignment keeps the first race's result, even an empty array, so later races
        // are not consulted. An empty first result still leads to the numbered fallback.
        world.ForEach<RaceComponent, FactionRankProfileComponent>( ( _, ref _, ref rankProfile ) =>
        {
            entries ??= NamingThemeRegistry.GetRankEntries( registry, rankProfile.RankThemeHandle );
        } );

        if (entries is not null && entries.Length > 0) {
            bool prefersNaval = leaderType == LeaderType.NavalCommander;
            // Entries are listed by level ascending. Naval commanders see naval titles and every
            // other type sees ground titles, and entries with a blank title are left out.
            foreach (Features.Naming.RankEntry entry in entries.OrderBy( e => e.Level )) {
                string label = prefersNaval ? entry.Naval : entry.Ground;
                if (!string.IsNullOrWhiteSpace( label ))
                    builder.Add( label, entry.Level.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
            }
        }
        else {
            for (var level = 1; level <= 11; level++)
                builder.Add( $"Rank {level}", level.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
        }

        return builder.Build();
    }

    /// <summary>
    /// The target's required type must equal the leader's type exactly. No other type matches.
    /// </summary>
    internal static bool TargetAppliesToLeaderType( in LeaderAssignmentTargetComponent target, LeaderType leaderType ) {
        return target.Requirement.RequiredType == leaderType;
    }

    /// <summary>
    /// Empty searchType matches all types. A min or max of 0 or less disables that bound.
    /// Administrators are filtered by rating, with missing skills counting as 0. Commanders are
    /// filtered by seniority: a lower rank level is more senior (leaders enter at 11), so the
    /// minimum rank admits its level and below, the maximum its level and above.
    /// </summary>
    internal static bool LeaderMatchesSearchFilters( IEntityRef entity, in LeaderComponent leader, string? searchType, int minRank, int maxRank ) {
        if (!string.IsNullOrWhiteSpace( searchType ) && !string.Equals( searchType, leader.Type.ToString(), StringComparison.OrdinalIgnoreCase ))
            return false;

        if (leader.Type == LeaderType.CivilianAdministrator) {
            var adminRating = entity.Has<LeaderSkillsComponent>()
                ? entity.Get<LeaderSkillsComponent>().AdministrationRating
                : 0;
            if (minRank > 0 && adminRating < minRank)
                return false;

            if (maxRank > 0 && adminRating > maxRank)
                return false;
        }
        else {
            // For example, with a minimum of 5 a rank 7 leader is rejected and a rank 3 leader
            // passes. With a maximum of 5 a rank 3 leader is rejected and a rank 7 leader passes.
            if (minRank > 0 && leader.RankLevel > minRank)
                return false;

            if (maxRank > 0 && leader.RankLevel < maxRank)
                return false;
        }
        return true;
    }

    /// <summary>
    /// For example, id 42 with generation 3 gives "entity_42_3". EntityId.Invalid always gives
    /// "entity_0_0".
    /// </summary>
    internal static string CreateEntityRowKey( EntityId entityId ) {
        return entityId == EntityId.Invalid ? "entity_0_0" : $"entity_{entityId.Id}_{entityId.Generation}";
    }

    /// <summary>
    /// Carries the same Id and Generation pair that the tree nodes put in DataId, so both a grid
    /// row and a tree node identify the entity the same way.
    /// </summary>
    internal static Dictionary<string, object?> CreateEntityIdPayload( EntityId entityId ) {
        return new Dictionary<string, object?> {
            ["Id"] = entityId.Id,
            ["Generation"] = entityId.Generation
        };
    }
}
