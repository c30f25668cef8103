/*
 * Arrival part of a route: the time and the place reached.
 */
using System;
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider.RouteCalculation
{
    [DataContract]
    public class Arrival
    {
        [DataMember]
        public DateTime time { get; set; }

        [DataMember]
        public Place place { get; set; }
    }
}
