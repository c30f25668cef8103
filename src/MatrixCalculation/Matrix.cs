/*
 * Matrix part of a response: origin and destination counts as strings, plus flat integer arrays of
 * travel times, distances and error codes.
 */
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider.MatrixCalculation
{
    public class Matrix
    {
        [DataMember]
        public string numOrigins { get; set; }

        [DataMember]
        public string numDestinations { get; set; }

        [DataMember]
        public int[] travelTimes { get; set; }

        [DataMember]
        public int[] distances { get; set; }

        [DataMember]
        public int[] errorCodes { get; set; }
    }
}
