/*
 * Records one event in a leader's history, with its game time in seconds and its text.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.leader_history_entry")]
public struct LeaderHistoryEntryComponent : IComponent
{
    public EntityId LeaderId;
    public double GameTimeSeconds;
    public FixedString128 EventText;
}
