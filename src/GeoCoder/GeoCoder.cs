/*
 * Defines the data-contract types that hold a geocoding service's JSON results, plus two small
 * coordinate helpers. GeocodeResponse and MultiGeocodeResponse both wrap a list of Item. Each Item
 * nests an Address, a position, access points, a Mapview, Scoring, Parsing, street and country
 * info, and Related entries. Item.GetGeocodePosition reduces a result to one MapLocation, choosing
 * between the access point and the plain position. GeoBoundingBoxType formats its two corners as a
 * query string, and GeoCoordinateType converts implicitly to MapLocation.
 */
using RaldaNo.TDMapCore;
using RaldaNo.HereMap.DataProvider.Models;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider.GeoCoder
{
    /// <summary>
    /// Rectangle given by two corners, with a text form for use as a request parameter.
    /// </summary>
    [DataContract]
    public class GeoBoundingBoxType
    {
        [DataMember]
        public GeoCoordinateType TopLeft { get; set; }

        [DataMember]
        public GeoCoordinateType BottomRight { get; set; }

        public override string ToString()
        {
            // If either corner is unset, the result is an empty string instead of a half-filled
            // box.
            if (TopLeft == null || BottomRight == null)
                return "";

            // Yields "top lat,top lon;bottom lat,bottom lon". For example, corners (52.5, 13.4)
            // and (52.4, 13.5) give "52.5,13.4;52.4,13.5".
            return $"{TopLeft.Latitude},{TopLeft.Longitude};{BottomRight.Latitude},{BottomRight.Longitude}";
        }
    }

    [DataContract]
    public class GeoCoordinateType
    {
        [DataMember]
        public double Latitude { get; set; }

        [DataMember]
        public double Longitude { get; set; }

        /// <summary>
        /// IsRequired = false lets the field be absent when reading, which leaves it at 0.
        /// EmitDefaultValue = false omits a zero altitude when writing.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public int Altitude { get; set; }

        /// <summary>
        /// Copies only latitude and longitude, so the altitude is lost. It reads coord's members
        /// directly, so the argument must not be null.
        /// </summary>
        public static implicit operator MapLocation(GeoCoordinateType coord)
        {
            return new MapLocation(coord.Latitude, coord.Longitude);
        }

    }
    /// <summary>
    /// Per-component match values. Because EmitDefaultValue is false, zero values and a null Street
    /// list are left out when serializing.
    /// </summary>
    [DataContract]
    public class LocationMatchQualityType
    {
        [DataMember(EmitDefaultValue = false)]
        public double Country { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public double State { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public double County { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public double City { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public double District { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public double Subdistrict { get; set; }

        /// <summary>
        /// A list rather than a single value, with one entry per matched street.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public List<double> Street { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public double HouseNumber { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public double PostalCode { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public double Building { get; set; }

    }

    /// <summary>
    /// Result of a single geocode query: the candidate items in the order they were received.
    /// </summary>
    [DataContract]
    public class GeocodeResponse
    {
        [DataMember]
        public List<Item> items { get; set; }
    }

    /// <summary>
    /// Same shape as GeocodeResponse, kept as a separate type for multi-query results.
    /// </summary>
    [DataContract]
    public class MultiGeocodeResponse
    {
        [DataMember]
        public List<Item> items { get; set; }
    }

    /// <summary>
    /// One geocoding candidate. Property names are lower-case because DataMember without a Name
    /// uses the property name as the serialized key.
    /// </summary>
    [DataContract]
    public class Item
    {

        [DataMember]
        public string title { get; set; }

        [DataMember]
        public string id { get; set; }

        [DataMember]
        public string politicalView { get; set; }

        [DataMember]
        public ResultType resultType { get; set; }

        [DataMember]
        public string houseNumberType { get; set; }

        [DataMember]
        public string addressBlockType { get; set; }

        [DataMember]
        public string localityType { get; set; }

        [DataMember]
        public string administrativeAreaType { get; set; }

        [DataMember]
        public Address address { get; set; }

        /// <summary>
        /// Main coordinate of the result, used by GetGeocodePosition when no access point is used.
        /// </summary>
        [DataMember]
        public LocationModel position { get; set; }

        /// <summary>
        /// Access points for the result, which may differ from position. Only the first one is read
        /// by GetGeocodePosition.
        /// </summary>
        [DataMember]
        public List<LocationModel> access { get; set; }

        [DataMember]
        public double distance { get; set; }

        [DataMember]
        public Mapview mapView { get; set; }

        [DataMember]
        public List<Category> categories { get; set; }

        [DataMember]
        public List<Foodtype> foodTypes { get; set; }

        [DataMember]
        public bool houseNumberFallback { get; set; }

        [DataMember]
        public Timezone timeZone { get; set; }

        [DataMember]
        public Scoring scoring { get; set; }

        [DataMember]
        public Parsing parsing { get; set; }

        [DataMember]
        public List<Streetinfo> streetInfo { get; set; }

        [DataMember]
        public Countryinfo countryInfo { get; set; }

        [DataMember]
        public List<Related> related { get; set; }

        /// <summary>
        /// Returns access[0] when useNavigationPosition is true and access has at least one entry,
        /// and otherwise returns position. For example, with the default flag and access = [(52.51,
        /// 13.39)], the result is (52.51, 13.39) even if position differs. Passing false, or having
        /// a null or empty access list, requires position to be set.
        /// </summary>
        public MapLocation GetGeocodePosition(bool useNavigationPosition = true)
        {
            //sometime default position is the same with access, but sometime is not
            if (useNavigationPosition && access != null && access.Count > 0)
                return new MapLocation() { Latitude = access[0].lat, Longitude = access[0].lng };
            else
                return new MapLocation() { Latitude = position.lat, Longitude = position.lng };
        }
    }

    /// <summary>
    /// Postal address of an Item. The streets array can hold several street names alongside the
    /// single street field.
    /// </summary>
    public class Address
    {
        [DataMember]
        public string label { get; set; }

        [DataMember]
        public string countryCode { get; set; }

        [DataMember]
        public string countryName { get; set; }

        [DataMember]
        public string stateCode { get; set; }

        [DataMember]
        public string state { get; set; }

        [DataMember]
        public string countyCode { get; set; }

        [DataMember]
        public string county { get; set; }

        [DataMember]
        public string city { get; set; }

        [DataMember]
        public string district { get; set; }

        [DataMember]
        public string subdistrict { get; set; }

        [DataMember]
        public string street { get; set; }

        [DataMember]
        public string[] streets { get; set; }

        [DataMember]
        public string block { get; set; }

        [DataMember]
        public string subblock { get; set; }

        [DataMember]
        public string postalCode { get; set; }

        [DataMember]
        public string houseNumber { get; set; }

        [DataMember]
        public string building { get; set; }
    }

    /// <summary>
    /// Suggested viewing area as four edge values: west and east longitudes, south and north
    /// latitudes.
    /// </summary>
    [DataContract]
    public class Mapview
    {
        [DataMember]
        public double west { get; set; }

        [DataMember]
        public double south { get; set; }

        [DataMember]
        public double east { get; set; }

        [DataMember]
        public double north { get; set; }
    }

    /// <summary>
    /// Overall queryScore for the match, plus a per-field breakdown in fieldScore.
    /// </summary>
    [DataContract]
    public class Scoring
    {
        [DataMember]
        public double queryScore { get; set; }

        [DataMember]
        public Fieldscore fieldScore { get; set; }
    }

    /// <summary>
    /// Score for each address component. The field names mirror those of Address.
    /// </summary>
    [DataContract]
    public class Fieldscore
    {
        [DataMember]
        public double country { get; set; }

        [DataMember]
        public double countryCode { get; set; }

        [DataMember]
        public double state { get; set; }

        [DataMember]
        public double stateCode { get; set; }

        [DataMember]
        public double county { get; set; }

        [DataMember]
        public double countyCode { get; set; }

        [DataMember]
        public double city { get; set; }

        [DataMember]
        public double district { get; set; }

        [DataMember]
        public double subdistrict { get; set; }

        /// <summary>
        /// List of scores, one per street, matching the streets array of Address.
        /// </summary>
        [DataMember]
        public List<double> streets { get; set; }

        [DataMember]
        public double block { get; set; }

        [DataMember]
        public double subblock { get; set; }

        [DataMember]
        public double houseNumber { get; set; }

        [DataMember]
        public double postalCode { get; set; }

        [DataMember]
        public double building { get; set; }

        [DataMember]
        public double unit { get; set; }

        [DataMember]
        public double placeName { get; set; }

        [DataMember]
        public double ontologyName { get; set; }
    }

    /// <summary>
    /// Parsing results for the query, with one array per address component kind.
    /// </summary>
    [DataContract]
    public class Parsing
    {
        [DataMember]
        public Placename[] placeName { get; set; }

        [DataMember]
        public Country[] country { get; set; }

        [DataMember]
        public State[] state { get; set; }

        [DataMember]
        public County[] county { get; set; }

        [DataMember]
        public City[] city { get; set; }

        [DataMember]
        public District[] district { get; set; }

        [DataMember]
        public Subdistrict[] subdistrict { get; set; }

        [DataMember]
        public Street[] street { get; set; }

        [DataMember]
        public Block[] block { get; set; }

        [DataMember]
        public Subblock[] subblock { get; set; }

        [DataMember]
        public Housenumber[] houseNumber { get; set; }

        [DataMember]
        public Postalcode[] postalCode { get; set; }

        [DataMember]
        public Building[] building { get; set; }

        [DataMember]
        public Secondaryunit[] secondaryUnits { get; set; }

        [DataMember]
        public Ontologyname[] ontologyName { get; set; }
    }

    /// <summary>
    /// Country codes of the result in two- and three-letter form, kept as strings.
    /// </summary>
    [DataContract]
    public class Countryinfo
    {
        [DataMember]
        public string alpha2 { get; set; }

        [DataMember]
        public string alpha3 { get; set; }
    }

    /// <summary>
    /// A street name split into its base name, type, prefix, suffix and direction. The two flags
    /// record where the type goes and whether it is written joined to the name.
    /// </summary>
    [DataContract]
    public class Streetinfo
    {
        [DataMember]
        public string baseName { get; set; }

        [DataMember]
        public string streetType { get; set; }

        [DataMember]
        public bool streetTypePrecedes { get; set; }

        [DataMember]
        public bool streetTypeAttached { get; set; }

        [DataMember]
        public string prefix { get; set; }

        [DataMember]
        public string suffix { get; set; }

        [DataMember]
        public string direction { get; set; }

        [DataMember]
        public string language { get; set; }
    }

    /// <summary>
    /// A result linked to an Item, with the relationship field saying how the two are connected.
    /// </summary>
    [DataContract]
    public class Related
    {

        [DataMember]
        public string relationship { get; set; }

        [DataMember]
        public string title { get; set; }

        [DataMember]
        public string id { get; set; }

        [DataMember]
        public string resultType { get; set; }

        [DataMember]
        public string houseNumberType { get; set; }

        [DataMember]
        public LocationModel position { get; set; }

        [DataMember]
        public List<LocationModel> access { get; set; }

        [DataMember]
        public LocationModel address { get; set; }
    }
}
