namespace RaldaNo.HereMap.DataProvider.RouteCalculation
{
    public interface IRouteRequest : IHereMapRequest
    {
    }

    public interface IRouteResponse : IHereMapResponse
    {
    }

    /// <summary>
    /// Code of a matrix entry, as the matrix service gives it in errorCodes.
    /// </summary>
    public enum ErrorCode
    {
        Success = 0,
        Disconnected = 1,
        ViolatesOptions = 2,
        NoMatch = 3
    }

    /// <summary>
    /// Turn direction of a route action, as the reply names it.
    /// </summary>
    public enum ActionDirection
    {
        Left,
        Right,
        Middle
    }

    public enum RouteStatusType
    {
    }
}
