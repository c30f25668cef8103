// Stand-in of the HERE geocoding and reverse geocoding services: matches queries against the
// small address table in data/places.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace HereStandIn
{
    public sealed class Place
    {
        public string resultType { get; set; }
        public string houseNumber { get; set; }
        public string street { get; set; }
        public string[] streets { get; set; }
        public string district { get; set; }
        public string city { get; set; }
        public string stateCode { get; set; }
        public string state { get; set; }
        public string postalCode { get; set; }
        public string countryCode { get; set; }
        public string countryName { get; set; }
        public double lat { get; set; }
        public double lng { get; set; }
        public double? accessLat { get; set; }
        public double? accessLng { get; set; }

        public string Label
        {
            get
            {
                var streetPart = streets != null ? string.Join(" & ", streets) : $"{houseNumber} {street}".Trim();
                var parts = new[] {streetPart, $"{district} {stateCode} {postalCode}".Trim(), countryName};
                return string.Join(", ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
            }
        }
    }

    public sealed class Places
    {
        private static readonly char[] Separators = {' ', ',', ';'};
        private readonly List<Place> m_Places;

        private Places(List<Place> places)
        {
            m_Places = places;
        }

        public static Places Load(string file) =>
            new Places(JsonSerializer.Deserialize<List<Place>>(File.ReadAllText(file)));

        /// <summary>
        /// q (free text) and qq (key=value;...) scored against every place of the asked countries;
        /// each asked field and the text count alike in the query score.
        /// </summary>
        public object Geocode(List<KeyValuePair<string, string>> query)
        {
            var text = query.Get("q");
            var qualified = query.Get("qq");
            if (string.IsNullOrWhiteSpace(text) && string.IsNullOrWhiteSpace(qualified))
                throw new BadRequestException("Either 'q' or 'qq' must be given and not be empty.");

            var fields = new Dictionary<string, string>();
            foreach (var pair in (qualified ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2);
                if (parts.Length != 2 || !Field.ContainsKey(parts[0]))
                    throw new BadRequestException($"'{pair}' is no qualified query field of {string.Join(", ", Field.Keys)}.");
                fields[parts[0]] = parts[1].Trim();
            }

            var limit = Limit(query, 20);
            var items = InCountries(query)
                        .Select(place => Score(place, text, fields))
                        .Where(scored => scored.score > 0)
                        .OrderByDescending(scored => scored.score)
                        .Take(limit)
                        .Select(scored => Item(scored.place, new {queryScore = Math.Round(scored.score, 2), fieldScore = scored.fieldScore}, null))
                        .ToList();
            return new {items};
        }

        /// <summary>
        /// The places nearest to at=lat,lng, with their distance in metres.
        /// </summary>
        public object ReverseGeocode(List<KeyValuePair<string, string>> query)
        {
            var at = Routing.ParsePoint(query.Get("at"), "at");
            var items = m_Places.Select(place => (place, distance: Routing.Distance(at, (place.lat, place.lng))))
                                .OrderBy(p => p.distance)
                                .Take(Limit(query, 1))
                                .Select(p => Item(p.place, null, Math.Round(p.distance)))
                                .ToList();
            return new {items};
        }

        /// <summary>
        /// county is accepted but never matches, because its list is always empty, so asking for it
        /// lowers every score; HERE's geocoder does match counties.
        /// </summary>
        private static readonly Dictionary<string, Func<Place, string[]>> Field = new Dictionary<string, Func<Place, string[]>>
        {
            ["country"] = p => new[] {p.countryCode, p.countryName},
            ["state"] = p => new[] {p.stateCode, p.state},
            ["county"] = p => Array.Empty<string>(),
            ["city"] = p => new[] {p.city},
            ["district"] = p => new[] {p.district},
            ["street"] = p => p.streets ?? new[] {p.street},
            ["postalCode"] = p => new[] {p.postalCode},
            ["houseNumber"] = p => new[] {p.houseNumber}
        };

        private static (Place place, double score, Dictionary<string, object> fieldScore) Score(Place place, string text, Dictionary<string, string> fields)
        {
            var scores = new List<double>();
            var fieldScore = new Dictionary<string, object>();
            foreach (var field in fields)
            {
                if (field.Key == "street")
                {
                    // "A @ B" asks for the crossing of A and B; a plain street is one name
                    var asked = field.Value.Split(" @ ", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                    var known = Field["street"](place);
                    var streetScores = asked.Select(s => known.Any(k => Same(k, s)) ? 1.0 : 0.0).ToList();
                    if (asked.Length > 1 && place.streets == null) streetScores = streetScores.Select(_ => 0.0).ToList();
                    fieldScore["streets"] = streetScores;
                    scores.Add(streetScores.Count == 0 ? 0 : streetScores.Average());
                    continue;
                }

                // Each field scores 1 or 0 on an exact match that ignores case and surrounding
                // spaces; HERE gives fieldScore fractions that reward near matches.
                var score = Field[field.Key](place).Any(v => Same(v, field.Value)) ? 1.0 : 0.0;
                fieldScore[field.Key] = score;
                scores.Add(score);
            }

            if (!string.IsNullOrWhiteSpace(text))
            {
                var words = place.Label.ToUpperInvariant().Split(Separators, StringSplitOptions.RemoveEmptyEntries);
                var asked = text.ToUpperInvariant().Split(Separators, StringSplitOptions.RemoveEmptyEntries);
                // A q word counts only if it appears whole in the label, so misspelt or partial
                // words score nothing, unlike HERE's matching, which allows for typos.
                scores.Add(asked.Count(words.Contains) / (double)asked.Length);
            }

            // a crossing is found only by asking for one
            if (place.streets != null && !(fields.TryGetValue("street", out var streetAsked) && streetAsked.Contains(" @ ")))
                return (place, 0, fieldScore);
            return (place, scores.Average(), fieldScore);
        }

        private static bool Same(string a, string b) => a != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

        private IEnumerable<Place> InCountries(List<KeyValuePair<string, string>> query)
        {
            var filter = query.Get("in");
            if (string.IsNullOrEmpty(filter)) return m_Places;
            if (!filter.StartsWith("countryCode:")) throw new BadRequestException($"'in={filter}' must be countryCode:CODE[,CODE].");
            var codes = filter.Substring("countryCode:".Length).Split(',', StringSplitOptions.TrimEntries);
            return m_Places.Where(p => codes.Contains(p.countryCode, StringComparer.OrdinalIgnoreCase));
        }

        private static int Limit(List<KeyValuePair<string, string>> query, int byDefault)
        {
            var limit = query.Get("limit");
            if (limit == null) return byDefault;
            if (!int.TryParse(limit, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value < 1 || value > 100)
                throw new BadRequestException($"'limit={limit}' must be a whole number from 1 to 100.");
            return value;
        }

        private static object Item(Place place, object scoring, double? distance)
        {
            var position = new {lat = place.lat, lng = place.lng};
            var access = place.accessLat.HasValue ? new[] {new {lat = place.accessLat.Value, lng = place.accessLng.Value}} : new[] {position};
            // mapView is always a box of 0.001 degrees on each side of the position, whatever the
            // result type, while HERE sizes it to the result, wider for a city than for a house.
            var item = new Dictionary<string, object>
            {
                ["title"] = place.Label,
                ["id"] = $"here:stand-in:{place.countryCode}:{Math.Abs(place.Label.GetHashCode() % 100000)}",
                ["resultType"] = place.resultType,
                ["address"] = new
                {
                    label = place.Label, countryCode = place.countryCode, countryName = place.countryName, stateCode = place.stateCode,
                    state = place.state, city = place.city, district = place.district,
                    street = place.streets != null ? string.Join(" & ", place.streets) : place.street,
                    postalCode = place.postalCode, houseNumber = place.houseNumber
                },
                ["position"] = position,
                ["access"] = access,
                ["mapView"] = new {west = place.lng - 0.001, south = place.lat - 0.001, east = place.lng + 0.001, north = place.lat + 0.001}
            };
            if (place.resultType == "houseNumber") item["houseNumberType"] = "PA";
            if (scoring != null) item["scoring"] = scoring;
            if (distance.HasValue) item["distance"] = distance.Value;
            return item;
        }
    }
}
