/*
 * One cell of a calculated matrix. StartIndex and DestinationIndex identify the start and
 * destination pair, Summary carries its distance and travel time, and Status is optional.
 */
using System.Diagnostics;
using System.Runtime.Serialization;
using RaldaNo.HereMap.DataProvider.RouteCalculation;

namespace RaldaNo.HereMap.DataProvider.MatrixCalculation
{
    /// <summary>
    /// The debugger shows the indices, distance and travel time, so a cell can be read without
    /// expanding it.
    /// </summary>
    [DebuggerDisplay("MatrixEntry {StartIndex}:{DestinationIndex} Summary: D:{Summary.Distance} T:{Summary.TravelTime}")]
    [DataContract]
    public class RouteMatrixEntryType
    {
        [DataMember]
        public int StartIndex { get; set; }

        [DataMember]
        public int DestinationIndex { get; set; }

        [DataMember]
        public RouteSummary Summary { get; set; }

        [DataMember]
        public RouteStatusType? Status { get; set; }
    }
}
