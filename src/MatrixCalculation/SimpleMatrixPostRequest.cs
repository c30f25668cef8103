/*
 * Builds a matrix request sent by POST. The constructor fills the start and destination lists and
 * picks route parameters and summary attributes. GetUrl takes the matrix endpoint from the shared
 * settings. GetData serializes the points and routing options into a JSON body. Without explicit
 * route parameters it routes a truck in short mode with traffic disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using RaldaNo.GMap.Net;
using RaldaNo.HereMap.DataProvider.Serialization;
using RaldaNo.TDMapCore;

namespace RaldaNo.HereMap.DataProvider.MatrixCalculation
{
    public class SimpleMatrixPostRequest : BaseMatrixRequest, IMatrixPostRequest
    {
        /// <summary>
        /// This default is assigned by reference, so every request built without route parameters
        /// shares this one object.
        /// </summary>
        private static readonly RouteCalculation.RouteParameters m_DefaultRouteParameters = new RouteCalculation.RouteParameters 
        { 
            TransportMode = RouteCalculation.TransportMode.Truck,
            RoutingMode = RouteCalculation.RoutingMode.Short,
            TrafficMode = RouteCalculation.TrafficMode.Disabled
        };

        public SimpleMatrixPostRequest(
            ICollection<IMapLocation> bases,
            List<IMapLocation> resources,
            RouteCalculation.RouteParameters routeParameters = null,
            List<MatrixRouteSummaryAttributeType> summaryAttributes = null,
            List<MatrixRouteAttributeType> matrixAttributes = null)
        {
            // Null and empty lists raise the same ArgumentException, because a matrix needs at
            // least one point on each side.
            if (bases == null || bases.Count == 0) { throw new ArgumentException("At least one 'base' is required"); }
            if (resources == null || resources.Count == 0) { throw new ArgumentException("At least one 'resource' is required"); }

            // The points are copied into the request's own lists, so adding to or removing from
            // the caller's collections later leaves the request unchanged.
            StartPoints.AddRange(bases);
            Destinations.AddRange(resources);

            RouteParameters = routeParameters ?? m_DefaultRouteParameters;
            SummaryAttributes = summaryAttributes ?? m_DefaultSummaryAttributes;
            MatrixAttributes = matrixAttributes;
        }

        public override string GetUrl()
        {
            var sb = new StringBuilder();

            // The points travel in the POST body, so only the base parameters go into the query.
            AddBaseParameters(sb);

            return HereMapSettings.Instance.MatrixUri.BuildUrl(sb);
        }

        /// <summary>
        /// The region is fixed to world, and the requested values are fixed to travel times and
        /// distances. The three routing values are read from RouteParameters, which must not be
        /// null when this runs.
        /// </summary>
        public string GetData()
        {
            // The start points are sent under origins and the destinations under destinations; the
            // traffic mode goes in summaryAttributes as departure.
            return JsonConvert.SerializeObject(new
            {
                origins = StartPoints.Select(sp => new { lat = sp.Latitude, lng = sp.Longitude }),
                destinations = Destinations.Select(dp => new { lat = dp.Latitude, lng = dp.Longitude }),
                regionDefinition = new { type = "world" },
                matrixAttributes = new List<string>() { "travelTimes", "distances" },
                transportMode = RouteParameters.TransportMode.GetMemberValue(),
                routingMode = RouteParameters.RoutingMode.GetMemberValue(),
                summaryAttributes = new { departure = RouteParameters.TrafficMode.GetMemberValue() }
            });
        }
    }
}
