/*
 * Tests the URLs and JSON bodies that each request type builds. It covers geocoding by text,
 * address, street crossing and position, routing, the matrix body, and map images, plus the
 * flexible-polyline decoder the route image uses. The country filter is static shared state, so
 * one test sets it inside try/finally and clears it. The collection attribute keeps these tests
 * from running alongside other tests in that collection that also use the filter.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RaldaNo.HereMap.DataProvider.Extentions;
using RaldaNo.HereMap.DataProvider.GeoCoder;
using RaldaNo.HereMap.DataProvider.Images;
using RaldaNo.HereMap.DataProvider.MatrixCalculation;
using RaldaNo.HereMap.DataProvider.RouteCalculation;
using RaldaNo.TDMapCore;
using Xunit;

namespace RaldaNo.HereMap.DataProvider.Tests
{
    /// <summary>
    /// The URLs and bodies the requests build.
    /// </summary>
    [Collection(HereServicesCollection.Name)]
    public class RequestRuleTests
    {
        /// <summary>
        /// Three fixed points. A route over all three puts A as origin, C as destination and B as
        /// the via point.
        /// </summary>
        private static readonly MapLocation A = new MapLocation(-33.5, 151.25);
        private static readonly MapLocation B = new MapLocation(-34, 150);
        private static readonly MapLocation C = new MapLocation(-35.25, 149.5);

        [Fact]
        public void Geocode_urls_carry_text_limit_and_the_country_filter()
        {
            Assert.Equal("v1/geocode?q=1+Macquarie+St&limit=5", new StringGeocodeRequest("1 Macquarie St", 5).GetUrl());
            // A null text still yields an empty q, and a limit of 0 leaves out the limit
            // parameter.
            Assert.Equal("v1/geocode?q=", new StringGeocodeRequest(null, 0).GetUrl());

            // Commas, semicolons and spaces split the setting. Country names and lower-case codes
            // both become upper-case codes, so "Australia" and "aus" each give AUS, and duplicates
            // are kept.
            GeocodeRequestBase.FilterByCountry = "aus, Australia;nzl xyz";
            try
            {
                Assert.Equal("AUS,AUS,NZL,XYZ", GeocodeRequestBase.FilterByCountry);
                Assert.Equal("v1/geocode?q=x&in=countryCode:AUS,AUS,NZL,XYZ", new StringGeocodeRequest("x").GetUrl());
                // An address with its own country replaces the global filter with just that
                // country in the in parameter.
                Assert.Equal("v1/geocode?qq=country=NZL&in=countryCode:NZL", new AddressGeocodeRequest(new MapAddress {Country = "nzl"}).GetUrl());
                GeocodeRequestBase.FilterByCountry = "New Zealand, India";
                Assert.Equal("NZL,IND", GeocodeRequestBase.FilterByCountry);
            }
            finally
            {
                // A setting holding only separators clears the filter back to null, as the next
                // assert checks.
                GeocodeRequestBase.FilterByCountry = " , ";
            }

            Assert.Null(GeocodeRequestBase.FilterByCountry);
        }

        [Fact]
        public void An_address_url_normalises_country_and_state_names()
        {
            var address = new MapAddress
            {
                Country = " New Zealand ", State = "victoria", Suburb = "South Yarra", City = "Melbourne", Postcode = "3141", StreetNumber = "5",
                AddressLine = "Chapel St"
            };

            // The qq fields appear in a fixed order, with Suburb sent as district. AddressLine
            // goes to the free-text q. The country name becomes NZL, which also adds the in
            // filter, and "victoria" becomes VIC.
            Assert.Equal("v1/geocode?qq=country=NZL;state=VIC;district=South+Yarra;city=Melbourne;postalCode=3141;houseNumber=5&q=Chapel+St&in=countryCode:NZL",
                         new AddressGeocodeRequest(address).GetUrl());
            // An unknown country is only upper-cased and adds no in filter, while a known state
            // code is upper-cased.
            Assert.Equal("v1/geocode?qq=country=ATLANTIS;state=NSW", new AddressGeocodeRequest(new MapAddress {Country = "atlantis", State = "nsw"}).GetUrl());
            Assert.Equal("v1/geocode?q=Chapel+St", new AddressGeocodeRequest(new MapAddress {AddressLine = "Chapel St"}).GetUrl());
            Assert.Equal("v1/geocode?qq=city=Wagga+Wagga", new AddressGeocodeRequest(new MapAddress {City = "Wagga Wagga"}).GetUrl());
        }

        [Fact]
        public void A_street_crossing_url_asks_for_both_streets_in_the_states_capital()
        {
            // The two streets are joined by " @ " without encoding. The state name decides the
            // city, so "new south wales" adds city=SYDNEY after the district and postcode.
            Assert.Equal("v1/geocode?qq=street=George+Street @ Market+Street;district=Sydney;postalCode=2000;city=SYDNEY&limit=2",
                         new StreetIntersectionGeocodeRequest("George Street", "Market Street", "Sydney", "2000", "new south wales", 2).GetUrl());
            Assert.Equal("v1/geocode?qq=street=A @ B;city=DARWIN", new StreetIntersectionGeocodeRequest("A", "B", state: "nt").GetUrl());
            // A state with no known capital adds no city field.
            Assert.Equal("v1/geocode?qq=street=A @ B", new StreetIntersectionGeocodeRequest("A", "B", state: "Unknown").GetUrl());
        }

        [Fact]
        public void A_reverse_geocode_url_carries_the_position_and_a_positive_limit()
        {
            // The comma between latitude and longitude is URL-encoded as %2c. A limit of 0 is left
            // out.
            Assert.Equal("v1/revgeocode?at=-33.5%2c151.25&limit=3", new ReverseGeocodeRequest(A, 3).GetUrl());
            Assert.Equal("v1/revgeocode?at=-33.5%2c151.25", new ReverseGeocodeRequest(A, 0).GetUrl());
        }

        [Fact]
        public void Route_urls_carry_origin_vias_destination_and_alternatives()
        {
            const string common = "&transportMode=truck&routingMode=short&traffic[mode]=disabled";
            // With three points, the first is origin, the last is destination and the middle one
            // is via. Alternatives appear only when asked for.
            Assert.Equal("v8/routes?origin=-33.5,151.25&destination=-35.25,149.5&via=-34,150&return=polyline,summary,travelSummary,actions" + common + "&alternatives=3",
                         new SimpleRouteRequest(new[] {A, B, C}, 3).GetUrl());
            Assert.Equal("v8/routes?origin=-33.5,151.25&destination=-35.25,149.5&return=polyline,summary,travelSummary,actions" + common,
                         new SimpleRoutePostRequest(A, C).GetUrl());
            // The distance request asks only for summaries and leaves out the polyline and
            // actions.
            Assert.Equal("v8/routes?origin=-33.5,151.25&destination=-34,150&return=summary,travelSummary" + common,
                         new DistanceCalculationRequest(A, B).GetUrl());
        }

        [Fact]
        public void The_matrix_body_holds_origins_destinations_and_route_parameters()
        {
            // One origin and two destinations, so destinations[1] is C.
            var request = new SimpleMatrixPostRequest(new List<IMapLocation> {A}, new List<IMapLocation> {B, C});

            var body = JObject.Parse(request.GetData());

            Assert.Equal("v8/matrix?async=false", request.GetUrl());
            Assert.Equal(-33.5, (double)body["origins"][0]["lat"]);
            Assert.Equal(149.5, (double)body["destinations"][1]["lng"]);
            Assert.Equal("truck", (string)body["transportMode"]);
            Assert.Equal("short", (string)body["routingMode"]);
            Assert.Equal("disabled", (string)body["summaryAttributes"]["departure"]);
            // An empty origin list and a null destination list are both refused at construction.
            Assert.Throws<ArgumentException>(() => new SimpleMatrixPostRequest(new List<IMapLocation>(), new List<IMapLocation> {B}));
            Assert.Throws<ArgumentException>(() => new SimpleMatrixPostRequest(new List<IMapLocation> {A}, null));
        }

        [Fact]
        public void Image_urls_fill_the_templates()
        {
            // With only location and size set, the zoom 12, png8 format and explore.day style come
            // from the defaults.
            Assert.Equal("mia/v3/base/mc/center:-33.5,151.25;zoom=12/300x200/png8?style=explore.day",
                         new CenterImageRequest {Location = A, Width = 300, Height = 200}.GetUrl());
            // A request without a location fails when its URL is built, not when it is
            // constructed.
            Assert.Throws<System.Data.NoNullAllowedException>(() => new CenterImageRequest().GetUrl());
        }

        [Fact]
        public void A_route_image_overlays_one_line_as_it_is_and_several_decoded_into_a_multi_line()
        {
            // One route line goes into the overlay still encoded. Two or more are decoded and sent
            // as a multiLine with each line's points separated by semicolons. %23 is an encoded
            // '#' before each colour.
            const string line = "BFoz5xJ67i1B1B7PzIhaxL7Y";
            var single = new RouteImageRequest {Width = 10, Height = 20, RouteLines = {line}};
            var several = new RouteImageRequest {Width = 10, Height = 20, RouteLines = {line, line}};

            Assert.Equal("mia/v3/base/mc/overlay/10x20/png8?overlay=line:" + line + ";color=%2300008B;outline-color=%2300008B&style=explore.day", single.GetUrl());
            Assert.Equal("mia/v3/base/mc/overlay/10x20/png8?overlay=multiLine:50.10228,8.69821,50.10063,8.6915;50.10063,8.6915,50.10228,8.69821;" +
                         "50.10228,8.69821,50.10063,8.6915;50.10063,8.6915,50.09878,8.68752;color=%2300008B;outline-color=%2300008B&style=explore.day",
                         several.GetUrl());
            // A request with no route lines at all throws while its URL is built.
            Assert.Throws<ArgumentOutOfRangeException>(() => new RouteImageRequest().GetUrl());
        }

        [Fact]
        public void The_polyline_decoder_reads_flexible_polylines_and_refuses_broken_ones()
        {
            var points = PolylineDecoder.Decode("BFoz5xJ67i1B1B7PzIhaxL7Y");
            Assert.Equal(4, points.Count);
            Assert.Equal(50.10201, points[1].Latitude, 5);
            Assert.Equal(8.69567, points[1].Longitude, 5);

            // third dimension (altitude, precision 0) is read and dropped
            var withAltitude = PolylineDecoder.Decode("BVoz5xJ67i1BU");
            Assert.Equal(8.69821, Assert.Single(withAltitude).Longitude, 5);

            // A broken header character, a truncated value and a character outside the encoding
            // alphabet each raise a FormatException.
            Assert.Throws<FormatException>(() => PolylineDecoder.Decode("CFoz5xJ67i1B"));
            Assert.Throws<FormatException>(() => PolylineDecoder.Decode("BFoz5xJ67i1"));
            Assert.Throws<FormatException>(() => PolylineDecoder.Decode("BFoz5x!67i1B"));
        }
    }
}
