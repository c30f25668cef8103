/*
 * Tests how raw service replies become typed results: geocode and reverse-geocode JSON becomes a
 * status and an address list, route JSON becomes summaries and legs, image headers give a content
 * type and a viewport, and failed HTTP replies pass through an error handler. Each test feeds
 * fixed text or bytes straight into a converter, so no network is used. The address and route
 * tests then read the converted object through its helper methods. The error test places a canned
 * handler under the error handler inside an HttpClient pipeline.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RaldaNo.GMap.Net;
using RaldaNo.HereMap.DataProvider.GeoCoder;
using RaldaNo.HereMap.DataProvider.Images;
using RaldaNo.HereMap.DataProvider.Pipelines;
using RaldaNo.HereMap.DataProvider.RouteCalculation;
using RaldaNo.TDMapCore;
using Xunit;

namespace RaldaNo.HereMap.DataProvider.Tests
{
    /// <summary>
    /// How replies are read: the conversions, the address list, route summaries, image headers and
    /// error replies.
    /// </summary>
    public class ReplyRuleTests
    {
        /// <summary>
        /// Two geocode items with different scores. The first has an access point next to its
        /// position; the second has no access point and no fieldScore, which lets the tests see the
        /// fallback and null cases.
        /// </summary>
        private const string TwoItems = @"{""items"":[
            {""title"":""a"",""resultType"":""houseNumber"",""houseNumberType"":""PA"",""address"":{""label"":""1 A St"",""houseNumber"":""1"",""street"":""A St"",""district"":""Ryde"",""city"":""Sydney"",""stateCode"":""NSW"",""state"":""New South Wales"",""postalCode"":""2112"",""countryCode"":""AUS""},
             ""position"":{""lat"":-33.1,""lng"":151.1},""access"":[{""lat"":-33.2,""lng"":151.2}],""scoring"":{""queryScore"":0.96,""fieldScore"":{""streets"":[0.9],""houseNumber"":1.0,""stateCode"":1.0}}},
            {""title"":""b"",""resultType"":""locality"",""localityType"":""district"",""address"":{""label"":""Ryde"",""state"":""New South Wales""},
             ""position"":{""lat"":-33.3,""lng"":151.3},""scoring"":{""queryScore"":0.5}}]}";

        /// <summary>
        /// Exposes the route provider's protected conversion so a test can pass JSON directly. The
        /// name passed to the base constructor is only a label.
        /// </summary>
        private class RouteConverter : RouteProvider
        {
            public RouteConverter() : base("converter")
            {
            }

            public HereRouteResponse Convert(string json) => ConvertToHereRouteResponse(new SimpleRouteRequest(), json);
        }

        /// <summary>
        /// Answers every request with a 400 and a JSON problem body, so the error handler above it
        /// always sees a failure without any request leaving the process.
        /// </summary>
        private class Replying : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                Task.FromResult(new HttpResponseMessage(HttpStatusCode.BadRequest)
                {
                    Content = new StringContent(@"{""status"":400,""title"":""Bad"",""cause"":""no q"",""action"":""add q""}", Encoding.UTF8, "application/json")
                });
        }

        /// <summary>
        /// Cases are no reply, text that is not JSON, an empty item list, and two real items. A
        /// null reply gives GeneralError, while a parse failure gives ExceptionError.
        /// </summary>
        [Theory]
        [InlineData(null, MapStatusCode.GeneralError)]
        [InlineData("not json", MapStatusCode.ExceptionError)]
        [InlineData(@"{""items"":[]}", MapStatusCode.NoDataFound)]
        [InlineData(TwoItems, MapStatusCode.OK)]
        public void Geocode_replies_convert_to_a_status(string reply, MapStatusCode expected)
        {
            var request = new StringGeocodeRequest("x");
            Assert.Equal(expected, request.ConvertToGeocodeResponse(request, reply).StatusCode);
        }

        /// <summary>
        /// Unlike the geocode case, "{}" parses but is reported as ExceptionError rather than
        /// NoDataFound. Only an explicit empty items array gives NoDataFound.
        /// </summary>
        [Theory]
        [InlineData("", MapStatusCode.GeneralError)]
        [InlineData("{}", MapStatusCode.ExceptionError)]
        [InlineData(@"{""items"":[]}", MapStatusCode.NoDataFound)]
        [InlineData(TwoItems, MapStatusCode.OK)]
        public void Reverse_geocode_replies_convert_to_a_status(string reply, MapStatusCode expected)
        {
            var request = new ReverseGeocodeRequest(new MapLocation(1, 2));
            Assert.Equal(expected, request.ConvertToReverseGeocodeResponse(request, reply).StatusCode);
        }

        /// <summary>
        /// Ranks are queryScore times 100: 0.96 gives 96 and 0.5 gives 50. With true as the first
        /// argument, the first item's location comes from its access point (-33.2) rather than its
        /// position (-33.1). The second item has no access point, so it falls back to its position
        /// (-33.3). A third argument of 95 keeps only the item ranked 96, and a second argument of
        /// 1 keeps one item.
        /// </summary>
        [Fact]
        public void The_address_list_ranks_filters_and_limits_the_items()
        {
            var request = new StringGeocodeRequest("x");
            var response = request.ConvertToGeocodeResponse(request, TwoItems);

            var all = response.GetAddressList(true, 0, 0);
            Assert.Equal(new[] {96, 50}, all.Select(m => m.Rank));
            Assert.Equal(-33.2, all[0].Location.Latitude);
            Assert.Equal(-33.1, response.GetAddressList(false)[0].Location.Latitude);
            Assert.Equal(("1", "A St", "Ryde", "Sydney", "NSW", "2112", "AUS"),
                         (all[0].StreetNumber, all[0].Street, all[0].Suburb, all[0].City, all[0].State, all[0].Postcode, all[0].Country));
            // MatchQuality.State comes from fieldScore.stateCode. The second item has no
            // fieldScore, so its MatchQuality is null.
            Assert.Equal((MapAddressMatchLevelType.HouseNumber, "PA", 1.0), (all[0].MatchLevel, all[0].MatchType, all[0].MatchQuality.State));
            Assert.Equal((MapAddressMatchLevelType.Locality, "district", "New South Wales"), (all[1].MatchLevel, all[1].MatchType, all[1].State));
            Assert.Null(all[1].MatchQuality);
            Assert.Single(response.GetAddressList(true, 0, 95));
            Assert.Single(response.GetAddressList(true, 1, 0));
            Assert.Equal(-33.3, response.GetLocationList(true)[1].Latitude);
            Assert.Equal("1 A St", response.GetAddress().AddressLine);
        }

        /// <summary>
        /// Conversion statuses: an empty string gives Unknown, an empty routes array gives
        /// NotFound, and broken JSON gives Error. Leg extraction on a reply without routes returns
        /// null rather than an empty list.
        /// </summary>
        [Fact]
        public void Route_replies_convert_and_summarise_in_minutes()
        {
            var converter = new RouteConverter();
            Assert.Equal(MapStatusCode.Unknown, converter.Convert("").StatusCode);
            Assert.Equal(MapStatusCode.NotFound, converter.Convert(@"{""routes"":[]}").StatusCode);
            Assert.Equal(MapStatusCode.Error, converter.Convert("[").StatusCode);
            Assert.Null(converter.ExtractRouteLegInfos(converter.Convert(@"{""routes"":[]}")));

            var route = converter.Convert(@"{""routes"":[{""sections"":[
                {""summary"":{""duration"":900,""length"":10000,""baseDuration"":600},""actions"":[{""action"":""turn"",""direction"":""left""}]},
                {""summary"":{""duration"":630,""length"":2345,""baseDuration"":630}}]}]}");

            // Distance is 10000 + 2345 = 12345 m, shown as 12.3 km. Duration is 900 + 630 = 1530
            // s, or 25.5 minutes, which the text shows as 25. Traffic time is (900 − 600) + (630 −
            // 630) = 300 s, or 5 minutes.
            var summary = converter.ExtractRouteSummary(route);
            Assert.Equal((12345.0, 25.5, 5.0), (summary.Distance, summary.Minutes, summary.TrafficTime));
            Assert.Equal("The trip takes 12.3 km and 25 mins.", summary.Text);
            // Index 1 asks for a second route, which this reply does not have, so the result is
            // null.
            Assert.Null(converter.ExtractRouteSummary(route, 1));
            // Each section becomes a leg: 900 s is 15.0 minutes and 630 s is 10.5 minutes.
            Assert.Equal(new[] {15.0, 10.5}, converter.ExtractRouteLegInfos(route).Select(l => l.Minutes));
            Assert.Equal(ActionDirection.Left, route.Response.Routes[0].sections[0].actions[0].direction);
        }

        [Fact]
        public void Image_replies_read_type_and_viewport_from_the_headers()
        {
            var request = new CenterImageRequest();
            // The two viewport headers list Lat and Lon in opposite orders, which shows that
            // parsing goes by label and not by position.
            var headers = new Dictionary<string, string>
            {
                ["Content-Type"] = "image/png", ["Viewport-Top-Right"] = "Lon: 13.4, Lat: 52.5", ["Viewport-Bottom-Left"] = "Lat: 52.4, Lon: 13.3"
            };

            var image = (HereImageResponse)request.ConvertToImageResponse(request, headers, new byte[] {1});

            Assert.Equal("image/png", image.ContentType);
            // The viewport prints bottom-left first, then top-right, each as latitude,longitude.
            Assert.Equal("52.4,13.3;52.5,13.4", image.Viewport.ToString());
            // Null image bytes give Error even when the headers are valid. Empty bytes with a bad
            // header give ErrorException instead, so the headers are still parsed when the byte
            // array is empty.
            Assert.Equal(MapStatusCode.Error, request.ConvertToImageResponse(request, headers, null).StatusCode);
            headers["Viewport-Top-Right"] = "Lat: x, Lon: 1";
            Assert.Equal(MapStatusCode.ErrorException, request.ConvertToImageResponse(request, headers, new byte[0]).StatusCode);
            // A coordinate needs both a Lat and a Lon part. Only one part, or an unknown label,
            // gives null.
            Assert.Null(ImageRequestBase.ParseCoordinate("Lat: 1"));
            Assert.Null(ImageRequestBase.ParseCoordinate("Lat: 1, Alt: 2"));
        }

        [Fact]
        public async Task A_failed_reply_becomes_a_WebException_or_an_error_reply()
        {
            // Replying is the innermost handler and the error handler wraps it. By default the
            // error handler throws a WebException whose message is the status followed by
            // title:cause:action.
            using var raising = System.Net.Http.HttpClientFactory.Create(new Replying(), new HereMapErrorProcessingHandler("failed"));
            var error = await Assert.ThrowsAsync<WebException>(() => raising.GetAsync("http://localhost/x"));
            Assert.Equal("400. Bad:no q:add q", error.Message);

            // Passing false keeps the failed reply. Its body becomes ExceptionData holding the
            // same status and the title:cause:action message.
            using var quiet = System.Net.Http.HttpClientFactory.Create(new Replying(), new HereMapErrorProcessingHandler("failed", false));
            var reply = await quiet.GetAsync("http://localhost/x");
            var data = await reply.Content.ReadAsAsync<ExceptionData>();
            Assert.Equal((HttpStatusCode.BadRequest, 400, "Bad:no q:add q"), (reply.StatusCode, data.Status, data.Message));
        }
    }
}
