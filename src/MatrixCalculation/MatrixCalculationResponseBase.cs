/*
 * Common shape of matrix responses: the originating request, a map status code and any caught
 * exception; each subclass decides HasResponse.
 */
using System;
using RaldaNo.GMap.Net;

namespace RaldaNo.HereMap.DataProvider.MatrixCalculation
{
    public abstract class MatrixCalculationResponseBase : IMatrixResponse
    {
        public abstract bool HasResponse { get; }

        public IHereMapRequest Request { get; set; }
        
        public MapStatusCode StatusCode { get; set; }

        public Exception InnerException { get; set; }
    }
}
