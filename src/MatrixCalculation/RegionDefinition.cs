/*
 * Region of a matrix response, given as a type string plus a centre location and an integer
 * radius.
 */
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider.MatrixCalculation
{
    public class RegionDefinition
    {
        [DataMember]
        public string type { get; set; }

        [DataMember]
        public Location center { get; set; }

        [DataMember]
        public int radius { get; set; }
    }
}
