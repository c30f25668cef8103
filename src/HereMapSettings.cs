#region

using System;
using RaldaNo.TDMapCore;

#endregion

namespace RaldaNo.HereMap.DataProvider
{
  /// <summary>
  /// Process-wide settings shared by all providers; endpoint addresses are read when each
  /// provider's client is first registered.
  /// </summary>
  public class HereMapSettings
  {
    public static HereMapSettings Instance => m_LazyInstance.Value;

    public static void InitSettings(Action<HereMapSettings> initSettings)
    {
      initSettings?.Invoke(Instance);
    }

    public DefaultHereMapSettings BaseSettings { get; private set; }

    /// <summary>
    ///   Flag wether settings have been initialized.
    /// </summary>
    public bool IsInitialized => BaseSettings != null;

    /// <summary>
    ///   External data filter string set. Default is ""
    /// </summary>
    public string FilterByCountry { get; set; } = "";

    /// <summary>
    ///   Name of Map provider used. Default is HereMap
    /// </summary>
    public string MapProvider { get; set; } = "HereMap";

    public HereMapUri AuthUri { get; set; }

    public HereMapUri GeocodeUri { get; set; }
    public HereMapUri ReverseGeocodeUri { get; set; }
    public HereMapUri RouteUri { get; set; }

    /// <summary>
    ///   Minimum zoom level for yor application. Default = 4
    /// </summary>
    public int MinZoom { get; set; } = 4;

    /// <summary>
    ///   Maximum zoom level for yor application. Default = 20
    /// </summary>
    public int MaxZoom { get; set; } = 20;

    /// <summary>
    ///   Default Zoom level, also asked by components in this lib. Default = 17
    /// </summary>
    public int Zoom { get; set; } = 17;

    /// <summary>
    ///   Default Zoom level, also asked by components in this lib. Default = 17
    /// </summary>
    public int DefaultZoom { get; set; } = 17;

    /// <summary>
    ///   Default position of map.
    /// </summary>
    public MapLocation DefaultPosition { get; set; } = new MapLocation("-33.832278, 151.097888");

    public HereMapUri MatrixUri { get; set; }

    public HereMapUri CenterImageUri { get; set; }

    public HereMapUri RouteImageUri { get; set; }

    public bool Initialized { get; set; }

    private HereMapSettings()
    {
    }

    #region Lazy, Thread safe singelton

    /// <summary>
    /// Lazy with default mode gives thread-safe one-time creation, so every caller sees the same
    /// instance.
    /// </summary>
    private static readonly Lazy<HereMapSettings> m_LazyInstance = new Lazy<HereMapSettings>(() => new HereMapSettings());

    #endregion

    #region Init after properties have been intitialized

    /// <summary>
    ///   Default Initialisation after all setting properties have been set
    /// </summary>
    public void Init(DefaultHereMapSettings settings = null)
    {
      // Without an argument, values come from a fresh DefaultHereMapSettings.
      if (settings == null) settings = new DefaultHereMapSettings();
      BaseSettings = settings;

            // ??= keeps any endpoint already assigned before Init, so endpoints set first win over
            // the defaults; the plain assignments below always overwrite.
            AuthUri ??= new HereMapUri(settings.AuthUrl, settings.ApiKey);
            GeocodeUri ??= new HereMapUri(settings.GeocodeUrl);
            ReverseGeocodeUri ??= new HereMapUri(settings.ReverseGeocodeUrl);
            RouteUri ??= new HereMapUri(settings.RouteUrl);
            MatrixUri ??= new HereMapUri(settings.MatrixUrl);
            CenterImageUri ??= new HereMapUri(settings.CenterImageUrl);
            RouteImageUri ??= new HereMapUri(settings.RouteImageUrl);

      FilterByCountry = settings.FilterByCountry;
      MapProvider = settings.MapProvider;
      MinZoom = settings.MinZoom;
      MaxZoom = settings.MaxZoom;
      Zoom = settings.Zoom;
      DefaultZoom = settings.DefaultZoom;
      // Builds a new MapLocation from the stored position on every call.
      DefaultPosition = new MapLocation(settings.DefaultPosition);
    }

    #endregion
  }
}
