/*
 * Holds a leader's research area, administration rating and sector governor flag.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Components;

[ModComponent("core.leader_skills")]
public struct LeaderSkillsComponent : IComponent
{
    public ScientistResearchCategory ResearchArea;
    public int AdministrationRating;
    public bool IsSectorGovernor;
}
