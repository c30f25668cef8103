/*
 * Totals for a route section: duration, length and baseDuration, each an integer.
 */
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider.RouteCalculation
{
    [DataContract]
    public class SectionSummary
    {
        [DataMember]
        public int duration { get; set; }

        [DataMember]
        public int length { get; set; }

        [DataMember]
        public int baseDuration { get; set; }
    }
}
