using System.Collections.Generic;
using System.ComponentModel;

namespace RaldaNo.HereMap.DataProvider.Images
{
    public interface IImageRequest : IHereMapRequest
    {
        /// <summary>
        /// Builds the response from the reply's headers and image bytes.
        /// </summary>
        IImageResponse ConvertToImageResponse(IImageRequest request, Dictionary<string, string> responseHeaders, byte[] data);
    }

    public interface IImageResponse : IHereMapResponse
    {
    }

    /// <summary>
    /// A map image with its type and the area it shows.
    /// </summary>
    public class HereImageResponse : ImageResponseBase
    {
        public byte[] Content { get; set; }

        public string ContentType { get; set; }

        public ViewportType Viewport { get; set; }

        public override bool HasResponse => Content != null;
    }

    public enum ImageFormatEnum
    {
        [Description("png8")]
        Png8
    }

    public enum MapImageSchemeType
    {
        [Description("explore.day")]
        ExploreDay
    }
}
