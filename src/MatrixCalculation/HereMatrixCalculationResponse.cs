/*
 * Matrix response whose payload is the deserialized Response wrapper; HasResponse is true exactly
 * when that wrapper is present.
 */
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider.MatrixCalculation
{
    [DataContract]
    public class HereMatrixCalculationResponse : MatrixCalculationResponseBase
    {
        [DataMember]
        public CalculateMatrixResponseType Response { get; set; }

        public override bool HasResponse => Response != null;
    }
}
