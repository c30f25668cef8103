/*
 * Builds the query strings for route requests. The base class holds the waypoints and writes them
 * as origin, destination and via parameters. Each subclass's GetUrl adds a fixed return list and
 * the transport, routing and traffic modes taken from one shared set of defaults, then hands the
 * builder to the route URI. The POST variant builds the same URL, and RouteProvider sends its
 * GetObjectData as the body.
 */
using Newtonsoft.Json;
using RaldaNo.TDMapCore;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RaldaNo.HereMap.DataProvider.RouteCalculation
{
    public abstract class BaseRouteRequest : IRouteRequest
    {
        /// <summary>
        /// Must hold at least one point before GetUrl is called, since AddWayPoints reads First and
        /// Last, which throw on an empty list.
        /// </summary>
        public           List<IMapLocation> WayPoints { get; } = new List<IMapLocation>();

        public abstract   string GetUrl();

        protected void AddWayPoints(StringBuilder sb)
        {
            // Invariant culture keeps a dot as the decimal separator on any machine culture, so
            // 59.91,10.75 cannot turn into 59,91,10,75.
            sb.AppendFormat(CultureInfo.InvariantCulture, "&origin={0},{1}", WayPoints.First().Latitude, WayPoints.First().Longitude);
            sb.AppendFormat(CultureInfo.InvariantCulture, "&destination={0},{1}", WayPoints.Last().Latitude, WayPoints.Last().Longitude);
            // Middle points are compared by reference with the first and last objects. For A, B, C
            // the query gets origin A, destination C and one via for B. A single point becomes
            // both origin and destination, and a middle entry that is the same object as an end is
            // left out.
            foreach (var wp in WayPoints.Where(wp => wp != WayPoints.First() && wp != WayPoints.Last()))
                sb.AppendFormat(CultureInfo.InvariantCulture, "&via={0},{1}", wp.Latitude, wp.Longitude);
        }

        protected virtual string         GetWayPoints()
        {
            // Serializing a bare object gives the JSON text {}; subclasses can override this to
            // send other data.
            return JsonConvert.SerializeObject(new object());
        }        

        /// <summary>
        /// Shared by every request class here, so changing a property on it alters all later URLs:
        /// truck, short routing, traffic disabled.
        /// </summary>
        protected static readonly RouteParameters m_DefaultRouteParameters = new RouteParameters {TransportMode = TransportMode.Truck, RoutingMode = RoutingMode.Short, TrafficMode = TrafficMode.Disabled};
        
    }

    public class DistanceCalculationRequest : BaseRouteRequest
    {
        public DistanceCalculationRequest(IEnumerable<IMapLocation> wayPoints = null)
        {
            if (wayPoints != null) WayPoints.AddRange(wayPoints);
        }

        public DistanceCalculationRequest(IMapLocation from, IMapLocation to) : this(new[] {from, to})
        {
        }

        public override string GetUrl()
        {
            var sb = new StringBuilder();
            AddWayPoints(sb);
            sb.Append("&return=summary,travelSummary");
            sb.Append("&transportMode="+m_DefaultRouteParameters.TransportMode.GetMemberValue());
            sb.Append("&routingMode="+m_DefaultRouteParameters.RoutingMode.GetMemberValue());
            sb.Append("&traffic[mode]="+m_DefaultRouteParameters.TrafficMode.GetMemberValue());
            return HereMapSettings.Instance.RouteUri.BuildUrl(sb);
        }
    }

    public class SimpleRouteRequest : BaseRouteRequest
    {
        public int                      Alternatives { get; set; }

        public SimpleRouteRequest(IEnumerable<IMapLocation> wayPoints = null, int alternatives = 1)
        {
            Alternatives = alternatives;
            if (wayPoints != null) WayPoints.AddRange(wayPoints);
        }

        public SimpleRouteRequest(IMapLocation from, IMapLocation to) : this(new[] {from, to}, 1)
        {
        }

        public override string GetUrl()
        {
            var sb = new StringBuilder();
            AddWayPoints(sb);
            sb.Append("&return=polyline,summary,travelSummary,actions");
            sb.Append("&transportMode="+m_DefaultRouteParameters.TransportMode.GetMemberValue());
            sb.Append("&routingMode="+m_DefaultRouteParameters.RoutingMode.GetMemberValue());
            sb.Append("&traffic[mode]="+m_DefaultRouteParameters.TrafficMode.GetMemberValue());
            // The parameter is sent only when more than one route is wanted; for example, 3 adds
            // &alternatives=3, while 1 or less adds nothing.
            if (Alternatives > 1) sb.AppendFormat("&alternatives={0}", Alternatives);
            return HereMapSettings.Instance.RouteUri.BuildUrl(sb);
        }
    }

    public class SimpleRoutePostRequest : BaseRouteRequest, IHereMapPostRequest
    {
        public int                      Alternatives { get; set; }

        public SimpleRoutePostRequest(IEnumerable<IMapLocation> wayPoints = null, List<RouteAttributeType> routeAttributes = null, int alternatives = 1)
        {
            Alternatives = alternatives;
            if (wayPoints != null) WayPoints.AddRange(wayPoints);
        }

        public SimpleRoutePostRequest(IMapLocation from, IMapLocation to) : this(new[] {from, to}, null, 1)
        {
        }

        public override string GetUrl()
        {
            var sb = new StringBuilder();
            AddWayPoints(sb);
            sb.Append("&return=polyline,summary,travelSummary,actions");
            sb.Append("&transportMode="+m_DefaultRouteParameters.TransportMode.GetMemberValue());
            sb.Append("&routingMode="+m_DefaultRouteParameters.RoutingMode.GetMemberValue());
            sb.Append("&traffic[mode]="+m_DefaultRouteParameters.TrafficMode.GetMemberValue());
            if (Alternatives > 1) sb.AppendFormat("&alternatives={0}", Alternatives);
            return HereMapSettings.Instance.RouteUri.BuildUrl(sb);
        }

        public string GetData()
        {
            return GetWayPoints();
        }

        /// <summary>
        /// This is the body GetRouteAsync posts; the waypoints and modes themselves travel in the
        /// URL built by GetUrl.
        /// </summary>
        public object GetObjectData()
        {
            return new object();
        }
    }
}
