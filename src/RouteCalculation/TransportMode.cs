/*
 * Lists the transport modes, car and truck, each serialized as its lowercase EnumMember string.
 */
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider.RouteCalculation
{
    [DataContract]
    public enum TransportMode
    {
        [EnumMember(Value = "car")]
        Car,

        [EnumMember(Value = "truck")]
        Truck
    }
}
