/*
 * Shows a fullscreen, always-on-top slideshow of image files from a configured folder on a chosen
 * monitor, with optional clock and weather overlays drawn on one shared Canvas. The constructor
 * builds every visual, places the window, wires timers and events, loads the photo list and shows
 * the first photo at once. After that a DispatcherTimer calls ShowNextPhoto, which alternates
 * between two stacked Image elements and fades or slides from one to the other. Overlays are
 * placed by RepositionOverlay, which needs laid-out sizes, so it is rerun on Loaded, on
 * SizeChanged and after every text update. Weather text comes from OpenWeatherMap through a shared
 * static HttpClient, with an Open-Meteo temperature fallback in lat/lon mode when the key is
 * rejected, and Escape or a left click swaps this window for a new MainWindow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using WinForms = System.Windows.Forms;

namespace PhotoPresenter
{
    public class SlideshowWindow : Window
    {
        /// <summary>
        /// One client is shared by every instance and by the static TestWeatherOnce, so repeated
        /// weather polls and icon downloads reuse it instead of creating one per request.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();

        private readonly AppSettings _settings;
        /// <summary>
        /// Slideshow timer with an interval of DisplaySeconds; a Closed handler stops it so no tick
        /// runs after the window is gone.
        /// </summary>
        private readonly DispatcherTimer _timer;
        private readonly Random _rand = new Random();

        private Image _image1;
        private Rectangle _maskTop, _maskBottom, _maskLeft, _maskRight;
        private Image _image2;
        /// <summary>
        /// True while _image1 is the visible buffer; ShowNextPhoto always loads into the other
        /// Image and flips this flag at the end.
        /// </summary>
        private bool _showing1 = true;

        private Border _clockBorder;
        private TextBlock _clockText;

        private Border _weatherBorder;
        private TextBlock _weatherText;
        private StackPanel _weatherStack;
        private Image _weatherIcon;

        private List<string> _photos = new List<string>();
        /// <summary>
        /// Points at the next photo to show and wraps back to 0 after the last one, so with three
        /// photos the order is 0, 1, 2, 0, and so on.
        /// </summary>
        private int _index = 0;

        public SlideshowWindow(AppSettings settings)
        {
            _settings = settings;

            // Fenstereigenschaften: Borderless + Topmost auf gewähltem Monitor
            WindowStyle = WindowStyle.None;
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;

            // Wähle Monitor nach Index (Fallback: primärer)
            var screens = WinForms.Screen.AllScreens;
            // Clamps the configured index into the screen list: with two screens an index of 5
            // becomes Min(5, 1) = 1, and an index of -3 becomes Max(0, -3) = 0.
            int idx = Math.Max(0, Math.Min(_settings.DisplayMonitorIndex, screens.Length - 1));
            var targetScreen = screens[idx];

            // Place the window fullscreen on the target monitor as a borderless,
            // always-on-top popup window.
            SourceInitialized += (s, e) =>
            {
                // The screen list is read again here, once the native handle exists, instead of
                // reusing the one read during construction.
                var screens2 = WinForms.Screen.AllScreens;
                int idx2 = Math.Max(0, Math.Min(_settings.DisplayMonitorIndex, screens2.Length - 1));
                var targetScreen2 = screens2[idx2];

                // EnsureHandle returns the HWND that the Win32 calls below change; each style is
                // read, ORed and written back, so bits already set stay set.
                var h = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();

                int style = Win32.GetWindowLong(h, -16 /* GWL_STYLE */);
                // Popup + visible
                style |= unchecked((int)0x90000000); // WS_POPUP | WS_VISIBLE
                Win32.SetWindowLong(h, -16 /* GWL_STYLE */, style);

                int exStyle = Win32.GetWindowLong(h, -20 /* GWL_EXSTYLE */);
                // Always on top
                exStyle |= 0x00000008; // WS_EX_TOPMOST
                Win32.SetWindowLong(h, -20 /* GWL_EXSTYLE */, exStyle);

                // Overscan pushes the window past the monitor: top moves up by OverscanTopPx and
                // only the height grows by OverscanBottomPx. For a 1920x1080 screen at (0,0) with
                // top 4 and bottom 6, top is -4 and height 1086, so the bottom edge lands at 1082,
                // two pixels below the screen.
                int left = targetScreen2.Bounds.Left;
                int top = targetScreen2.Bounds.Top - _settings.OverscanTopPx;
                int width = targetScreen2.Bounds.Width;
                int height = targetScreen2.Bounds.Height + _settings.OverscanBottomPx;

                // This call both re-asserts the topmost Z-order and applies the position and size
                // computed above; SWP_FRAMECHANGED makes Windows re-read the styles just written.
                Win32.SetWindowPos(h, new IntPtr(-1) /* HWND_TOPMOST */, left, top, width, height, 0x0040u | 0x0020u /* SWP_SHOWWINDOW | SWP_FRAMECHANGED */);
            };

            // window fills target monitor: we'll also set Left/Top/Width/Height
            WindowStyle = WindowStyle.None;
            // Manual placement makes WPF use the Left and Top set below instead of its own startup
            // position.
            WindowStartupLocation = WindowStartupLocation.Manual;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true; // niemals im Hintergrund

            // Crisp rendering to avoid antialiasing seams between internal elements.
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;

            // Initial best-effort placement (SourceInitialized will fix it once the handle exists).
            Left = targetScreen.Bounds.Left;
            // Budget a 1px overlap down to hide the taskbar edge line on some setups.
            Top = targetScreen.Bounds.Top - 1;
            Width = targetScreen.Bounds.Width;
            // Together with Top one pixel above the screen, the extra 2 leaves one pixel hanging
            // past the bottom too: a 1080-high screen gives Top -1 and Height 1082, ending at
            // 1081.
            Height = targetScreen.Bounds.Height + 2;
            AllowsTransparency = false;

            // Keep always-on-top.
            Topmost = true;
            Topmost = true; // some hosts need a second toggle to actually update HWND_TOPMOST

            // Hintergrund
            Background = Brushes.Black;

            // Hide the mouse cursor over the slideshow.
            Cursor = System.Windows.Input.Cursors.None;
            // Canvas für Overlays
            var canvas = new Canvas { Background = Brushes.Black };
            canvas.SnapsToDevicePixels = true;
            canvas.UseLayoutRounding = true;
            // The Canvas must stay the window content: ShowNextPhoto casts Content to Canvas, and
            // RepositionOverlay returns without placing anything when an overlay's parent is not a
            // Canvas.
            Content = canvas;

            // Bildelemente 
            _image1 = new Image
            {
                Stretch = Stretch.Uniform, // The whole image is shown, letterboxed when the aspect ratio differs.
                                           //Centers the image horizontally in the viewport.
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,

                //Centers the image vertically in the viewport.
                VerticalAlignment = System.Windows.VerticalAlignment.Center,


                Opacity = 1.0,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };
            // The second buffer starts fully transparent so only _image1 can be seen before the
            // first transition; being added later, it draws above _image1.
            _image2 = new Image
            {
                Stretch = Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Opacity = 0.0,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };

            // High-quality scaling smooths photos that Stretch.Uniform shrinks far below their own
            // resolution.
            RenderOptions.SetBitmapScalingMode(_image1, BitmapScalingMode.HighQuality);
            RenderOptions.SetBitmapScalingMode(_image2, BitmapScalingMode.HighQuality);

            // Both images are added before the overlays, so in the Canvas's default child order
            // the clock and weather boxes draw on top of the photos.
            canvas.Children.Add(_image1);
            canvas.Children.Add(_image2);

            // Simple letterbox masks: guaranteed zero seams (no math rounding issues).
            _maskTop = new Rectangle { Fill = Brushes.Black };
            _maskBottom = new Rectangle { Fill = Brushes.Black };
            _maskLeft = new Rectangle { Fill = Brushes.Black };
            _maskRight = new Rectangle { Fill = Brushes.Black };

            canvas.Children.Add(_maskTop);
            canvas.Children.Add(_maskBottom);
            canvas.Children.Add(_maskLeft);
            canvas.Children.Add(_maskRight);

            Panel.SetZIndex(_maskTop, 10000);
            Panel.SetZIndex(_maskBottom, 10000);
            Panel.SetZIndex(_maskLeft, 10000);
            Panel.SetZIndex(_maskRight, 10000);

            // Gives both images the full canvas size so that Stretch.Uniform and center alignment
            // letterbox each photo within the whole monitor. It returns early while the canvas has
            // no size, so the direct call below usually does nothing and the SizeChanged handler
            // does the real sizing.
            void FitImagesToCanvas()
            {
                // Auto-fit: fill the entire monitor canvas.
                // Do NOT position via Canvas.Left/Top while width/height are explicitly set,
                // otherwise the image stays at the left edge and pushes the crop to the right.
                var w = canvas.ActualWidth;
                var h = canvas.ActualHeight;
                if (w <= 0 || h <= 0) return;

                _image1.Width = w;
                _image1.Height = h;
                _image2.Width = w;
                _image2.Height = h;
            }

            canvas.SizeChanged += (s, e) => FitImagesToCanvas();
            FitImagesToCanvas();


            // Clock overlay
            if (_settings.ShowClock)
            {
                // Clock and weather share the same overlay font family and size settings.
                _clockText = new TextBlock
                {
                    Foreground = Brushes.White,
                    FontFamily = new FontFamily(_settings.OverlayFontFamily),
                    FontSize = _settings.OverlayFontSize,
                };

                // Alpha 120 of 255 gives a half-transparent black box, so white text stays
                // readable over bright photos.
                _clockBorder = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8),
                    Child = _clockText
                };
                canvas.Children.Add(_clockBorder);
                // The margin of 24 is the gap between the box and the chosen corner of the canvas;
                // nothing is laid out yet, so PositionOverlay defers to the element's Loaded
                // event.
                PositionOverlay(_clockBorder, _settings.ClockPosition, 24);

                // After window layout completes, reposition using ActualWidth/ActualHeight.
                Loaded += (s, e) => RepositionOverlay(_clockBorder, _settings.ClockPosition, 24);
                SizeChanged += (s, e) => RepositionOverlay(_clockBorder, _settings.ClockPosition, 24);
                // Repositioning on the box's own size change keeps a right- or bottom-anchored
                // clock flush with its corner when the text width changes, for example from 11:11
                // to 20:08 in a proportional font.
                _clockBorder.SizeChanged += (s, e) => RepositionOverlay(_clockBorder, _settings.ClockPosition, 24);

                // Ticks every second although only minutes are shown, so the display changes at
                // most one second after the minute turns over.
                var clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                clockTimer.Tick += (s, e) => UpdateClock();
                clockTimer.Start();
                // Stopping the timer on Closed ends the per-second updates once the window is
                // gone.
                Closed += (s, e) => clockTimer.Stop();
                UpdateClock();
            }

            // Weather overlay (now with optional icon)
            if (_settings.ShowWeather)
            {
                _weatherText = new TextBlock
                {
                    Foreground = Brushes.White,
                    FontFamily = new FontFamily(_settings.OverlayFontFamily),
                    FontSize = _settings.OverlayFontSize,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };

                // The icon stays collapsed until an icon image has been downloaded; the right
                // margin of 8 separates it from the text.
                _weatherIcon = new Image
                {
                    Width = 36,
                    Height = 36,
                    Margin = new Thickness(0, 0, 8, 0),
                    Visibility = Visibility.Collapsed,
                    Stretch = Stretch.Uniform
                };

                // A horizontal stack puts the icon to the left of the text, both centered
                // vertically.
                _weatherStack = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                _weatherStack.Children.Add(_weatherIcon);
                _weatherStack.Children.Add(_weatherText);

                _weatherBorder = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8),
                    Child = _weatherStack
                };
                canvas.Children.Add(_weatherBorder);

                // Hide until content is computed
                _weatherBorder.Visibility = Visibility.Collapsed;

                _weatherText.Text = "Lade Wetter…";
                _weatherBorder.Visibility = Visibility.Visible;


                // The same margin and deferred placement as the clock, using the weather corner
                // setting.
                PositionOverlay(_weatherBorder, _settings.WeatherPosition, 24);

                // Reposition after window layout completes (otherwise ActualWidth/ActualHeight can be 0).
                Loaded += (s, e) => RepositionOverlay(_weatherBorder, _settings.WeatherPosition, 24);
                SizeChanged += (s, e) => RepositionOverlay(_weatherBorder, _settings.WeatherPosition, 24);
                _weatherBorder.SizeChanged += (s, e) => RepositionOverlay(_weatherBorder, _settings.WeatherPosition, 24);

                // Regular refresh every WeatherRefreshMinutes; the Closed handler below stops it
                // together with the window.
                var wTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(_settings.WeatherRefreshMinutes) };
                // The handler is an async event lambda, so it relies on UpdateWeather catching its
                // own errors.
                wTimer.Tick += async (s, e) => await UpdateWeather();
                wTimer.Start();
                Closed += (s, e) => wTimer.Stop();

                // Safety net: if the window repositions/repaints after startup,
                // re-run the weather update once. Negligible cost (<=1 call) but makes the
                // weather module self-healing regardless of timing issues.
                var wKick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
                // One-shot timer: it stops itself before its single update, so it never fires a
                // second time.
                wKick.Tick += async (s, e) =>
                {
                    wKick.Stop();
                    if (_settings.ShowWeather) await UpdateWeather();
                };
                wKick.Start();

                // First update (fire and forget; we also re-run after the window is fully rendered).
                _ = UpdateWeather();

                // Extra deterministic kick: once the dispatcher has finished loading, update again.
                Dispatcher.BeginInvoke(new Func<Task>(async () =>
                {
                    try { await UpdateWeather(); } catch { }
                }), System.Windows.Threading.DispatcherPriority.Loaded);

                // Deterministic kick once the window is actually shown.
                ContentRendered += async (s, e) =>
                {
                    try
                    {
                        // Waits a quarter second after the first frame is rendered before fetching
                        // again.
                        await Task.Delay(250);
                        if (_settings.ShowWeather) await UpdateWeather();
                    }
                    catch { }
                };

                // Some WPF paths need a kick after Loaded as well (e.g. when overlays are added
                // while the window is being constructed). This is cheap and prevents "starts after 2-3 min" issues.
                Loaded += async (s, e) =>
                {
                    try
                    {
                        // The ShowWeather check is repeated because the settings object is shared
                        // and may change before this handler runs.
                        if (_settings.ShowWeather) await UpdateWeather();
                    }
                    catch { }
                };
            }

            // Fotos laden
            LoadPhotos();

            // Timer für Diashow
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(_settings.DisplaySeconds)
            };
            // Each tick advances one photo; the direct call below shows the first photo
            // immediately instead of after the first full interval.
            _timer.Tick += (s, e) => ShowNextPhoto();
            _timer.Start();
            Closed += (s, e) => _timer.Stop();

            // Erste Anzeige
            ShowNextPhoto();

            // Rückkehr zu Einstellungen: Escape oder Linksklick
            KeyDown += (s, e) =>
            {
                // Escape creates a new MainWindow and closes this one; the Closed handlers then
                // stop the slideshow, clock and weather timers.
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    var wnd = new MainWindow();
                    wnd.Show();
                    Close();
                }
            };
            MouseDown += (s, e) =>
            {
                // Only the left button leaves the slideshow; other buttons are ignored.
                if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                {
                    var wnd = new MainWindow();
                    wnd.Show();
                    Close();
                }
            };
            // The window must be focusable and focused for KeyDown to receive Escape without a
            // click first.
            Focusable = true;
            Focus();

            // Reposition overlays after the window is actually loaded (including DPI/screen settling).
            Loaded += (s, e) =>
            {
                // Each border exists only when its feature is enabled, hence the null checks.
                if (_clockBorder != null) RepositionOverlay(_clockBorder, _settings.ClockPosition, 24);
                if (_weatherBorder != null) RepositionOverlay(_weatherBorder, _settings.WeatherPosition, 24);
            };
            SizeChanged += (s, e) =>
            {
                if (_clockBorder != null) RepositionOverlay(_clockBorder, _settings.ClockPosition, 24);
                if (_weatherBorder != null) RepositionOverlay(_weatherBorder, _settings.WeatherPosition, 24);
            };

            // First layout pass (especially for elements whose Parent canvas size settles later)
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_clockBorder != null) RepositionOverlay(_clockBorder, _settings.ClockPosition, 24);
                if (_weatherBorder != null) RepositionOverlay(_weatherBorder, _settings.WeatherPosition, 24);
            }), System.Windows.Threading.DispatcherPriority.Loaded);

            // Reposition overlays after layout updates
            SizeChanged += (ss, ee) =>
            {
                if (_clockBorder != null) RepositionOverlay(_clockBorder, _settings.ClockPosition, 24);
                if (_weatherBorder != null) RepositionOverlay(_weatherBorder, _settings.WeatherPosition, 24);
            };
        }

        // Clock: HH:mm
        private void UpdateClock()
        {
            // Returns when the clock overlay was never created, which is the case when ShowClock
            // is off.
            if (_clockText == null) return;
            // 24-hour hours and minutes in the current culture, e.g. 21:05.
            _clockText.Text = DateTime.Now.ToString("HH:mm");
            // The new text can change the box width, so the box is re-anchored to its corner.
            RepositionOverlay(_clockBorder, _settings.ClockPosition, 24);
        }

        // Weather fetch and parse using OpenWeatherMap
        // Safe fallback: a disabled/uninitialized weather module must never crash the slideshow.
        private static string SanitizeApiKey(string? raw)
        {
            // Null and empty input both give an empty string.
            if (string.IsNullOrEmpty(raw)) return "";

            // Entferne ggf. mitgeklebte Anführungszeichen/Space und unsichtbare Zeichen (z.B. ZWSP)
            var cleaned = new string(raw.Where(ch =>
                !char.IsWhiteSpace(ch) && ch != '\u200B' && ch != '\uFEFF'
            ).ToArray());

            return cleaned.Trim('"', '\'', ' ');
        }

        /// <summary>
        /// Checks the settings with one request and returns a status text for display instead of
        /// throwing; it uses the same URL builder as the slideshow.
        /// </summary>
        public static async Task<string> TestWeatherOnce(AppSettings s)
        {
            try
            {
                // Only the raw key is checked here; BuildWeatherUrl sanitizes it before use.
                if (string.IsNullOrWhiteSpace(s.WeatherApiKey)) return "Kein API-Key angegeben.";

                var url = BuildWeatherUrl(s);
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                using var res = await _http.SendAsync(req);
                var body = await res.Content.ReadAsStringAsync();

                if (!res.IsSuccessStatusCode)
                {
                    string msg = body;
                    try
                    {
                        // When the error body is JSON with a message field, that message is shown;
                        // otherwise parsing throws, the empty catch keeps the raw body, and the
                        // result reads like "Fehler 401: <message>".
                        using var errDoc = JsonDocument.Parse(body);
                        msg = errDoc.RootElement.TryGetProperty("message", out var m)
                            ? m.GetString() ?? body
                            : body;
                    }
                    catch { }
                    return $"Fehler {(int)res.StatusCode}: {msg}";
                }

                return "API OK.";
            }
            catch (Exception ex)
            {
                // Network failures and timeouts land here and come back as text rather than as an
                // exception.
                return "Fehler: " + ex.Message;
            }
        }

        /// <summary>
        /// The query mode picks the first parameter: id for CityId, lat/lon for LatLon, and q for
        /// every other mode. A LatLon setting of 52.5, 13.4 with metric units gives
        /// .../weather?lat=52.5&amp;lon=13.4&amp;appid=KEY&amp;units=metric&amp;lang=de.
        /// </summary>
        private static string BuildWeatherUrl(AppSettings s)
        {
            string baseUrl = "https://api.openweathermap.org/data/2.5/weather";
            string key = Uri.EscapeDataString(SanitizeApiKey(s.WeatherApiKey));

            string query = baseUrl;
            switch (s.WeatherMode)
            {
                case WeatherQueryMode.CityId:
                    // A null city id becomes an empty parameter value.
                    query += $"?id={Uri.EscapeDataString(s.WeatherCityId ?? "")}";
                    break;
                case WeatherQueryMode.LatLon:
                    // Invariant culture keeps a decimal point, so a German culture cannot turn
                    // 52.5 into 52,5 inside the URL.
                    query += $"?lat={s.WeatherLat.ToString(System.Globalization.CultureInfo.InvariantCulture)}&lon={s.WeatherLon.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                    break;
                default:
                    // q=City
                    query += $"?q={Uri.EscapeDataString(s.WeatherCityQuery ?? "")}";
                    break;
            }

            // The escaped, sanitized key, the unit setting as given and German descriptions are
            // appended to every mode.
            query += $"&appid={key}&units={s.WeatherUnits}&lang=de";
            return query;
        }

        // Fallback that avoids OpenWeather when the key is rejected, using Open‑Meteo if you have lat/lon.
        private static async Task<string?> TryOpenMeteoFallback(double lat, double lon, string weatherUnits)
        {
            // Open-Meteo: temperature_2m
            string tempUnit = weatherUnits == "imperial" ? "fahrenheit" : "celsius";
            // Every unit setting other than "imperial" asks for Celsius.
            string url = $"https://api.open-meteo.com/v1/forecast?latitude={lat.ToString(System.Globalization.CultureInfo.InvariantCulture)}&longitude={lon.ToString(System.Globalization.CultureInfo.InvariantCulture)}&current=temperature_2m&temperature_unit={tempUnit}";

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            using var res = await _http.SendAsync(req);
            // Returns null on a non-success status or on missing fields; network and JSON errors
            // are not caught here and propagate to the caller.
            if (!res.IsSuccessStatusCode) return null;

            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            if (!doc.RootElement.TryGetProperty("current", out var cur)) return null;
            if (!cur.TryGetProperty("temperature_2m", out var tEl)) return null;

            double t = tEl.GetDouble();
            string unitSym = weatherUnits == "imperial" ? "°F" : "°C";
            // Math.Round uses banker's rounding by default: 21.6 gives 22 and 20.5 gives 20, e.g.
            // "Temperatur: 22°C".
            return $"Temperatur: {Math.Round(t)}{unitSym}";
        }

        /// <summary>
        /// Called from dispatcher events, so after each await it resumes on the UI thread and can
        /// set control properties directly.
        /// </summary>
        private async Task UpdateWeather()
        {
            try
            {
                // When weather is off or no key is set, the box is hidden and no request is made.
                if (!_settings.ShowWeather)
                {
                    if (_weatherBorder != null)
                        _weatherBorder.Visibility = Visibility.Collapsed;
                    return;
                }

                if (string.IsNullOrWhiteSpace(_settings.WeatherApiKey))
                {
                    if (_weatherBorder != null)
                        _weatherBorder.Visibility = Visibility.Collapsed;
                    return;
                }

                // Sanitize cached key too (prevents invalid appid after upgrades / legacy settings).
                _settings.WeatherApiKey = SanitizeApiKey(_settings.WeatherApiKey);

                var url = BuildWeatherUrl(_settings);

                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                using var res = await _http.SendAsync(req);
                string body = await res.Content.ReadAsStringAsync();

                // On a non-success status the response body is used as the error text unless it
                // holds a JSON message field.
                if (!res.IsSuccessStatusCode)
                {
                    // Try to parse OpenWeather error message.
                    string msg = body;
                    try
                    {
                        using var errDoc = JsonDocument.Parse(body);
                        if (errDoc.RootElement.TryGetProperty("message", out var me))
                            msg = me.GetString() ?? body;
                    }
                    catch { /* ignore */ }

                    // OpenWeather may answer 401 when the key is rejected. If lat/lon are set,
                    // Open‑Meteo is tried as a key‑free fallback.
                    if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized &&
                        _settings.WeatherMode == WeatherQueryMode.LatLon)
                    {
                        // Only reachable when OpenWeather denies the key; Open‑Meteo is key‑free.
                        var alt = await TryOpenMeteoFallback(_settings.WeatherLat, _settings.WeatherLon, _settings.WeatherUnits);
                        if (alt != null)
                        {
                            _weatherBorder.Visibility = Visibility.Visible;
                            // Coordinates are formatted with up to four decimals in the current
                            // culture, e.g. 52.520008 becomes 52.52 (or 52,52 under a German
                            // culture).
                            _weatherText.Text = $"(Fallback) {_settings.WeatherLat:0.####},{_settings.WeatherLon:0.####} — {alt}";
                            _weatherIcon.Source = null;
                            _weatherIcon.Visibility = Visibility.Collapsed;
                            RepositionOverlay(_weatherBorder, _settings.WeatherPosition, 24);
                            return;
                        }
                    }

                    _weatherBorder.Visibility = Visibility.Visible;
                    _weatherText.Text = $"Wetterfehler: {(int)res.StatusCode} - {msg}";
                    _weatherIcon.Source = null;
                    _weatherIcon.Visibility = Visibility.Collapsed;
                    RepositionOverlay(_weatherBorder, _settings.WeatherPosition, 24);
                    return;
                }

                // GetProperty throws when a field is missing and weatherArr[0] throws on an empty
                // array; the outer catch turns both into "Wetter: keine Daten".
                using var doc = JsonDocument.Parse(body);
                var main = doc.RootElement.GetProperty("main");
                var temp = main.GetProperty("temp").GetDouble();

                var weatherArr = doc.RootElement.GetProperty("weather");
                var cond = weatherArr[0].GetProperty("description").GetString() ?? "";

                // GetString returns null only for a JSON null name; then CityName mode falls back
                // to the configured query and the other modes to an empty string.
                var cityName = doc.RootElement.GetProperty("name").GetString() ?? (_settings.WeatherMode == WeatherQueryMode.CityName ? _settings.WeatherCityQuery : "");

                string unit = _settings.WeatherUnits == "imperial" ? "°F" : "°C";

                // Wetter-Icon (OpenWeatherMap)
                try
                {
                    // A null icon code falls back to "01d".
                    var icon = weatherArr[0].GetProperty("icon").GetString() ?? "01d";
                    var iconUrl = $"https://openweathermap.org/img/wn/{icon}@2x.png";

                    // Load as a stream and freeze so WPF can cache reliably across threads.
                    var iconBytes = await _http.GetByteArrayAsync(iconUrl);

                    var bmp = new BitmapImage();
                    using (var ms = new MemoryStream(iconBytes))
                    {
                        bmp.BeginInit();
                        bmp.StreamSource = ms;
                        // OnLoad decodes the whole image during EndInit, so the MemoryStream can
                        // be disposed when the using block ends; Freeze then makes the bitmap
                        // unchangeable.
                        bmp.CacheOption = BitmapCacheOption.OnLoad; // safe after stream lifetime
                        bmp.EndInit();
                        bmp.Freeze();
                    }

                    _weatherIcon.Source = bmp;
                    _weatherIcon.Visibility = Visibility.Visible;
                }
                catch
                {
                    _weatherIcon.Source = null;
                    _weatherIcon.Visibility = Visibility.Collapsed;
                }


                // The box is shown only after the icon attempt, so icon and text appear together.
                _weatherBorder.Visibility = Visibility.Visible;

                // Wenn Icon vorhanden ist, Emoji weglassen
                var prefix = (_weatherIcon != null && _weatherIcon.Visibility == Visibility.Visible)
                    ? ""
                    : EmojiForDescription(cond) + " ";

                // Trim removes the stray space left when the emoji prefix or the city is empty.
                _weatherText.Text = $"{prefix}{cityName}: {Math.Round(temp)}{unit}".Trim();
                RepositionOverlay(_weatherBorder, _settings.WeatherPosition, 24);
            }
            catch
            {
                _weatherBorder.Visibility = Visibility.Visible;
                _weatherText.Text = "Wetter: keine Daten";
                _weatherIcon.Source = null;
                _weatherIcon.Visibility = Visibility.Collapsed;
                RepositionOverlay(_weatherBorder, _settings.WeatherPosition, 24);
            }
        }

        /// <summary>
        /// The rules are checked in order and the first match wins, so "gewitter mit regen"
        /// contains "regen" and gets the rain symbol before the thunder rule is reached.
        /// </summary>
        private static string EmojiForDescription(string condition)
        {
            if (string.IsNullOrWhiteSpace(condition)) return "❓";
            // Lower-casing with the invariant culture lets one spelling of each term match any
            // capitalization.
            var key = condition.ToLowerInvariant();

            // OpenWeather-Beschreibungen (de) enthalten deutsche Begriffe; (en) und manchmal englische
            if (key.Contains("clear") || key.Contains("sun") || key.Contains("klar") || key.Contains("sonnig")) return "☀️";
            if (key.Contains("cloud") || key.Contains("wolken") || key.Contains("wolkig") || key.Contains("bewölkt") || key.Contains("bedeckt") || key.Contains("überwiegend bewölkt")) return "☁️";
            if (key.Contains("rain") || key.Contains("drizzle") || key.Contains("regen") || key.Contains("schauer") || key.Contains("niesel")) return "🌧️";
            if (key.Contains("thunder") || key.Contains("storm") || key.Contains("gewitter") || key.Contains("sturm")) return "⛈️";
            if (key.Contains("snow") || key.Contains("schnee") || key.Contains("graupel")) return "❄️";
            if (key.Contains("fog") || key.Contains("mist") || key.Contains("haze") || key.Contains("nebel") || key.Contains("dunst")) return "🌫️";

            // Fallback: neutrales Fragezeichen
            return "❓";
        }

        private void LoadPhotos()
        {
            // A missing or null folder leaves an empty list, and ShowNextPhoto then shows nothing.
            if (!Directory.Exists(_settings.PhotoFolder))
            {
                _photos = new List<string>();
                return;
            }

            // Files are kept in the order the file system lists them, matched by case-insensitive
            // extension; IgnoreInaccessible skips folders that cannot be read, and
            // AttributesToSkip = 0 also includes hidden and system files.
            _photos = Directory.EnumerateFiles(
                _settings.PhotoFolder, "*.*",
                new EnumerationOptions { RecurseSubdirectories = _settings.Recursive, IgnoreInaccessible = true, AttributesToSkip = 0 })
                .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                         || f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
                         || f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                         || f.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase)
                         || f.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The list is new, so the slideshow starts again from its first entry.
            _index = 0;
        }

        private void ShowNextPhoto()
        {
            // With no photos the timer keeps ticking, but each tick returns here.
            if (_photos.Count == 0) return;

            var path = _photos[_index];
            // The index moves on before the load, so a broken file is skipped: this tick shows
            // nothing new and the next tick tries the following file.
            _index = (_index + 1) % _photos.Count;

            var bmp = new BitmapImage();
            try
            {
                bmp.BeginInit();
                bmp.UriSource = new Uri(path);
                // OnLoad decodes the whole file during EndInit, so the file is not held open, and
                // decoding errors surface inside this try.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
            }
            catch { return; } // defektes oder gesperrtes Bild überspringen

            // The incoming photo always goes into the hidden buffer, never into the one on screen.
            var target = _showing1 ? _image2 : _image1;
            target.Source = bmp;

            // Every value other than "Fade" uses the slide transition.
            if (_settings.Transition == "Fade")
            {
                // Both one-second animations run together, and each holds its end value once
                // finished.
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(1));
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(1));

                target.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                (_showing1 ? _image1 : _image2).BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
            else // "Slide"
            {
                var canvas = (Canvas)Content;

                Image current = _showing1 ? _image1 : _image2;
                Image incoming = target;

                // Falls back to a width of 1920 while the canvas has not been measured yet.
                double w = canvas.ActualWidth <= 0 ? 1920 : canvas.ActualWidth;

                // With w = 1920 the incoming image moves from x 1920 to 0 while the current one
                // moves from 0 to -1920, both over one second with ease-out.
                incoming.RenderTransform = new TranslateTransform(w, 0);
                current.RenderTransform = new TranslateTransform(0, 0);

                var slideIn = new DoubleAnimation(w, 0, TimeSpan.FromSeconds(1)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                var slideOut = new DoubleAnimation(0, -w, TimeSpan.FromSeconds(1)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };

                // Once the slide ends, both transforms are removed so each image sits at the
                // origin again, and the outgoing image is hidden by opacity 0.
                slideOut.Completed += (s, e) =>
                {
                    incoming.RenderTransform = null;
                    current.RenderTransform = null;
                    current.Opacity = 0.0;
                };

                // Animate TranslateTransform.X directly (no TransformAnimation unsupported class).
                ((TranslateTransform)incoming.RenderTransform).BeginAnimation(TranslateTransform.XProperty, slideIn);
                ((TranslateTransform)current.RenderTransform).BeginAnimation(TranslateTransform.XProperty, slideOut);

                // Ensure visible while sliding
                incoming.Opacity = 1.0;
                current.Opacity = 1.0;
            }

            // Flipped last, so the image just filled counts as the visible one on the next tick.
            _showing1 = !_showing1;
        }

        // ---- Helpers ----------------------------------------------------
        private void PositionOverlay(FrameworkElement el, OverlayPosition pos, double margin)
        {
            // A null element is ignored.
            if (el == null) return;

            // Wait until the framework element is loaded so ActualWidth/ActualHeight are available.
            if (el.IsLoaded)
            {
                RepositionOverlay(el, pos, margin);
            }
            else
            {
                // The handler stays attached, so the element is repositioned each time it is
                // loaded again.
                el.Loaded += (s, e) => RepositionOverlay(el, pos, margin);
            }
        }

        /// <summary>
        /// Places an overlay at the chosen corner with the given margin, using laid-out sizes. For
        /// a 1920x1080 canvas, a 200x60 box and a margin of 24, BottomRight gives left 1920-200-24
        /// = 1696 and top 1080-60-24 = 996. Values below zero are clamped to 0, and an unlisted
        /// position keeps the top-left default.
        /// </summary>
        private void RepositionOverlay(FrameworkElement el, OverlayPosition pos, double margin)
        {
            // Overlays are direct children of the Canvas.
            var parent = el?.Parent as Canvas;
            if (parent == null) return;

            var parentW = parent.ActualWidth;
            var parentH = parent.ActualHeight;

            // If we haven't been laid out yet, do nothing (caller will re-run after Loaded).
            if (parentW <= 0 || parentH <= 0 || el.ActualWidth <= 0 || el.ActualHeight <= 0)
                return;

            double left = margin, top = margin;

            switch (pos)
            {
                case OverlayPosition.TopLeft:
                    left = margin; top = margin;
                    break;
                case OverlayPosition.TopRight:
                    left = Math.Max(0, parentW - el.ActualWidth - margin);
                    top = margin;
                    break;
                case OverlayPosition.BottomLeft:
                    left = margin;
                    top = Math.Max(0, parentH - el.ActualHeight - margin);
                    break;
                case OverlayPosition.BottomRight:
                    left = Math.Max(0, parentW - el.ActualWidth - margin);
                    top = Math.Max(0, parentH - el.ActualHeight - margin);
                    break;
            }

            Canvas.SetLeft(el, left);
            Canvas.SetTop(el, top);
        }

        private static void ShowSettingsSingleton()
        {
            // Reuse existing settings window (avoid opening multiple on ESC).
            foreach (Window w in Application.Current.Windows)
            {
                if (w is MainWindow mw)
                {
                    if (!mw.IsVisible) mw.Show();
                    mw.Activate();
                    mw.Focus();
                    return;
                }
            }

            var newMw = new MainWindow();
            newMw.Show();
        }

    }
}
