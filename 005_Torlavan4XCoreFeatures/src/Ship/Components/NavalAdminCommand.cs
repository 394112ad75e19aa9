/*
 * A naval admin command, linked to its race, parent command and home colony by raw long entity
 * IDs.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Ship.Components;

[ModComponent("torlavan4x.core.naval_admin_command")]
public struct NavalAdminCommand : IComponent
{
    /// <summary>
    /// The seven values AdminTypeId can take, numbered 0 to 6; any new command type needs a
    /// constant here.
    /// </summary>
    public const int GeneralTypeId = 0;
    public const int NavalTypeId = 1;
    public const int SurveyTypeId = 2;
    public const int PatrolTypeId = 3;
    public const int LogisticsTypeId = 4;
    public const int TrainingTypeId = 5;
    public const int IndustrialTypeId = 6;

    public FixedString128 Name;
    public int AdminTypeId;
    public long RaceEntityId;
    /// <summary>
    /// Raw ID of the parent command, which lets commands nest as a tree; ExpandedInTree keeps that
    /// tree's open state.
    /// </summary>
    public long ParentAdminEntityId;
    public long HomeColonyEntityId;
    public int CommandPriority;
    public bool AutoAssign;
    /// <summary>
    /// Three bonus IDs, ranked required, secondary and tertiary.
    /// </summary>
    public int RequiredBonusId;
    public int SecondaryBonusId;
    public int TertiaryBonusId;
    public int MinimumRankPriority;
    public bool ExpandedInTree;
}
