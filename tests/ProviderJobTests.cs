using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RaldaNo.GMap.Net;
using RaldaNo.HereMap.DataProvider.GeoCoder;
using RaldaNo.HereMap.DataProvider.Images;
using RaldaNo.HereMap.DataProvider.MatrixCalculation;
using RaldaNo.HereMap.DataProvider.Pipelines;
using RaldaNo.HereMap.DataProvider.Queues;
using RaldaNo.HereMap.DataProvider.RouteCalculation;
using RaldaNo.TDMapCore;
using RaldaNo.TDMapCore.Tools;
using Xunit;

namespace RaldaNo.HereMap.DataProvider.Tests
{
    /// <summary>
    /// Each job of the library, run as a caller runs it, against the stand-in.
    /// </summary>
    [Collection(HereServicesCollection.Name)]
    public class ProviderJobTests
    {
        /// <summary>
        /// Fixed city positions used as waypoints, matrix starts and destinations. Expected
        /// coordinates are compared to them to four or five decimals.
        /// </summary>
        private static readonly MapLocation Sydney = new MapLocation(-33.8688, 151.2093);
        private static readonly MapLocation Parramatta = new MapLocation(-33.8150, 151.0011);
        private static readonly MapLocation Canberra = new MapLocation(-35.2809, 149.1300);
        private static readonly MapLocation Melbourne = new MapLocation(-37.8136, 144.9631);
        private static readonly MapLocation Brisbane = new MapLocation(-27.4698, 153.0251);
        private static readonly MapLocation Perth = new MapLocation(-31.9505, 115.8605);
        /// <summary>
        /// Upper bound for waiting on a callback, so a callback that never comes fails the test
        /// instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

        /// <summary>
        /// The shared fixture, used for the server's base URL, for restarting it with another key
        /// and for reading its token count.
        /// </summary>
        private readonly HereServicesFixture m_Services;

        public ProviderJobTests(HereServicesFixture services)
        {
            m_Services = services;
        }

        /// <summary>
        /// Receives every match that Resolve hands to AddResult, in arrival order.
        /// </summary>
        private class Collector : IAddressMatch
        {
            public readonly List<MapAddressMatch> Matches = new List<MapAddressMatch>();

            public void AddResult(MapAddressMatch match) => Matches.Add(match);
        }

        /// <summary>
        /// Keeps the response it is given and returns true from ProcessResponse. The queue test
        /// expects such a request to raise no queue event.
        /// </summary>
        private class SelfHandledMatrixRequest : SimpleMatrixPostRequest
        {
            public IMatrixResponse Response;

            public SelfHandledMatrixRequest() : base(new List<IMapLocation> {Sydney}, new List<IMapLocation> {Perth})
            {
            }

            public override bool ProcessResponse(IMatrixResponse response)
            {
                Response = response;
                return true;
            }
        }

        [Fact]
        public void Settings_point_every_endpoint_at_the_configured_services()
        {
            var settings = HereMapSettings.Instance;
            // InitSettings hands its callback the same singleton that Instance returns.
            HereMapSettings.InitSettings(s => Assert.Same(settings, s));
            Assert.True(settings.IsInitialized);
            Assert.Equal(HereServicesFixture.ApiKey, settings.AuthUri.ApiKey);
            Assert.Equal(new Uri(m_Services.Server.BaseUrl), settings.GeocodeUri.BaseUri);
            // The matrix endpoint keeps the query of its default URL, trailing & included, so
            // parameters can be appended straight after it.
            Assert.Equal("v8/matrix?async=false&", settings.MatrixUri.PathAndQuery);
            Assert.Equal(-33.832278, settings.DefaultPosition.Latitude);
            Assert.Equal(151.097888, settings.DefaultPosition.Longitude);
        }

        [Fact]
        public void Free_text_is_geocoded_to_its_address_at_the_navigation_position()
        {
            // GetAddress gives the first match, and its Location is the navigation position:
            // -33.86139 here, against the display position -33.86155 checked further down.
            var address = GeocodeProvider.Instance.Resolve(new StringGeocodeRequest("1 Macquarie Street Sydney")).GetAddress();

            Assert.Equal("Macquarie Street", address.Street);
            Assert.Equal("1", address.StreetNumber);
            Assert.Equal("NSW", address.State);
            Assert.Equal(-33.86139, address.Location.Latitude, 5);
        }

        [Fact]
        public void A_structured_address_with_full_country_and_state_names_is_found()
        {
            // The country and the state are given as full names, the state in lower case; the
            // match must still reach house-number level with rank 100.
            var request = new AddressGeocodeRequest(new MapAddress
            {
                AddressLine = "Collins Street", StreetNumber = "200", City = "Melbourne", State = "victoria", Country = "Australia"
            });

            var match = (MapAddressMatch)GeocodeProvider.Instance.Resolve(request).GetAddress();

            Assert.Equal("200", match.StreetNumber);
            Assert.Equal("Collins Street", match.Street);
            Assert.Equal(100, match.Rank);
            Assert.Equal(MapAddressMatchLevelType.HouseNumber, match.MatchLevel);
        }

        [Fact]
        public void A_street_crossing_is_found_in_the_capital_of_the_state()
        {
            // The crossing is described only by its two streets, a postcode and a full state name.
            // One intersection-level match is expected, with a street quality of 1 for each
            // street.
            var request = new StreetIntersectionGeocodeRequest("George Street", "Market Street", postCode: "2000", state: "New South Wales");

            var match = GeocodeProvider.Instance.ResolveAddress(request).Single();

            Assert.Equal(MapAddressMatchLevelType.Intersection, match.MatchLevel);
            Assert.Equal(-33.87090, match.Location.Latitude, 5);
            Assert.Equal(new List<double> {1, 1}, match.MatchQuality.Street);
        }

        [Fact]
        public void FilterByCountry_keeps_the_results_in_that_country()
        {
            var request = new StringGeocodeRequest("100 Queen Street");
            // With a minimum rank of 0 no match is left out, so the unfiltered answer must contain
            // an Australian result.
            Assert.Contains(GeocodeProvider.Instance.ResolveAddress(request, 0), m => m.Country == "AUS");

            // The filter is a static field and acts on every later request. It is given in lower
            // case here, while the matches report "NZL", and it is set back to null in finally so
            // other tests are not filtered.
            GeocodeRequestBase.FilterByCountry = "nzl";
            try
            {
                var matches = GeocodeProvider.Instance.ResolveAddress(request, 0);
                Assert.NotEmpty(matches);
                Assert.All(matches, m => Assert.Equal("NZL", m.Country));
            }
            finally
            {
                GeocodeRequestBase.FilterByCountry = null;
            }
        }

        [Fact]
        public void ResolveAddress_leaves_out_low_ranks_and_stops_at_maxResults()
        {
            var request = new AddressGeocodeRequest(new MapAddress {AddressLine = "George Street", State = "NSW"});

            // The second argument is the minimum rank and the third the most results, where 0 sets
            // no cap. At rank 75 three matches remain, and a cap of 2 keeps the first two in
            // answer order.
            var all = GeocodeProvider.Instance.ResolveAddress(request, 75, 0);
            var two = GeocodeProvider.Instance.ResolveAddress(request, 75, 2);

            Assert.Equal(3, all.Count);
            Assert.All(all, m => Assert.True(m.Rank >= 75));
            Assert.Equal(new[] {"George Street", "Macquarie Street"}, two.Select(m => m.Street));
        }

        [Fact]
        public void ResolveLocation_gives_the_navigation_or_the_display_position()
        {
            var request = new StringGeocodeRequest("1 Macquarie Street Sydney", 1);

            // By default ResolveLocation gives the navigation position; useNavigationPosition:
            // false gives the display position, -33.86155 against -33.86139.
            Assert.Equal(-33.86139, GeocodeProvider.Instance.ResolveLocation(request).Single().Latitude, 5);
            Assert.Equal(-33.86155, GeocodeProvider.Instance.ResolveLocation(request, useNavigationPosition: false).Single().Latitude, 5);
        }

        [Fact]
        public void Resolve_fills_the_callers_collector_with_every_match()
        {
            var collector = new Collector();
            Exception error = null;

            // processException must not be called. Every match goes into the caller's collector,
            // among them two in the suburb Parramatta and one at locality level.
            GeocodeProvider.Instance.Resolve(collector, new StringGeocodeRequest("Parramatta"), processException: e => error = e);

            Assert.Null(error);
            Assert.Equal(2, collector.Matches.Count(m => m.Suburb == "Parramatta"));
            Assert.Contains(collector.Matches, m => m.MatchLevel == MapAddressMatchLevelType.Locality);
        }

        [Fact]
        public void A_position_is_reverse_geocoded_to_the_nearest_addresses()
        {
            // The second argument of the request limits the answer to two matches; the nearest, on
            // Hay Street, comes first with rank 100.
            var matches = ReverseGeocodeProvider.Instance.ResolveAddress(new ReverseGeocodeRequest(new MapLocation(-31.9540, 115.8580), 2));

            Assert.Equal(2, matches.Count);
            Assert.Equal("Hay Street", matches[0].Street);
            Assert.Equal(100, matches[0].Rank);
        }

        [Fact]
        public void A_route_through_a_via_point_has_a_leg_per_section_and_alternatives()
        {
            // Three waypoints and 2 alternatives: the answer holds the main route plus two
            // alternatives, so three routes. The main route has one leg per section, so two legs,
            // and their distances add up to the summary distance.
            var route = RouteProvider.Instance.GetRoute(new SimpleRouteRequest(new[] {Sydney, Parramatta, Canberra}, 2));

            Assert.Equal(MapStatusCode.OK, route.StatusCode);
            Assert.Equal(3, route.Response.Routes.Count);
            var summary = RouteProvider.Instance.ExtractRouteSummary(route);
            var legs = RouteProvider.Instance.ExtractRouteLegInfos(route).ToList();
            Assert.Equal(2, legs.Count);
            Assert.Equal(summary.Distance, legs.Sum(l => l.Distance));
            // The road distance through Parramatta must exceed the straight line from Sydney to
            // Canberra.
            Assert.True(summary.Distance > MapTools.GetDirectDistance(Sydney, Canberra, MapDistanceUnitsEnum.Meters));
            // Minutes are the travel time in seconds divided by 60 and rounded to one decimal, for
            // example 10,000 s gives 166.7.
            Assert.Equal(Math.Round(route.Response.Routes[0].Summary.TravelTime / 60, 1), summary.Minutes);
            // The second argument picks the route at that index; the alternative at index 2 is
            // longer than the main route.
            Assert.True(RouteProvider.Instance.ExtractRouteSummary(route, 2).Distance > summary.Distance);
            Assert.NotNull(route.Response.FirstRoute().sections[0].polyline);
        }

        [Fact]
        public void A_distance_calculation_gives_the_summary_without_geometry()
        {
            // A distance calculation is expected to give a single section without a polyline, with
            // a distance within 1 % of the straight line from Sydney to Melbourne.
            var route = RouteProvider.Instance.GetRoute(new DistanceCalculationRequest(Sydney, Melbourne));

            var direct = MapTools.GetDirectDistance(Sydney, Melbourne, MapDistanceUnitsEnum.Meters);
            Assert.Equal(direct, RouteProvider.Instance.ExtractRouteSummary(route).Distance, 0.01 * direct);
            Assert.Null(route.Response.FirstRoute().sections.Single().polyline);
        }

        [Fact]
        public void A_posted_route_request_is_answered()
        {
            // The posted form must give the same kind of answer as the GET form, with the arrival
            // placed at Canberra.
            var route = RouteProvider.Instance.GetRoute(new SimpleRoutePostRequest(Sydney, Canberra));

            Assert.Equal(MapStatusCode.OK, route.StatusCode);
            Assert.Equal(-35.28090, route.Response.FirstRoute().sections.Single().arrival.place.location.lat, 5);
        }

        [Fact]
        public async Task Callback_and_non_blocking_forms_hand_over_the_result()
        {
            var geocoded = new TaskCompletionSource<IGeocodeResponse>();
            var reversed = new TaskCompletionSource<IReverseGeocodeResponse>();
            var routed = new TaskCompletionSource<HereRouteResponse>();
            var matrix = new TaskCompletionSource<HereMatrixCalculationResponse>();
            var request = new SimpleMatrixPostRequest(new List<IMapLocation> {Sydney}, new List<IMapLocation> {Canberra});

            GeocodeProvider.Instance.ResolveNonBlocking(new StringGeocodeRequest("Glenelg"), (r, e) => geocoded.SetResult(r));
            ReverseGeocodeProvider.Instance.ResolveNonBlocking(new ReverseGeocodeRequest(Canberra), (r, e) => reversed.SetResult(r));
            RouteProvider.Instance.CalculateRouteNonBlocking(new SimpleRouteRequest(Sydney, Canberra), (r, e) => routed.SetResult(r));
            MatrixProvider.Instance.CalculateMatrixNonBlocking(request, (r, e) => matrix.SetResult(r));

            Assert.Equal("SA", (await geocoded.Task.WaitAsync(Patience)).GetAddress().State);
            Assert.Equal("ACT", (await reversed.Task.WaitAsync(Patience)).GetAddress().State);
            Assert.Equal(MapStatusCode.OK, (await routed.Task.WaitAsync(Patience)).StatusCode);
            Assert.Single((await matrix.Task.WaitAsync(Patience)).Response.MatrixEntry);

            // error starts non-null, so Assert.Null shows that the blocking forms called their
            // callback with a null error before returning.
            Exception error = new Exception("not called");
            GeocodeProvider.Instance.Resolve(new StringGeocodeRequest("Glenelg"), (r, e) => error = e);
            Assert.Null(error);
            RouteProvider.Instance.GetRoute(new SimpleRouteRequest(Sydney, Canberra), (r, e) => error = e);
            Assert.Null(error);
        }

        [Fact]
        public void The_matrix_holds_every_start_and_destination_row_by_row()
        {
            // Two starts and three destinations give 2 × 3 = 6 entries. StartIndex 1 with
            // DestinationIndex 2 is Melbourne to Perth, and its distance must match the straight
            // line within 1 m.
            var request = new SimpleMatrixPostRequest(new List<IMapLocation> {Sydney, Melbourne}, new List<IMapLocation> {Canberra, Brisbane, Perth});

            var response = MatrixProvider.Instance.CalculateMatrix(request);

            Assert.Equal(MapStatusCode.OK, response.StatusCode);
            var entry = response.Response.MatrixEntry.Single(e => e.StartIndex == 1 && e.DestinationIndex == 2);
            Assert.Equal(6, response.Response.MatrixEntry.Count);
            Assert.Equal(MapTools.GetDirectDistance(Melbourne, Perth, MapDistanceUnitsEnum.Meters), entry.Summary.Distance, 1.0);
            Assert.Equal(ErrorCode.Success, entry.Summary.ErrorCode);
        }

        [Fact]
        public async Task The_crowfly_matrix_uses_straight_lines_at_45_kmh()
        {
            var done = new TaskCompletionSource<HereMatrixCalculationResponse>();
            var request = new SimpleMatrixPostRequest(new List<IMapLocation> {Sydney, Melbourne}, new List<IMapLocation> {Perth});

            MatrixProvider.Instance.CalculateMatrixCrowflyNonBlocking(request, (r, e) => done.SetResult(r));

            // With one destination the entries run one per start, so index 1 is Melbourne to
            // Perth.
            var entry = (await done.Task.WaitAsync(Patience)).Response.MatrixEntry[1];
            var metres = MapTools.GetDirectDistance(Melbourne, Perth, MapDistanceUnitsEnum.Meters);
            Assert.Equal(metres, entry.Summary.Distance);
            Assert.Equal(metres / 45 * 3.6, entry.Summary.TravelTime, 6);
        }

        [Fact]
        public void The_task_queue_raises_its_event_for_requests_that_do_not_handle_their_response()
        {
            var raised = new ConcurrentBag<(IMatrixRequest, IMatrixResponse)>();
            var selfHandled = new SelfHandledMatrixRequest();
            // The assertions come right after the using block, so they expect all four requests to
            // be answered by the time CompleteAdding and Dispose return.
            using (var queue = new MatrixCalculationTaskQueue(3))
            {
                queue.OnMatrixCalculationResponse += (request, response) => raised.Add((request, response));
                foreach (var destination in new[] {Canberra, Brisbane, Perth})
                    queue.AddRequest(new SimpleMatrixPostRequest(new List<IMapLocation> {Sydney}, new List<IMapLocation> {destination}));
                queue.AddRequest(selfHandled);
                queue.CompleteAdding();
            }

            // Only the three plain requests raise the event. The self-handled one still gets a
            // response, which its ProcessResponse keeps.
            Assert.Equal(3, raised.Count);
            Assert.All(raised, r => Assert.Equal(MapStatusCode.OK, r.Item2.StatusCode));
            Assert.DoesNotContain(raised, r => r.Item1 == selfHandled);
            Assert.Equal(MapStatusCode.OK, selfHandled.Response.StatusCode);
        }

        [Fact]
        public async Task A_centre_image_comes_back_as_png_with_its_viewport()
        {
            var request = new CenterImageRequest {Location = Sydney, Zoom = 12, Width = 400, Height = 300};

            var image = (HereImageResponse)await ImageProvider.Instance.ImageGetAsync(request);

            Assert.Equal(MapStatusCode.OK, image.StatusCode);
            Assert.Equal("image/png", image.ContentType);
            // The first four bytes are the start of the PNG signature.
            Assert.Equal(new byte[] {0x89, 0x50, 0x4E, 0x47}, image.Content.Take(4));
            // At zoom 12 the world is 256 << 12 = 1,048,576 pixels wide, so 400 pixels span 400 /
            // 1,048,576 × 360 ≈ 0.13733 degrees of longitude.
            Assert.Equal(400.0 / (256 << 12) * 360, image.Viewport.TopRight.Longitude - image.Viewport.BottomLeft.Longitude, 5);
            Assert.InRange(Sydney.Latitude, image.Viewport.BottomLeft.Latitude, image.Viewport.TopRight.Latitude);
        }

        [Fact]
        public async Task A_route_image_from_waypoints_draws_the_calculated_route()
        {
            // Only waypoints are given, so the image request must calculate the route first; it
            // fills RouteLines with two lines for the three waypoints.
            var request = new RouteImageRequest {Width = 600, Height = 400};
            request.WayPoints.AddRange(new IWayPoint[] {Sydney, Parramatta, Canberra});

            var image = (HereImageResponse)await ImageProvider.Instance.ImageGetAsync(request);

            Assert.Equal(MapStatusCode.OK, image.StatusCode);
            Assert.Equal(2, request.RouteLines.Count);
            // Sydney is the easternmost and Canberra the southernmost waypoint, so the viewport is
            // expected to end exactly at them, to four decimals.
            Assert.Equal(Sydney.Longitude, image.Viewport.TopRight.Longitude, 4);
            Assert.Equal(Canberra.Latitude, image.Viewport.BottomLeft.Latitude, 4);
        }

        [Fact]
        public async Task Jobs_send_and_read_dotted_decimals_under_a_comma_decimal_culture()
        {
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma; the jobs must still send and read coordinates
            // with dots. The culture is restored in finally because it belongs to the running
            // thread.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("Hay Street", ReverseGeocodeProvider.Instance.ResolveAddress(new ReverseGeocodeRequest(new MapLocation(-31.9540, 115.8580), 1)).Single().Street);
                Assert.Equal(MapStatusCode.OK, RouteProvider.Instance.GetRoute(new SimpleRouteRequest(new[] {Sydney, Parramatta, Canberra})).StatusCode);
                var center = (HereImageResponse)await ImageProvider.Instance.ImageGetAsync(new CenterImageRequest {Location = Sydney, Width = 400, Height = 300});
                Assert.InRange(Sydney.Latitude, center.Viewport.BottomLeft.Latitude, center.Viewport.TopRight.Latitude);
                var route = new RouteImageRequest {Width = 600, Height = 400};
                route.WayPoints.AddRange(new IWayPoint[] {Sydney, Parramatta, Canberra});
                Assert.Equal(Canberra.Latitude, ((HereImageResponse)await ImageProvider.Instance.ImageGetAsync(route)).Viewport.BottomLeft.Latitude, 4);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void A_refused_api_key_reaches_the_caller_as_an_error()
        {
            // After the restart the server accepts only another key and forgets all tokens. A new
            // named instance starts without a token, so its first request must fetch one and be
            // refused.
            m_Services.Restart("another-key");
            try
            {
                var error = Assert.ThrowsAny<Exception>(() => GeocodeProvider.GetInstance("refused-key").Resolve(new StringGeocodeRequest("Glenelg")));

                Assert.Equal("401. Unauthorized. Please enter valid credentials", error.Message);
            }
            finally
            {
                // Restores the fixture's key; tokens issued before the restart stay void, so later
                // requests must fetch new ones.
                m_Services.Restart(HereServicesFixture.ApiKey);
            }
        }

        [Fact]
        public async Task An_expired_token_is_renewed_on_401()
        {
            // A named instance holds its own token, and the first Resolve fetches it.
            var provider = ReverseGeocodeProvider.GetInstance("token-renewal");
            var request = new ReverseGeocodeRequest(Perth);
            provider.Resolve(request);
            var issued = m_Services.Server.TokensIssued;

            await Task.Delay(HereServicesFixture.TokenLifetime + TimeSpan.FromMilliseconds(300));

            Assert.Equal("WA", provider.Resolve(request).GetAddress().State);
            // The second Resolve must renew the token once and succeed, so exactly one more token
            // is issued.
            Assert.Equal(issued + 1, m_Services.Server.TokensIssued);
        }

        [Fact]
        public async Task A_callers_token_delegate_is_asked_again_when_its_token_is_refused()
        {
            var asked = new List<bool>();
            using var tokenClient = new HttpClient();
            tokenClient.DefaultRequestHeaders.Add("APIKey", HereServicesFixture.ApiKey);
            using var client = HttpClientFactory.Create(new HereMapAuthorizationHandler(async renew =>
            {
                asked.Add(renew);
                if (asked.Count == 1) return "stale-token";
                var reply = await tokenClient.PostAsync(m_Services.Server.BaseUrl + "/oauth2/token", null);
                return JsonConvert.DeserializeObject<string>(await reply.Content.ReadAsStringAsync());
            }));

            var response = await client.GetAsync(m_Services.Server.BaseUrl + "/v1/geocode?q=Glenelg");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The request succeeds after exactly two questions, so the handler asked again once
            // after the refusal and then resent the request.
            Assert.Equal(2, asked.Count);
        }

        [Fact]
        public void A_refused_request_reaches_the_caller_as_a_WebException_with_title_cause_and_action()
        {
            var error = Assert.Throws<WebException>(() => GeocodeProvider.Instance.Resolve(new StringGeocodeRequest("")));

            Assert.Equal("400. Malformed request:Either 'q' or 'qq' must be given and not be empty.:Correct the request and send it again.", error.Message);
        }

        [Fact]
        public void Named_instances_are_kept_until_killed()
        {
            var geocoder = GeocodeProvider.GetInstance("named");
            Assert.Same(geocoder, GeocodeProvider.GetInstance("named"));
            // BaseProvider.UseDefault as the name gives the default Instance.
            Assert.Same(GeocodeProvider.Instance, GeocodeProvider.GetInstance(BaseProvider.UseDefault));
            GeocodeProvider.KillInstance("named");
            Assert.NotSame(geocoder, GeocodeProvider.GetInstance("named"));

            var reverse = ReverseGeocodeProvider.GetInstance("named");
            ReverseGeocodeProvider.KillInstance("named");
            Assert.NotSame(reverse, ReverseGeocodeProvider.GetInstance("named"));

            var image = ImageProvider.GetInstance("named");
            Assert.Same(image, ImageProvider.GetInstance("named"));
            // KillInstance without a name still drops the instance kept under "named", so the next
            // GetInstance gives a new one.
            ImageProvider.KillInstance();
            Assert.NotSame(image, ImageProvider.GetInstance("named"));

            Assert.Same(RouteProvider.GetInstance("named"), RouteProvider.GetInstance("named"));
            Assert.Same(MatrixProvider.GetInstance("named"), MatrixProvider.GetInstance("named"));
        }
    }
}
