namespace RaldaNo.HereMap.DataProvider.MatrixCalculation
{
    public interface IMatrixRequest : IHereMapRequest
    {
        /// <summary>
        /// Handles the response itself; false lets the task queue raise its event for it.
        /// </summary>
        bool ProcessResponse(IMatrixResponse response);
    }

    public interface IMatrixPostRequest : IMatrixRequest
    {
        /// <summary>
        /// The JSON body of the request.
        /// </summary>
        string GetData();
    }

    public interface IMatrixResponse : IHereMapResponse
    {
    }

    public delegate void MatrixCalculationResponseDelegate(IMatrixRequest request, IMatrixResponse response);
}
