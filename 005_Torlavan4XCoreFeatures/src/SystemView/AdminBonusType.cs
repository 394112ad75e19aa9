namespace Torlavan4X.Core.Features.SystemView;

/// <summary>
/// Leader bonus type ids that a new admin command requires of its commander by default (the
/// required, secondary and tertiary bonus).
/// </summary>
internal enum AdminBonusType
{
    Combat_Bombardment = 1,
    Ship_Maintenance = 6,
    Naval_Command = 28
}
