using System;
using System.Collections.Generic;
using System.Linq;
using RaldaNo.TDMapCore;

namespace RaldaNo.HereMap.DataProvider.GeoCoder
{
    /// <summary>
    /// Reply of the geocoding service.
    /// </summary>
    public class HereGeocodeResponse : GeocodeResponseBase
    {
        public GeocodeResponse Response { get; set; }

        public override bool HasResponse => Response != null;

        /// <summary>
        /// The items as ranked addresses, best first as the service gives them; items ranked below
        /// minRank are left out, and maxResults 0 takes all.
        /// </summary>
        public override List<MapAddressMatch> GetAddressList(bool useNavigationPosition = true, int maxResults = 0, int minRank = 0)
        {
            var matches = (Response?.items ?? new List<Item>())
                .Select(item => new MapAddressMatch
                {
                    Location = item.GetGeocodePosition(useNavigationPosition),
                    AddressLine = item.address?.label,
                    StreetNumber = item.address?.houseNumber,
                    Street = item.address?.street,
                    Suburb = item.address?.district,
                    City = item.address?.city,
                    State = item.address?.stateCode ?? item.address?.state,
                    Postcode = item.address?.postalCode,
                    Country = item.address?.countryCode,
                    Rank = (int)Math.Round((item.scoring?.queryScore ?? 0) * 100),
                    MatchLevel = GetMatchLevel(item.resultType),
                    MatchQuality = item.scoring?.fieldScore == null ? null : GetMatchQuality(item.scoring.fieldScore),
                    MatchType = GetMatchType(item)
                })
                .Where(match => match.Rank >= minRank);
            return (maxResults > 0 ? matches.Take(maxResults) : matches).ToList();
        }

        public override List<MapLocation> GetLocationList(bool useNavigationPosition = true, int maxResults = 0)
        {
            var locations = (Response?.items ?? new List<Item>()).Select(item => item.GetGeocodePosition(useNavigationPosition));
            return (maxResults > 0 ? locations.Take(maxResults) : locations).ToList();
        }
    }

    /// <summary>
    /// Reply of the reverse geocoding service, which has the shape of a geocoding reply.
    /// </summary>
    public class HereReverseGeocodeResponse : HereGeocodeResponse, IReverseGeocodeResponse
    {
    }
}
