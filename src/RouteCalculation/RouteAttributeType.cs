/*
 * Lists the route attribute kinds, each tied by EnumMember to the lower-camel-case string that a
 * data contract serializer writes and reads in place of the member name.
 */
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider.RouteCalculation
{
    /// <summary>
    /// Because the enum is a DataContract, the serializer uses each EnumMember Value string, so
    /// renaming a member keeps its serialized form, while editing a Value string changes what is
    /// written and accepted.
    /// </summary>
    [DataContract]
    public enum RouteAttributeType
    {
        /// <summary>
        /// Members take implicit numeric values from zero in declaration order, so inserting one
        /// here shifts the number of every later member.
        /// </summary>
        [EnumMember(Value = "walkAttributes")]
        WalkAttributes,

        [EnumMember(Value = "streetAttributes")]
        StreetAttributes,

        [EnumMember(Value = "carAttributes")]
        CarAttributes,

        [EnumMember(Value = "truckAttributes")]
        TruckAttributes,

        [EnumMember(Value = "scooterAttributes")]
        ScooterAttributes,

        [EnumMember(Value = "names")]
        Names,

        [EnumMember(Value = "length")]
        Length,

        [EnumMember(Value = "duration")]
        Duration,

        [EnumMember(Value = "baseDuration")]
        BaseDuration,

        [EnumMember(Value = "typicalDuration")]
        TypicalDuration,

        [EnumMember(Value = "countryCode")]
        CountryCode,

        [EnumMember(Value = "stateCode")]
        StateCode,

        [EnumMember(Value = "functionalClass")]
        FunctionalClass,

        [EnumMember(Value = "routeNumbers")]
        RouteNumbers,

        [EnumMember(Value = "speedLimit")]
        SpeedLimit,

        [EnumMember(Value = "maxSpeed")]
        MaxSpeed,

        [EnumMember(Value = "dynamicSpeedInfo")]
        DynamicSpeedInfo,

        [EnumMember(Value = "segmentId")]
        SegmentId,

        [EnumMember(Value = "segmentRef")]
        SegmentRef,

        [EnumMember(Value = "consumption")]
        Consumption,

        [EnumMember(Value = "routingZones")]
        RoutingZones,

        [EnumMember(Value = "truckRoadTypes")]
        TruckRoadTypes,

        [EnumMember(Value = "notices")]
        Notices,

        [EnumMember(Value = "incidents")]
        Incidents,

        [EnumMember(Value = "tollSystems")]
        TollSystems,

        [EnumMember(Value = "gates")]
        Gates,

        [EnumMember(Value = "railwayCrossings")]
        RailwayCrossings,

        /// <summary>
        /// Summary and Legs are the only members that also carry a ShortName, sm and lg, alongside
        /// their full serialized names.
        /// </summary>
        [EnumMember(Value = "summary")]
        [ShortName("sm")]
        Summary,

        [EnumMember(Value = "legs")]
        [ShortName("lg")]
        Legs
    }
}
