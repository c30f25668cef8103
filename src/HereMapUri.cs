/*
 * Splits a service URL into a base address and a relative path-and-query prefix, so a client
 * rooted at BaseUri can send request URLs built by BuildUrl. An empty url leaves every property
 * unchanged.
 */
using System;
using System.Text;

namespace RaldaNo.HereMap.DataProvider;

public class HereMapUri
{
  public string ApiKey { get; private set; }
  public string Url { get; private set; }
  public string Path { get; private set; }
  public string Query { get; private set; }
  public string PathAndQuery { get; private set; }

  /// <summary>
  ///   Base URI
  /// </summary>
  public Uri BaseUri { get; private set; }

  public HereMapUri()
  {
  }

  public HereMapUri(string url, string apiKey = null)
  {
    Update(url, apiKey);
  }

  public void Update(string url, string apiKey = null)
  {
    if (string.IsNullOrEmpty(url))
      return;

    Url = url;
    ApiKey = apiKey;

    var uri = new Uri(url);

    BaseUri = new Uri(uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped));
    Path = uri.GetComponents(UriComponents.Path, UriFormat.SafeUnescaped);
    Query = uri.GetComponents(UriComponents.Query, UriFormat.SafeUnescaped);
    // The prefix always ends in a separator: "v1/geo?x=1" gives "v1/geo?x=1&", and a path with no
    // query gives "v1/geo?".
    PathAndQuery = Path + '?' + Query + (string.IsNullOrEmpty(Query) ? "" : "&");
  }

  public string BuildUrl(StringBuilder sb)
  {
    // An empty builder trims the trailing separators; otherwise the builder's own leading
    // separators are dropped so exactly one joins them.
    return sb.Length == 0
             ? PathAndQuery.TrimEnd('&', '?')
             : PathAndQuery + sb.ToString().TrimStart('&', '?', ';');
  }
}
