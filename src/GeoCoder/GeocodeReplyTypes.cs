/*
 * Data contracts for parts of a geocoding reply: result kinds, categories, food types, time zones,
 * and the pieces of the query that were read as address fields. ParsedQueryPart holds the span and
 * text of one such field, and its empty subclasses give each address field its own type with that
 * shape.
 */
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider.GeoCoder
{
    /// <summary>
    /// Kind of a geocoding result, as the reply names it in camel case; MapAddressMatchLevelType
    /// keeps the same order.
    /// </summary>
    public enum ResultType
    {
        /// <summary>
        /// These members keep the same order and values as MapAddressMatchLevelType, so adding or
        /// moving one here shifts every later level unless that enum changes in the same way.
        /// </summary>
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

    [DataContract]
    public class Category
    {
        /// <summary>
        /// The lower-case property names are the JSON keys, because DataMember without a Name uses
        /// the member name.
        /// </summary>
        [DataMember]
        public string id { get; set; }

        [DataMember]
        public string name { get; set; }

        [DataMember]
        public bool primary { get; set; }
    }

    [DataContract]
    public class Foodtype
    {
        [DataMember]
        public string id { get; set; }

        [DataMember]
        public string name { get; set; }

        [DataMember]
        public bool primary { get; set; }
    }

    [DataContract]
    public class Timezone
    {
        [DataMember]
        public string name { get; set; }

        /// <summary>
        /// The offset is kept as text and is not parsed.
        /// </summary>
        [DataMember]
        public string utcOffset { get; set; }
    }

    /// <summary>
    /// The part of the query text that was read as one address field: its position and text.
    /// </summary>
    [DataContract]
    public class ParsedQueryPart
    {
        /// <summary>
        /// start and end give the field's position in the query text, and value gives its text.
        /// </summary>
        [DataMember]
        public int start { get; set; }

        [DataMember]
        public int end { get; set; }

        [DataMember]
        public string value { get; set; }

        [DataMember]
        public string qq { get; set; }
    }

    /// <summary>
    /// These subclasses add no members; the type alone tells which address field the part is.
    /// </summary>
    [DataContract] public class Placename : ParsedQueryPart { }
    [DataContract] public class Country : ParsedQueryPart { }
    [DataContract] public class State : ParsedQueryPart { }
    [DataContract] public class County : ParsedQueryPart { }
    [DataContract] public class City : ParsedQueryPart { }
    [DataContract] public class District : ParsedQueryPart { }
    [DataContract] public class Subdistrict : ParsedQueryPart { }
    [DataContract] public class Street : ParsedQueryPart { }
    [DataContract] public class Block : ParsedQueryPart { }
    [DataContract] public class Subblock : ParsedQueryPart { }
    [DataContract] public class Housenumber : ParsedQueryPart { }
    [DataContract] public class Postalcode : ParsedQueryPart { }
    [DataContract] public class Building : ParsedQueryPart { }
    [DataContract] public class Secondaryunit : ParsedQueryPart { }
    [DataContract] public class Ontologyname : ParsedQueryPart { }
}
