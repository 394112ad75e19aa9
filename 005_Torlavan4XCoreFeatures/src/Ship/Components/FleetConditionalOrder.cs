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
    }
