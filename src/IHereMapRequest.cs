using System;
using RaldaNo.GMap.Net;

namespace RaldaNo.HereMap.DataProvider
{
    public interface IHereMapRequest
    {
        /// <summary>
        /// Path and query of the request, relative to the service's base address.
        /// </summary>
        string GetUrl();
    }

    /// <summary>
    /// A request that carries a body.
    /// </summary>
    public interface IHereMapPostRequest : IHereMapRequest
    {
        string GetData();

        object GetObjectData();
    }

    public interface IHereMapResponse
    {
        IHereMapRequest Request { get; set; }

        MapStatusCode StatusCode { get; set; }

        Exception InnerException { get; set; }

        bool HasResponse { get; }
    }
}
