// Stand-in of the HERE routing v8 and matrix v8 services: straight lines between the asked
// points, lengths from great-circle distance and durations from a speed per transport mode.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace HereStandIn
{
    public static class Routing
    {
        /// <summary>
        /// Only car and truck are accepted here; HERE routing v8 also takes modes such as
        /// pedestrian and bicycle.
        /// </summary>
        private static readonly Dictionary<string, double> SpeedMetresPerSecond = new Dictionary<string, double>
        {
            ["car"] = 50 / 3.6,
            ["truck"] = 40 / 3.6
        };

        public static (double lat, double lng) ParsePoint(string text, string name)
        {
            var parts = (text ?? "").Split(',');
            if (parts.Length != 2 ||
                !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) ||
                !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lng) ||
                Math.Abs(lat) > 90 || Math.Abs(lng) > 180)
                throw new BadRequestException($"'{name}' must be given as latitude,longitude; got '{text}'.");
            return (lat, lng);
        }

        /// <summary>
        /// Great-circle distance in metres.
        /// </summary>
        public static double Distance((double lat, double lng) a, (double lat, double lng) b)
        {
            const double radius = 6371008.8;
            double Rad(double d) => d * Math.PI / 180;
            var h = Math.Pow(Math.Sin(Rad(b.lat - a.lat) / 2), 2) +
                    Math.Cos(Rad(a.lat)) * Math.Cos(Rad(b.lat)) * Math.Pow(Math.Sin(Rad(b.lng - a.lng) / 2), 2);
            return 2 * radius * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }

        private static double Speed(string transportMode)
        {
            if (!SpeedMetresPerSecond.TryGetValue(transportMode ?? "car", out var speed))
                throw new BadRequestException($"transportMode '{transportMode}' is not one of {string.Join(", ", SpeedMetresPerSecond.Keys)}.");
            return speed;
        }

        /// <summary>
        /// One route, and one more per asked alternative, each with a section per leg; alternative k
        /// bends each leg out sideways by k tenths of its length.
        /// </summary>
        public static object Routes(List<KeyValuePair<string, string>> query)
        {
            var points = new List<(double lat, double lng)> {ParsePoint(query.Get("origin"), "origin")};
            // Only the coordinates of a via are kept; options after '!', such as stopDuration or
            // passThrough, are dropped here, while HERE applies them.
            points.AddRange(query.GetAll("via").Select(v => ParsePoint(v.Split('!')[0], "via")));
            points.Add(ParsePoint(query.Get("destination"), "destination"));

            var transportMode = query.Get("transportMode") ?? "car";
            var speed = Speed(transportMode);
            // Traffic adds a flat 20% to the base duration unless it is disabled; HERE takes the
            // duration from traffic data for the departure time.
            var trafficFactor = query.Get("traffic[mode]") == "disabled" ? 1.0 : 1.2;
            var returned = (query.Get("return") ?? "").Split(',');
            var alternativesText = query.Get("alternatives") ?? "0";
            if (!int.TryParse(alternativesText, out var alternatives) || alternatives < 0 || alternatives > 6)
                throw new BadRequestException($"'alternatives={alternativesText}' must be a whole number from 0 to 6.");

            // departureTime is not read, so every route leaves at the current UTC time; HERE
            // routes from the requested departure time.
            var departure = DateTime.UtcNow;
            // Exactly the asked number of alternatives is always returned; HERE may return fewer.
            var routes = Enumerable.Range(0, alternatives + 1).Select(k =>
            {
                var time = departure;
                var sections = new List<object>();
                for (var leg = 0; leg < points.Count - 1; leg++)
                {
                    var line = Leg(points[leg], points[leg + 1], k * 0.1);
                    var length = (int)Math.Round(Enumerable.Range(1, line.Count - 1).Sum(i => Distance(line[i - 1], line[i])));
                    var baseDuration = (int)Math.Round(length / speed);
                    var duration = (int)Math.Round(baseDuration * trafficFactor);
                    var section = new Dictionary<string, object>
                    {
                        ["id"] = Guid.NewGuid().ToString(),
                        ["type"] = "vehicle",
                        ["departure"] = new {time, place = new {type = "place", location = new {lat = line[0].lat, lng = line[0].lng}}},
                        ["arrival"] = new {time = time.AddSeconds(duration), place = new {type = "place", location = new {lat = line[^1].lat, lng = line[^1].lng}}},
                        ["transport"] = new {mode = transportMode}
                    };
                    if (returned.Contains("summary")) section["summary"] = new {duration, length, baseDuration};
                    if (returned.Contains("polyline")) section["polyline"] = FlexiblePolyline.Encode(line);
                    // Only depart and arrive actions are given, with no turns between them,
                    // whereas HERE lists each manoeuvre.
                    if (returned.Contains("actions"))
                        section["actions"] = new object[]
                        {
                            new {action = "depart", duration, length, offset = 0, instruction = "Head off."},
                            new {action = "arrive", duration = 0, length = 0, offset = line.Count - 1, instruction = "Arrive."}
                        };
                    sections.Add(section);
                    time = time.AddSeconds(duration);
                }

                return new {id = Guid.NewGuid().ToString(), sections};
            }).ToList();
            return new {routes};
        }

        /// <summary>
        /// Ten steps from a to b, bent sideways at the middle by bend times the leg's length.
        /// </summary>
        private static List<(double lat, double lng)> Leg((double lat, double lng) a, (double lat, double lng) b, double bend)
        {
            const int steps = 10;
            return Enumerable.Range(0, steps + 1).Select(i =>
            {
                var t = i / (double)steps;
                var side = bend * Math.Sin(Math.PI * t);
                return (a.lat + (b.lat - a.lat) * t - (b.lng - a.lng) * side,
                        a.lng + (b.lng - a.lng) * t + (b.lat - a.lat) * side);
            }).ToList();
        }

        /// <summary>
        /// Every origin to every destination, row by row per origin.
        /// </summary>
        public static object Matrix(byte[] body)
        {
            JsonElement root;
            try
            {
                root = JsonDocument.Parse(body).RootElement;
            }
            catch (JsonException e)
            {
                throw new BadRequestException($"The body is no JSON: {e.Message}");
            }

            var origins = Points(root, "origins");
            var destinations = Points(root, "destinations");
            var speed = Speed(root.TryGetProperty("transportMode", out var mode) ? mode.GetString() : "car");

            var distances = origins.SelectMany(o => destinations.Select(d => (int)Math.Round(Distance(o, d)))).ToArray();
            // errorCodes are always 0 and regionDefinition is not read; HERE's matrix service
            // marks unreachable pairs with non-zero codes and routes only within the given region.
            return new
            {
                matrixId = Guid.NewGuid().ToString(),
                matrix = new
                {
                    numOrigins = origins.Count,
                    numDestinations = destinations.Count,
                    travelTimes = distances.Select(d => (int)Math.Round(d / speed)).ToArray(),
                    distances,
                    errorCodes = distances.Select(_ => 0).ToArray()
                },
                regionDefinition = new {type = "world"}
            };
        }

        private static List<(double lat, double lng)> Points(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var list) || list.ValueKind != JsonValueKind.Array || list.GetArrayLength() == 0)
                throw new BadRequestException($"'{name}' must be a list of at least one {{lat, lng}}.");
            return list.EnumerateArray().Select(p => (p.GetProperty("lat").GetDouble(), p.GetProperty("lng").GetDouble())).ToList();
        }
    }

    /// <summary>
    /// The flexible polyline format (2D, precision 5) in which routing v8 sends geometry.
    /// </summary>
    public static class FlexiblePolyline
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
        private const double Factor = 1e5;

        public static string Encode(IEnumerable<(double lat, double lng)> points)
        {
            var text = new StringBuilder();
            Unsigned(text, 1);
            Unsigned(text, 5);
            long lastLat = 0, lastLng = 0;
            foreach (var (lat, lng) in points)
            {
                long la = (long)Math.Round(lat * Factor), ln = (long)Math.Round(lng * Factor);
                Signed(text, la - lastLat);
                Signed(text, ln - lastLng);
                (lastLat, lastLng) = (la, ln);
            }

            return text.ToString();
        }

        public static List<(double lat, double lng)> Decode(string text)
        {
            var position = 0;
            long Next()
            {
                long value = 0;
                for (var shift = 0; ; shift += 5)
                {
                    if (position >= text.Length) throw new BadRequestException("The polyline ends inside a value.");
                    var chunk = Alphabet.IndexOf(text[position++]);
                    if (chunk < 0) throw new BadRequestException($"'{text[position - 1]}' is no polyline character.");
                    value |= (long)(chunk & 0x1F) << shift;
                    if ((chunk & 0x20) == 0) return value;
                }
            }

            long NextSigned()
            {
                var value = Next();
                return (value & 1) != 0 ? ~(value >> 1) : value >> 1;
            }

            if (Next() != 1) throw new BadRequestException("Only polyline version 1 is read.");
            var header = Next();
            var factor = Math.Pow(10, header & 15);
            var thirdDimension = ((header >> 4) & 7) != 0;
            var points = new List<(double lat, double lng)>();
            long lat = 0, lng = 0;
            while (position < text.Length)
            {
                lat += NextSigned();
                lng += NextSigned();
                // A third dimension is read past and dropped; HERE's reference decoder returns it
                // with each point.
                if (thirdDimension) NextSigned();
                points.Add((lat / factor, lng / factor));
            }

            return points;
        }

        private static void Unsigned(StringBuilder text, long value)
        {
            while (value > 0x1F)
            {
                text.Append(Alphabet[(int)((value & 0x1F) | 0x20)]);
                value >>= 5;
            }

            text.Append(Alphabet[(int)value]);
        }

        private static void Signed(StringBuilder text, long value) => Unsigned(text, value < 0 ? ~(value << 1) : value << 1);
    }
}
