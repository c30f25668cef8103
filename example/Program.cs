// Runs each job of the library once against the HERE stand-in (or any server with its protocol).
// Usage: dotnet run --project example -- BASE_URL API_KEY
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RaldaNo.HereMap.DataProvider;
using RaldaNo.HereMap.DataProvider.GeoCoder;
using RaldaNo.HereMap.DataProvider.Images;
using RaldaNo.HereMap.DataProvider.MatrixCalculation;
using RaldaNo.HereMap.DataProvider.Queues;
using RaldaNo.HereMap.DataProvider.RouteCalculation;
using RaldaNo.TDMapCore;

// Exactly two arguments are needed; anything else exits with code 2, which is kept apart from code
// 1 for a failed job.
if (args.Length != 2)
{
    Console.Error.WriteLine("usage: Example BASE_URL API_KEY");
    return 2;
}

// The trailing slash is trimmed because the paths joined on below already start with '/'.
var baseUrl = args[0].TrimEnd('/');
var defaults = new DefaultHereMapSettings();
string OnServer(string url) => baseUrl + url.Substring(url.IndexOf('/', "https://".Length));
// Settings are set before any provider call, because BaseProvider builds its authorization handler
// from HereMapSettings.Instance.AuthUri.
HereMapSettings.Instance.Init(new DefaultHereMapSettings
{
    ApiKey = args[1],
    AuthUrl = OnServer(defaults.AuthUrl),
    GeocodeUrl = OnServer(defaults.GeocodeUrl),
    ReverseGeocodeUrl = OnServer(defaults.ReverseGeocodeUrl),
    RouteUrl = OnServer(defaults.RouteUrl),
    MatrixUrl = OnServer(defaults.MatrixUrl),
    CenterImageUrl = OnServer(defaults.CenterImageUrl),
    RouteImageUrl = OnServer(defaults.RouteImageUrl)
});

var sydney = new MapLocation(-33.8688, 151.2093);
var parramatta = new MapLocation(-33.8150, 151.0011);
var canberra = new MapLocation(-35.2809, 149.1300);
var melbourne = new MapLocation(-37.8136, 144.9631);
// A null field leaves two spaces in a row, and the Replace folds each such pair into one space.
string Show(MapAddress a) => $"{a.StreetNumber} {a.Street}, {a.Suburb} {a.State} {a.Postcode} {a.Country} at {a.Location}".Replace("  ", " ");

try
{
    var text = GeocodeProvider.Instance.Resolve(new StringGeocodeRequest("1 Macquarie Street Sydney")).GetAddress();
    Console.WriteLine($"Text '1 Macquarie Street Sydney': {Show(text)}");

    var address = new MapAddress {StreetNumber = "200", AddressLine = "Collins Street", City = "Melbourne", State = "Victoria", Country = "Australia"};
    // Rank runs from 0 to 100, so minRank 60 asks only for reasonably strong matches, and at most
    // three of them.
    foreach (var match in GeocodeProvider.Instance.ResolveAddress(new AddressGeocodeRequest(address), minRank: 60, maxResults: 3))
        Console.WriteLine($"Address 200 Collins Street, Victoria: rank {match.Rank} {match.MatchLevel}: {Show(match)}");

    var crossing = new StreetIntersectionGeocodeRequest("George Street", "Market Street", postCode: "2000", state: "NSW");
    foreach (var match in GeocodeProvider.Instance.ResolveAddress(crossing))
        Console.WriteLine($"Crossing George Street @ Market Street: {match.MatchLevel} {match.Street} at {match.Location}");

    foreach (var match in ReverseGeocodeProvider.Instance.ResolveAddress(new ReverseGeocodeRequest(new MapLocation(-31.954, 115.858), 2)))
        Console.WriteLine($"Reverse -31.954, 115.858: {Show(match)}");

    var route = RouteProvider.Instance.GetRoute(new SimpleRouteRequest(new[] {sydney, parramatta, canberra}));
    // A route that is not OK ends the run: its own InnerException is thrown when set, and
    // otherwise an exception naming the status; the outer catch then returns 1.
    if (route.StatusCode != RaldaNo.GMap.Net.MapStatusCode.OK) throw route.InnerException ?? new Exception($"Route: {route.StatusCode}");
    // The summary and the legs give metres and minutes, as MapRouteInfo holds them.
    var summary = RouteProvider.Instance.ExtractRouteSummary(route);
    Console.WriteLine($"Route Sydney - Parramatta - Canberra: {summary.Text} ({summary.Distance} m, {summary.Minutes} min)");
    foreach (var leg in RouteProvider.Instance.ExtractRouteLegInfos(route))
        Console.WriteLine($"  leg: {leg.Distance} m, {leg.Minutes} min");

    var starts = new List<IMapLocation> {sydney, melbourne};
    var destinations = new List<IMapLocation> {canberra, parramatta};
    // Entries are named by their indexes into the start and destination lists, so two starts and
    // two destinations give indexes 0 and 1 on each side.
    void PrintMatrix(string title, HereMatrixCalculationResponse matrix)
    {
        foreach (var entry in matrix.Response.MatrixEntry)
            Console.WriteLine($"{title} {entry.StartIndex} -> {entry.DestinationIndex}: {entry.Summary.Distance:0} m, {entry.Summary.TravelTime:0} s");
    }

    PrintMatrix("Matrix", MatrixProvider.Instance.CalculateMatrix(new SimpleMatrixPostRequest(starts, destinations)));
    // The non-blocking call reports through a callback, and the TaskCompletionSource turns that
    // callback into a task that can be awaited.
    var crowfly = new TaskCompletionSource<HereMatrixCalculationResponse>();
    MatrixProvider.Instance.CalculateMatrixCrowflyNonBlocking(new SimpleMatrixPostRequest(starts, destinations), (r, e) => crowfly.SetResult(r));
    PrintMatrix("Crow-fly", await crowfly.Task);

    using (var queue = new MatrixCalculationTaskQueue(2))
    {
        // The handler is attached before the first request is queued; each queued request has one
        // start, so StartPoints[0] names it.
        queue.OnMatrixCalculationResponse += (request, response) =>
            PrintMatrix($"Queued from {((BaseMatrixRequest)request).StartPoints[0]}:", (HereMatrixCalculationResponse)response);
        // There is one request per start, each with both destinations, so each reply has at most
        // two entries.
        foreach (var start in starts) queue.AddRequest(new SimpleMatrixPostRequest(new List<IMapLocation> {start}, destinations));
        queue.CompleteAdding();
    }

    var routeImage = new RouteImageRequest {Width = 640, Height = 480};
    routeImage.WayPoints.AddRange(new IWayPoint[] {sydney, parramatta, canberra});
    foreach (var (name, request) in new (string, IImageRequest)[]
             {
                 ("center.png", new CenterImageRequest {Location = sydney, Zoom = 12, Width = 400, Height = 300}),
                 ("route.png", routeImage)
             })
    {
        var reply = await ImageProvider.Instance.ImageGetAsync(request);
        // The pattern checks both the type and HasResponse, meaning Content is not null; otherwise
        // the reply's error, or a generic one, is thrown.
        if (reply is not HereImageResponse {HasResponse: true} image) throw reply?.InnerException ?? new Exception($"No image for {name}");
        // The file is written to the current directory and replaces any file of the same name.
        File.WriteAllBytes(name, image.Content);
        Console.WriteLine($"Image {name}: {image.Content.Length} bytes, {image.ContentType}, viewport {image.Viewport}");
    }

    return 0;
}
catch (Exception e)
{
    // Any failure in the jobs above ends here, prints its message and exits with 1.
    Console.WriteLine($"Error: {e.Message}");
    return 1;
}
