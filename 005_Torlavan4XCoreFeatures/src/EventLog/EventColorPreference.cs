/*
 * Pairs a background colour string with a text colour string.
 */
namespace Torlavan4X.Core.Features.EventLog;

public struct EventColorPreference
{
	public string BackgroundColor;
	public string TextColor;
}
