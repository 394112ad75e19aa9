/*
 * Immutable naming theme choice; equality compares Handle, Id and Description together.
 */
namespace Torlavan4X.Core.Features.ClassDesign;

internal readonly record struct ClassNamingThemeOption(
    int Handle,
    string Id,
    string Description);
