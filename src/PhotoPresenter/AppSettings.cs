/*
 * Holds the presenter's adjustable options as mutable properties with default values, covering the
 * photo source, slide timing, transition, clock and weather overlays, weather location, overscan
 * margins and monitor choice.
 */
using System.Text.Json;

namespace PhotoPresenter;

public class AppSettings
{
    // core
    public string PhotoFolder { get; set; } = "";
    public int DisplaySeconds { get; set; } = 10;
    public string Transition { get; set; } = "Fade";
    public bool Recursive { get; set; } = false;

    // overlay (clock + weather)
    public string OverlayFontFamily { get; set; } = "Segoe UI";
    public double OverlayFontSize { get; set; } = 28;

    public bool ShowClock { get; set; } = true;
    /// <summary>
    /// This has no initializer, unlike WeatherPosition, so it starts at the enum's zero value;
    /// WeatherMode below does the same.
    /// </summary>
    public OverlayPosition ClockPosition { get; set; }

    public bool ShowWeather { get; set; } = false;
    public string WeatherApiKey { get; set; } = "";
    public string WeatherCityQuery { get; set; } = "Hannover,de";
    public string WeatherUnits { get; set; } = "metric";
    public int WeatherRefreshMinutes { get; set; } = 10;
    public OverlayPosition WeatherPosition { get; set; } = OverlayPosition.BottomLeft;

    // Weather location
    public WeatherQueryMode WeatherMode { get; set; }
    public string WeatherCityId { get; set; } = "";
    /// <summary>
    /// Latitude and longitude both default to 0.
    /// </summary>
    public double WeatherLat { get; set; }
    public double WeatherLon { get; set; }

    /// <summary>
    /// Both overscan margins start at zero pixels.
    /// </summary>
    public int OverscanTopPx { get; set; } = 0;
    public int OverscanBottomPx { get; set; } = 0;
    
    public int DisplayMonitorIndex { get; set; }

}
