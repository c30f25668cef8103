/*
 * Shared response state for image requests: the originating request, a status code, any caught
 * exception, and an abstract HasResponse flag.
 */
using RaldaNo.GMap.Net;
using System;

namespace RaldaNo.HereMap.DataProvider.Images
{
    public abstract class ImageResponseBase : IImageResponse
    {
        public abstract bool HasResponse { get; }

        public IHereMapRequest Request { get; set; }

        public MapStatusCode StatusCode { get; set; }

        public Exception InnerException { get; set; }
    }
}
