using System.Runtime.Serialization;
using RaldaNo.HereMap.DataProvider.GeoCoder;

namespace RaldaNo.HereMap.DataProvider.Images
{
    [DataContract]
    public class ViewportType
    {
        /// <summary>
        /// Gets or sets the top right coordinate of the bounding box.
        /// </summary>
        /// <value>top right coordinate</value>
        [DataMember]
        public GeoCoordinateType TopRight { get; set; }

        /// <summary>
        /// Gets or sets the bottom left coordinate of the bounding box.
        /// </summary>
        /// <value>bottom left coordinate</value>
        [DataMember]
        public GeoCoordinateType BottomLeft { get; set; }

        /// <summary>
        /// Gives "bottomLat,bottomLng;topLat,topLng", or an empty string when either corner is
        /// missing.
        /// </summary>
        public override string ToString()
        {
            if (TopRight == null || BottomLeft == null) { return ""; }

            return $"{BottomLeft.Latitude},{BottomLeft.Longitude};{TopRight.Latitude},{TopRight.Longitude}";
        }
    }
}
