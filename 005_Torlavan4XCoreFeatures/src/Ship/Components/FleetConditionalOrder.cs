    using Torlavan.Api;
    using Torlavan.Api.Modding;

    namespace Torlavan4X.Core.Features.Ship.Components;

    [ModComponent("torlavan4x.core.fleet_conditional_order")]
    public struct FleetConditionalOrder : IComponent
    {
        public long FleetEntityId;
        public int OrderIndex;
        /// <summary>
        /// Types are stored as plain ints, so reading them needs a cast to the matching enum, as
        /// FleetStandingOrder notes.
        /// </summary>
        public int StandingOrderType;
        public int ConditionType;
        public bool CreateFleetWaypoint;
        /// <summary>
        /// Created enabled; a disabled order is not listed, as FleetStandingOrder.IsEnabled.
        /// </summary>
        public bool IsEnabled = true;
        /// <summary>
        /// (int)AuroraStandingOrder of the standing order this one overrides while it fires;
        /// NoOrder (0) when it overrides none.
        /// </summary>
        public int OverridesOrderType;
        /// <summary>
        /// Nonzero when the condition concerns an enemy; the fleet's order list then says so.
        /// </summary>
        public int Enemy;
        /// <summary>
        /// Time the condition waits for, 0 when it waits for none.
        /// </summary>
        public int TimeElapsed;

        public FleetConditionalOrder()
        {
        }
    }
