/*
 * Common base for parsed geocode replies: it carries the request, the status and any captured
 * exception, and leaves building the address and location lists to subclasses. The single-result
 * getters ask those list methods for one item. The protected helpers copy fields from the parsed
 * reply items into the map library's match types.
 */
#region

using System;
using System.Collections.Generic;
using RaldaNo.GMap.Net;
using RaldaNo.TDMapCore;

#endregion

namespace RaldaNo.HereMap.DataProvider.GeoCoder
{
    public abstract class GeocodeResponseBase : IGeocodeResponse
    {
        #region Characteristics

        public IHereMapRequest Request { get; set; }
        public MapStatusCode StatusCode { get; set; }
        public Exception InnerException { get; set; }
        public abstract bool HasResponse { get; }
        #endregion

        #region Constructors

        protected GeocodeResponseBase()
        {
        }

        #endregion

        #region IGeocodeResponse operations

        public abstract List<MapAddressMatch> GetAddressList(bool useNavigationPosition = true, int maxResults = 0, int minRank = 0);

        public abstract List<MapLocation> GetLocationList(bool useNavigationPosition = true, int maxResults = 0);

        /// <summary>
        /// Asks for at most one match and returns it, or null when the list is empty.
        /// </summary>
        public virtual MapAddress GetAddress(bool useNavigationPosition = true)
        {
            var list = GetAddressList(useNavigationPosition, 1);
            return list.Count <= 0 ? null : list[0];
        }

        public virtual MapLocation GetLocation(bool useNavigationPosition = true)
        {
            var list = GetLocationList(useNavigationPosition, 1);
            return list.Count <= 0 ? null : list[0];
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// A plain cast keeps the underlying number, so the result is correct only while both enums
        /// give matching members the same numeric values.
        /// </summary>
        protected MapAddressMatchLevelType GetMatchLevel(ResultType level)
        {
            return (MapAddressMatchLevelType)level;
        }

        /// <summary>
        /// Copies each per-field score. State, country and county come from the code scores in the
        /// reply.
        /// </summary>
        protected MapAddressMatchQualityType GetMatchQuality(Fieldscore fieldScore)
        {
            return new MapAddressMatchQualityType
            {
                HouseNumber = fieldScore.houseNumber,
                Building = fieldScore.building,
                Street = fieldScore.streets,
                District = fieldScore.district,
                Subdistrict = fieldScore.subdistrict,
                PostalCode = fieldScore.postalCode,
                City = fieldScore.city,
                State = fieldScore.stateCode,
                Country = fieldScore.countryCode,
                County = fieldScore.countyCode
            };

        }

        /// <summary>
        /// Returns the subtype text that belongs to the item's result type; a house-number match,
        /// for example, gives houseNumberType. Any other result type gives null.
        /// </summary>
        protected string GetMatchType(Item item)
        {
            switch (item.resultType)
            {
                case ResultType.HouseNumber: return item.houseNumberType;
                case ResultType.AddressBlock: return item.addressBlockType;
                case ResultType.Locality: return item.localityType;
                case ResultType.AdministrativeArea: return item.administrativeAreaType;
                default: return null;
            }
        }

        #endregion
    }
}
