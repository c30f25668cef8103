/*
 * Wraps the parsed route reply in a response that also carries the original request, a status code
 * and any caught exception. HasResponse tells whether a reply body was parsed. RouteParameters
 * groups the three mode settings that the requests send.
 */
using RaldaNo.GMap.Net;
using System;
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider.RouteCalculation
{
    [DataContract]    
    public class HereRouteResponse: RouteResponseBase
    {
        [DataMember]
        public CalculateRouteResponseType Response { get; set; }

        public override bool HasResponse => Response != null;
    }

    public  abstract class RouteResponseBase : IRouteResponse, IHereMapResponse
    {
        public abstract bool             HasResponse { get; }

        public IHereMapRequest           Request { get; set; }

        public MapStatusCode             StatusCode { get; set; }

        public Exception                 InnerException { get; set; }
    }

    [DataContract]
    public class RouteParameters
    {
        /// <summary>
        /// Explicit names fix these keys in lower camel case in the data contract; TrafficMode
        /// keeps its property name.
        /// </summary>
        [DataMember(Name = "routingMode")]
        public RoutingMode               RoutingMode { get; set; }

        [DataMember(Name = "transportMode")]
        public TransportMode             TransportMode { get; set; }

        [DataMember]
        public TrafficMode               TrafficMode { get; set; }
    }    

}
