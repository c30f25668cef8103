/*
 * Top-level response body carrying the matrix identifier, the matrix values and the region
 * definition.
 */
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider.MatrixCalculation
{
    [DataContract]
    public class MatrixResponseV8
    {
        [DataMember]
        public string matrixId { get; set; }

        [DataMember]
        public Matrix matrix { get; set; }

        [DataMember]
        public RegionDefinition regionDefinition { get; set; }
    }
}
