/*
 * Text value paired with its language code; Span holds an array of these.
 */
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider.RouteCalculation
{
    [DataContract]
    public class Name
    {
        [DataMember]
        public string value { get; set; }

        [DataMember]
        public string language { get; set; }
    }
}
