/*
 * Data contract wrapper carrying the calculated matrix entries, each tagged with its start and
 * destination index.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider.MatrixCalculation
{
    [DataContract]
    public class CalculateMatrixResponseType
    {
        [DataMember]
        public List<RouteMatrixEntryType> MatrixEntry { get; set; }
    }
}
