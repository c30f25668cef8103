/*
 * Latitude and longitude pair stored as single-precision floats.
 */
namespace RaldaNo.HereMap.DataProvider.MatrixCalculation
{
    public class Location
    {
        public float lat { get; set; }

        public float lng { get; set; }
    }
}
