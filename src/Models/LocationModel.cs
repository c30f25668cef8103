/*
 * Latitude and longitude pair held as double-precision values.
 */
namespace RaldaNo.HereMap.DataProvider.Models
{
    public class LocationModel
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }
}
