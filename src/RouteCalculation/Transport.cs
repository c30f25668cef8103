/*
 * Transport part of a route, holding only the mode string.
 */
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider.RouteCalculation
{
    [DataContract]
    public class Transport
    {
        [DataMember]
        public string mode { get; set; }
    }
}
