/*
 * Immutable value holding one body's colony action flags and an optional rejection reason,
 * compared by value.
 */
namespace Torlavan4X.Core.Features.SystemView;

internal readonly record struct BodyColonyActionState(
    bool IsVisible,
    bool IsEnabled,
    bool IsColonizable,
    bool SurveyComplete,
    bool HasColony,
    string? RejectionReason);
