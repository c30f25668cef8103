/*
 * Lists the traffic modes, default and disabled, serialized through their EnumMember strings.
 */
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider.RouteCalculation
{
    [DataContract]
    public enum TrafficMode
    {
        [EnumMember(Value = "default")]
        Default,

        [EnumMember(Value = "disabled")]
        Disabled
    }
}
