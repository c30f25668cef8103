// Stand-in of the HERE map image service: a blank PNG of the asked size (no map is rendered),
// with the viewport it would show in the Viewport-Top-Right and Viewport-Bottom-Left headers.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace HereStandIn
{
    public static class MapImages
    {
        private static readonly Regex Center = new Regex(@"/center:(?<lat>[^,;/]+),(?<lng>[^;/]+);zoom=(?<zoom>[^/]+)/(?<size>[^/]*)/(?<format>[^/]+)$");
        private static readonly Regex Overlay = new Regex(@"/overlay/(?<size>[^/]*)/(?<format>[^/]+)$");

        public static Reply Image(string path, List<KeyValuePair<string, string>> query)
        {
            var center = Center.Match(path);
            var match = center.Success ? center : Overlay.Match(path);
            if (!match.Success) throw new BadRequestException($"'{path}' asks for neither a center nor an overlay image.");

            var (width, height) = Size(match.Groups["size"].Value);
            var format = match.Groups["format"].Value;
            if (format != "png" && format != "png8") throw new BadRequestException($"Image format '{format}' is not served; ask for png or png8.");

            (double lat, double lng) topRight, bottomLeft;
            if (center.Success)
            {
                var point = Routing.ParsePoint($"{center.Groups["lat"].Value},{center.Groups["lng"].Value}", "center");
                if (!int.TryParse(center.Groups["zoom"].Value, out var zoom) || zoom < 0 || zoom > 20)
                    throw new BadRequestException($"zoom '{center.Groups["zoom"].Value}' must be a whole number from 0 to 20.");
                (topRight, bottomLeft) = MercatorViewport(point, zoom, width, height);
            }
            else
            {
                var points = OverlayPoints(query.Get("overlay"));
                topRight = (points.Max(p => p.lat), points.Max(p => p.lng));
                bottomLeft = (points.Min(p => p.lat), points.Min(p => p.lng));
            }

            // png and png8 get the same 8-bit greyscale bytes in this stub, whereas HERE encodes
            // png8 differently from png.
            var reply = new Reply {ContentType = "image/png", Body = BlankPng(width, height)};
            reply.Headers["Viewport-Top-Right"] = Corner(topRight);
            reply.Headers["Viewport-Bottom-Left"] = Corner(bottomLeft);
            return reply;
        }

        private static (int width, int height) Size(string size)
        {
            var parts = size.Split('x');
            if (parts.Length != 2 || !int.TryParse(parts[0], out var width) || !int.TryParse(parts[1], out var height) ||
                width < 1 || height < 1 || width > 2048 || height > 2048)
                throw new BadRequestException($"Image size '{size}' must be WIDTHxHEIGHT, each from 1 to 2048.");
            return (width, height);
        }

        private static string Corner((double lat, double lng) p) =>
            string.Format(CultureInfo.InvariantCulture, "Lat: {0:0.######}, Lon: {1:0.######}", p.lat, p.lng);

        /// <summary>
        /// Corners of a width x height image centred on a point at a zoom level (Web Mercator, 256
        /// pixel tiles).
        /// </summary>
        private static ((double, double) topRight, (double, double) bottomLeft) MercatorViewport((double lat, double lng) c, int zoom, int width, int height)
        {
            var world = 256 * Math.Pow(2, zoom);
            var x = (c.lng + 180) / 360 * world;
            var sin = Math.Sin(c.lat * Math.PI / 180);
            var y = (0.5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI)) * world;
            (double, double) ToLatLng(double px, double py) =>
                (Math.Atan(Math.Sinh(Math.PI * (1 - 2 * py / world))) * 180 / Math.PI, px / world * 360 - 180);
            return (ToLatLng(x + width / 2.0, y - height / 2.0), ToLatLng(x - width / 2.0, y + height / 2.0));
        }

        /// <summary>
        /// Points of "line:FLEXPOLYLINE;..." or "multiLine:lat,lng,lat,lng;lat,lng,lat,lng;...",
        /// read up to the first style setting (name=value).
        /// </summary>
        private static List<(double lat, double lng)> OverlayPoints(string overlay)
        {
            if (string.IsNullOrEmpty(overlay)) throw new BadRequestException("An overlay image needs the 'overlay' parameter.");
            var parts = overlay.Split(';').TakeWhile(p => !p.Contains('=')).ToList();
            var points = new List<(double lat, double lng)>();
            if (parts.Count > 0 && parts[0].StartsWith("line:"))
            {
                points.AddRange(FlexiblePolyline.Decode(parts[0].Substring(5)));
            }
            else if (parts.Count > 0 && parts[0].StartsWith("multiLine:"))
            {
                parts[0] = parts[0].Substring(10);
                foreach (var numbers in parts.Select(p => p.Split(',')))
                {
                    if (numbers.Length != 4) throw new BadRequestException("Each multiLine segment must be lat,lng,lat,lng.");
                    points.Add(Routing.ParsePoint($"{numbers[0]},{numbers[1]}", "multiLine"));
                    points.Add(Routing.ParsePoint($"{numbers[2]},{numbers[3]}", "multiLine"));
                }
            }

            if (points.Count == 0) throw new BadRequestException($"Overlay '{overlay}' has no line.");
            return points;
        }

        private static byte[] BlankPng(int width, int height)
        {
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, width);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8; // bit depth; colour type 0 (grey)

            var pixels = new MemoryStream();
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, true))
            {
                var row = Enumerable.Repeat((byte)0xFF, width + 1).ToArray();
                row[0] = 0; // no filter
                for (var y = 0; y < height; y++) zlib.Write(row, 0, row.Length);
            }

            var png = new MemoryStream();
            png.Write(new byte[] {0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A});
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", pixels.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            var length = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
            png.Write(length);
            var typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            png.Write(typeAndData);
            var crc = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32.HashToUInt32(typeAndData));
            png.Write(crc);
        }
    }
}
