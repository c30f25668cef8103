/*
 * Models the parsed route reply: a list of routes, each made of sections that carry their own
 * summary, polyline, actions and endpoints. RouteType.Summary adds its sections up once into a
 * RouteSummary, which RouteProvider turns into distance and time figures.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider.RouteCalculation
{
    [DataContract]
    public class CalculateRouteResponseType
    {
        [DataMember]
        public List<RouteType> Routes { get; set; }

        public RouteType FirstRoute()
        {
            // Gives null both when Routes is missing and when it is empty.
            return Routes?.Count > 0 ? Routes[0] : null; 
        }
    }

    [DataContract]
    public class RouteSummary
    {
        [DataMember]
        public string                      Text { get; set; }

        /// <summary>
        /// Only Text is a data member, so a data-contract-aware serializer skips these numbers;
        /// they are set when RouteType.Summary builds the object.
        /// </summary>
        public ErrorCode                   ErrorCode { get; set; }

        public double                      Distance { get; set; }

        public double                      TravelTime { get; set; }

        public double                      TrafficTime { get; set; }
    }

    [DataContract]
    public class RouteType
    {
        [DataMember]
        public string                      id { get; set; }

        [DataMember]
        public List<Section>               sections { get; set; }

        private RouteSummary               m_Summary;
        [DataMember]
        public RouteSummary                Summary
        {
            get
            {
                // Built on first read and cached, so later changes to sections are not reflected,
                // and every section and its Summary must be present. Lengths are divided by 1000
                // for km and durations by 60 for minutes. Example: lengths 12000 and 3456,
                // durations 900 and 1260, and base durations 800 and 1100 give Distance 15456,
                // TravelTime 2160, TrafficTime 260 and "The trip takes 15.5 km and 36 mins."
                if (m_Summary == null) m_Summary = new RouteSummary {Text = $"The trip takes {Math.Round(sections.Sum(s => s.Summary.length) / 1000.0, 1)} km and {sections.Sum(s => s.Summary.duration) / 60} mins.", Distance = sections.Sum(s => s.Summary.length), TravelTime = sections.Sum(s => s.Summary.duration), TrafficTime = sections.Sum(s => s.Summary.duration) - sections.Sum(s => s.Summary.baseDuration)};
                return m_Summary;
            }
        }
    }

    [DataContract]
    public class Section
    {
        [DataMember]
        public string               id { get; set; }

        [DataMember]
        public string               type { get; set; }

        [DataMember]
        public List<RouteAction>    actions { get; set; }

        [DataMember]
        public Departure            departure { get; set; }

        [DataMember]
        public Arrival              arrival { get; set; }

        [DataMember]
        public SectionSummary       Summary { get; set; }

        [DataMember]
        public string               polyline { get; set; }

        [DataMember]
        public List<Span>           spans { get; set; }

        [DataMember]
        public Transport            transport { get; set; }
    }

    [DataContract]
    public class Departure
    {
        [DataMember]
        public DateTime             time { get; set; }

        [DataMember]
        public Place                place { get; set; }
    }

    [DataContract]
    public class Place
    {
        [DataMember]
        public string               type { get; set; }

        [DataMember]
        public Models.LocationModel location { get; set; }
    }
}
