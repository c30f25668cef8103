/*
 * A stretch of a route, given by integer offset and length, with its names in various languages.
 */
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider.RouteCalculation
{
    [DataContract]
    public class Span
    {
        [DataMember]
        public int offset { get; set; }

        [DataMember]
        public Name[] names { get; set; }

        [DataMember]
        public int length { get; set; }
    }
}
