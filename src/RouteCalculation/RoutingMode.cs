/*
 * Lists the two routing modes, serialized by data contract as the strings fast and short.
 */
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider.RouteCalculation
{
    [DataContract]
    public enum RoutingMode
    {
        [EnumMember(Value = "fast")]
        Fast,

        [EnumMember(Value = "short")]
        Short
    }
}
