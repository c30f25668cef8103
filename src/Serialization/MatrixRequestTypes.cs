/*
 * Declares the matrix request's enum types; only the summary attribute type has members (travel
 * time, distance, cost factor), and the other four are empty.
 */
namespace RaldaNo.HereMap.DataProvider.Serialization
{
    /// <summary>
    /// Figures a matrix entry's summary holds.
    /// </summary>
    public enum MatrixRouteSummaryAttributeType
    {
        TravelTime,
        Distance,
        CostFactor
    }

    public enum MatrixRouteAttributeType
    {
    }

    public enum HazardousGoodTypeType
    {
    }

    public enum TruckType
    {
    }

    public enum TunnelCategoryType
    {
    }
}
