namespace RaldaNo.GMap.Net
{
    /// <summary>
    /// Outcome of a map service request; only OK is a success.
    /// </summary>
    public enum MapStatusCode
    {
        Unknown,
        OK,
        NotFound,
        NoDataFound,
        NotProcessed,
        Error,
        ErrorException,
        ExceptionError,
        GeneralError,
        NoExtractInResponse,
        BadMatrixCalculationResponse,
        App,
        SysWebException,
        SysOperationCanceledException,
        SysImageRequestException
    }
}
