using System.Collections.Generic;

namespace RaldaNo.TDMapCore
{
    /// <summary>
    /// The address fields a geocoding request is built from.
    /// </summary>
    public interface IMapAddress
    {
        string AddressLine { get; set; }

        string StreetNumber { get; set; }

        string Suburb { get; set; }

        string City { get; set; }

        string State { get; set; }

        string Postcode { get; set; }

        string Country { get; set; }
    }

    public class MapAddress : IMapAddress
    {
        public string AddressLine { get; set; }

        public string StreetNumber { get; set; }

        public string Street { get; set; }

        public string Suburb { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string Postcode { get; set; }

        public string Country { get; set; }

        public MapLocation Location { get; set; }
    }

    /// <summary>
    /// A geocoded address with how well it matched the query.
    /// </summary>
    public class MapAddressMatch : MapAddress
    {
        /// <summary>
        /// 0 (poor) to 100 (exact).
        /// </summary>
        public int Rank { get; set; }

        public MapAddressMatchLevelType MatchLevel { get; set; }

        public MapAddressMatchQualityType MatchQuality { get; set; }

        public string MatchType { get; set; }
    }

    /// <summary>
    /// Level a match was made at; the members keep the order and values of the geocoder's result
    /// types, which are cast to this enum.
    /// </summary>
    public enum MapAddressMatchLevelType
    {
        Place,
        Locality,
        Street,
        Intersection,
        AddressBlock,
        HouseNumber,
        AdministrativeArea,
        PostalCodePoint,
        ChainQuery,
        CategoryQuery
    }

    /// <summary>
    /// Score (0 to 1) of each address part of a match.
    /// </summary>
    public class MapAddressMatchQualityType
    {
        public double Country { get; set; }

        public double State { get; set; }

        public double County { get; set; }

        public double City { get; set; }

        public double District { get; set; }

        public double Subdistrict { get; set; }

        public List<double> Street { get; set; }

        public double HouseNumber { get; set; }

        public double PostalCode { get; set; }

        public double Building { get; set; }
    }

    /// <summary>
    /// Collects the matches of a geocoding request.
    /// </summary>
    public interface IAddressMatch
    {
        void AddResult(MapAddressMatch match);
    }
}
