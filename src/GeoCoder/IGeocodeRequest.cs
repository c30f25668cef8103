/*
 * Contracts for geocoding and reverse geocoding: each request turns the service's JSON text into
 * its own kind of response, and the post variants add a body. A reverse response offers the same
 * address and location accessors as a forward one.
 */
using System.Collections.Generic;
using RaldaNo.TDMapCore;

namespace RaldaNo.HereMap.DataProvider.GeoCoder
{
    public interface IGeocodeRequest : IHereMapRequest
    {
        /// <summary>
        /// Reads the service's JSON reply into a response.
        /// </summary>
        IGeocodeResponse ConvertToGeocodeResponse(IGeocodeRequest request, string response);
    }

    public interface IGeocodePostRequest : IGeocodeRequest
    {
        string GetData();
    }

    public interface IGeocodeResponse : IHereMapResponse
    {
        /// <summary>
        /// In HereGeocodeResponse, maxResults 0 means no limit and matches ranked below minRank are
        /// dropped.
        /// </summary>
        List<MapAddressMatch> GetAddressList(bool useNavigationPosition = true, int maxResults = 0, int minRank = 0);

        List<MapLocation> GetLocationList(bool useNavigationPosition = true, int maxResults = 0);

        MapAddress GetAddress(bool useNavigationPosition = true);

        MapLocation GetLocation(bool useNavigationPosition = true);
    }

    public interface IReverseGeocodeRequest : IHereMapRequest
    {
        /// <summary>
        /// The request is passed in together with the reply text, so the response can be built from
        /// both.
        /// </summary>
        IReverseGeocodeResponse ConvertToReverseGeocodeResponse(IReverseGeocodeRequest request, string response);
    }

    public interface IReverseGeocodePostRequest : IReverseGeocodeRequest
    {
        string GetData();
    }

    public interface IReverseGeocodeResponse : IGeocodeResponse
    {
    }
}
