/*
 * Builds and runs the settings window that edits one shared AppSettings object before a slideshow
 * starts. The constructor first fills _settings from settings.json beside the executable, and then
 * BuildUI creates every control, seeding each one from those values. SaveSettings copies the
 * controls back into _settings and writes the whole object as indented JSON. It runs before the
 * weather test and before the slideshow is opened, and again whenever an overscan box loses focus
 * with a valid integer. The font family and font size controls also write into _settings as soon
 * as they change, so those two values can differ from the saved file until the next save.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Text.Json;
using System.Windows.Media;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Net.Http;

namespace PhotoPresenter
{
    /// <summary>
    /// Settings window built entirely in code, with no markup; every input control is kept in a
    /// field so SaveSettings can read it back later.
    /// </summary>
    public class MainWindow : Window
    {
        private TextBox _folderBox;
        private ComboBox _transitionCombo;
        private ComboBox _monitorCombo;
        private Slider _secondsSlider;
        private CheckBox _clockCheck;
        private ComboBox _clockPosCombo;
        private CheckBox _weatherCheck;
        private TextBox _weatherCityBox;
        private ComboBox _weatherUnitsCombo;
        private Slider _weatherRefreshSlider;
        private ComboBox _weatherPosCombo;
        private ComboBox _weatherModeCombo;
        private TextBox _weatherCityIdBox;
        private TextBox _weatherLatBox;
        private TextBox _weatherLonBox;
        private PasswordBox _weatherKeyBox;
        private TextBox _weatherKeyPlainBox;
        private ComboBox _fontBox;
        private Slider _fontSizeSlider;
        private TextBox _overscanTopBox;
        private TextBox _overscanBottomBox;
        /// <summary>
        /// Starts as defaults but is replaced by LoadSettings; the same instance is later handed to
        /// the slideshow and to the weather test.
        /// </summary>
        private AppSettings _settings = new AppSettings();
        /// <summary>
        /// LoadSettings must run before BuildUI, because every control takes its initial value from
        /// _settings as it is created.
        /// </summary>
        public MainWindow()
        {
            LoadSettings();
            BuildUI();
        }
        /// <summary>
        /// Empties the given panel and then rebuilds the whole window. BuildUI makes its own new
        /// panel and replaces Content, so the argument is only cleared, and all controls are
        /// recreated from _settings, which drops any edit not yet copied into it.
        /// </summary>
        private void BuildSettingsPanel(StackPanel panel)
        {
            panel.Children.Clear();
            BuildUI();
        }

        /// <summary>
        /// Lays out one vertical StackPanel inside a ScrollViewer, one labelled row per setting,
        /// then the weather block and the start button, and finally sets that ScrollViewer as the
        /// window content.
        /// </summary>
        private void BuildUI()
        {
            Title = "PhotoPresenter Settings";
            Width = 640;
            Height = 680;

            var scroll = new ScrollViewer();
            var panel = new StackPanel { Margin = new Thickness(12) };
            scroll.Content = panel;

            // Versions-Header (Version aus Assembly)
            string version;
            // The file version of the assembly is preferred, then the assembly's own version, then
            // "?"; any exception while reading them also leaves "?".
            try
            {
                var asm = typeof(Program).Assembly;
                version = FileVersionInfo.GetVersionInfo(asm.Location).FileVersion
                          ?? asm.GetName().Version?.ToString() ?? "?";
            }
            catch { version = "?"; }
            panel.Children.Add(new TextBlock
            {
                Text = "Contoso Tools – v" + version,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 0, 8),
                Foreground = System.Windows.Media.Brushes.Gray,
                FontSize = 12
            });

            // Folder
            var folderStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            folderStack.Children.Add(new TextBlock { Text = "Photo folder:", Width = 160, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            _folderBox = new TextBox { MinWidth = 320, Text = _settings.PhotoFolder };
            var browseBtn = new Button { Content = "...", Margin = new Thickness(4, 0, 0, 0) };
            // The WinForms folder dialog is disposed after use, and only an OK result overwrites
            // the folder text, so cancelling keeps the current path.
            browseBtn.Click += (s, e) =>
            {
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
                {
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        _folderBox.Text = dlg.SelectedPath;
                }
            };
            folderStack.Children.Add(_folderBox);
            folderStack.Children.Add(browseBtn);
            panel.Children.Add(folderStack);

            // Seconds per photo (Slider)
            var secondsStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            secondsStack.Children.Add(new TextBlock { Text = "Display seconds:", Width = 160, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            // Snapping to ticks of 1 within 3..60 keeps the value whole; the label beside it and
            // SaveSettings both round it to an int.
            _secondsSlider = new Slider { Minimum = 3, Maximum = 60, Value = _settings.DisplaySeconds, Width = 240, TickFrequency = 1, IsSnapToTickEnabled = true };
            var sVal = new TextBlock { Width = 40, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            sVal.Text = _settings.DisplaySeconds.ToString();
            // This handler only refreshes the label; the seconds value reaches _settings in
            // SaveSettings.
            _secondsSlider.ValueChanged += (s, e) => sVal.Text = ((int)Math.Round(_secondsSlider.Value)).ToString();
            secondsStack.Children.Add(_secondsSlider);
            secondsStack.Children.Add(sVal);
            panel.Children.Add(secondsStack);

            // Font family
            var fontStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            fontStack.Children.Add(new TextBlock { Text = "Overlay Font:", Width = 160, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            _fontBox = new ComboBox
            {
                Width = 240,
                ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies,
                SelectedItem = new System.Windows.Media.FontFamily(_settings.OverlayFontFamily)
            };
            // Writes the family name into _settings at once; SaveSettings reads the combo again
            // and uses "Segoe UI" when no FontFamily is selected.
            _fontBox.SelectionChanged += (s, e) =>
            {
                if (_fontBox.SelectedItem is System.Windows.Media.FontFamily ff)
                    _settings.OverlayFontFamily = ff.Source;
            };
            fontStack.Children.Add(_fontBox);
            panel.Children.Add(fontStack);

            // Font size
            var fontSizeStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            fontSizeStack.Children.Add(new TextBlock { Text = "Overlay Font Size:", Width = 130, Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            // Ticks every 2 from a minimum of 10 give the steps 10, 12, … 80.
            _fontSizeSlider = new Slider { Minimum = 10, Maximum = 80, Value = _settings.OverlayFontSize, Width = 240, TickFrequency = 2, IsSnapToTickEnabled = true };
            var fontSizeVal = new TextBlock { Width = 40, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, Text = _settings.OverlayFontSize.ToString() };
            // Unlike the seconds slider, this updates _settings immediately, so the rounded size
            // is current even before a save.
            _fontSizeSlider.ValueChanged += (s, e) => { _settings.OverlayFontSize = Math.Round(_fontSizeSlider.Value); fontSizeVal.Text = _settings.OverlayFontSize.ToString(); };
            fontSizeStack.Children.Add(_fontSizeSlider);
            fontSizeStack.Children.Add(fontSizeVal);
            panel.Children.Add(fontSizeStack);

            // Overscan oben / unten
            panel.Children.Add(new TextBlock { Text = "Overscan oben (px):", Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0, 8, 0, 2) });
            _overscanTopBox = new TextBox { Text = _settings.OverscanTopPx.ToString(), MinWidth = 80, Margin = new Thickness(0, 0, 0, 8) };
            // Only text that parses as an int is stored, and it is saved at once; text such as
            // "12px" leaves the previous value in _settings and writes nothing. SaveSettings also
            // copies every other control into _settings at this point.
            _overscanTopBox.LostFocus += (s, e) => { if (int.TryParse(_overscanTopBox.Text, out int v)) { _settings.OverscanTopPx = v; SaveSettings(); } };
            panel.Children.Add(_overscanTopBox);
            panel.Children.Add(new TextBlock { Text = "Overscan unten (px):", Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0, 8, 0, 2) });
            _overscanBottomBox = new TextBox { Text = _settings.OverscanBottomPx.ToString(), MinWidth = 80, Margin = new Thickness(0, 0, 0, 8) };
            // Same rule as the top box: a valid integer is stored and the whole settings object is
            // saved; anything else is ignored.
            _overscanBottomBox.LostFocus += (s, e) => { if (int.TryParse(_overscanBottomBox.Text, out int v)) { _settings.OverscanBottomPx = v; SaveSettings(); } };
            panel.Children.Add(_overscanBottomBox);

            

            // Transition
            var transStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            transStack.Children.Add(new TextBlock { Text = "Transition:", Width = 160, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            // Selection works by string equality, so a saved transition other than "Fade" or
            // "Slide" shows no selection, and SaveSettings then stores "Fade".
            _transitionCombo = new ComboBox { MinWidth = 160, ItemsSource = new[] { "Fade", "Slide" }, SelectedItem = _settings.Transition };
            transStack.Children.Add(_transitionCombo);
            panel.Children.Add(transStack);

            // Target monitor (nummeriert + Hauptmonitor markiert)
            var monStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            monStack.Children.Add(new TextBlock { Text = "Ziel-Monitor:", Width = 160, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            // Each screen becomes an anonymous item whose label gives its index, a mark for the
            // primary screen and its size, e.g. "0: Primär, 1920x1080"; the combo shows Label
            // through DisplayMemberPath.
            var monitors = System.Windows.Forms.Screen.AllScreens
                .Select((sc, i) =>
                {
                    var b = sc.Bounds;
                    string label = $"{i}: {(sc.Primary ? "Primär, " : "")}{b.Width}x{b.Height}";
                    return new { Index = i, Label = label };
                }).ToList();
            // The saved index is clamped to the list: with two screens a stored 3 becomes Min(3,
            // 1) = 1, and a negative value becomes 0. SaveSettings stores the selected index back,
            // also floored at 0.
            _monitorCombo = new ComboBox { MinWidth = 240, ItemsSource = monitors, DisplayMemberPath = "Label", SelectedIndex = Math.Max(0, Math.Min(_settings.DisplayMonitorIndex, monitors.Count - 1)) };
            monStack.Children.Add(_monitorCombo);
            panel.Children.Add(monStack);

            // Clock
            _clockCheck = new CheckBox { Content = "Show Clock", IsChecked = _settings.ShowClock, Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(_clockCheck);
            var clockPosStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            clockPosStack.Children.Add(new TextBlock { Text = "Clock Position:", Width = 160, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            // The combo lists the enum values themselves, so SaveSettings can cast SelectedItem
            // straight back to OverlayPosition.
            _clockPosCombo = new ComboBox { MinWidth = 160, ItemsSource = Enum.GetValues(typeof(OverlayPosition)), SelectedItem = _settings.ClockPosition };
            clockPosStack.Children.Add(_clockPosCombo);
            panel.Children.Add(clockPosStack);

            // Weather
            _weatherCheck = new CheckBox { Content = "Show Weather", IsChecked = _settings.ShowWeather, Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(_weatherCheck);

            // Every weather option row below goes into this indented panel, which is added under
            // the weather checkbox.
            var weatherDetails = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };

            // API Key: Passwort-Maske + Sichtbarkeits-Umschalter
            var keyStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            keyStack.Children.Add(new TextBlock { Text = "API Key:", Width = 160, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            var keyRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The masked box and the plain box hold the same key; only one is visible at a time,
            // and the visible one counts as the current value.
            _weatherKeyBox = new PasswordBox { MinWidth = 240 };
            _weatherKeyPlainBox = new TextBox { MinWidth = 240, Visibility = Visibility.Collapsed };
            // A stored key is copied into both boxes so that either one shows it, whichever is
            // visible first.
            if (!string.IsNullOrEmpty(_settings.WeatherApiKey))
            {
                _weatherKeyBox.Password = _settings.WeatherApiKey;
                _weatherKeyPlainBox.Text = _settings.WeatherApiKey;
            }
            var eye = new Button { Content = "👁", Margin = new Thickness(6, 0, 0, 0) };
            // On each toggle the text is copied from the box being hidden into the box being
            // shown, so an edit made in either view survives the switch.
            eye.Click += (sEye, eEye) =>
            {
                if (_weatherKeyPlainBox.Visibility == Visibility.Collapsed)
                {
                    _weatherKeyPlainBox.Text = _weatherKeyBox.Password;
                    _weatherKeyPlainBox.Visibility = Visibility.Visible;
                    _weatherKeyBox.Visibility = Visibility.Collapsed;
                }
                else
                {
                    _weatherKeyBox.Password = _weatherKeyPlainBox.Text;
                    _weatherKeyPlainBox.Visibility = Visibility.Collapsed;
                    _weatherKeyBox.Visibility = Visibility.Visible;
                }
            };
            keyRow.Children.Add(_weatherKeyBox);
            keyRow.Children.Add(_weatherKeyPlainBox);
            keyRow.Children.Add(eye);
            keyStack.Children.Add(keyRow);
            weatherDetails.Children.Add(keyStack);

            // City name (richtet sich an Query-Modus)
            var cityRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            cityRow.Children.Add(new TextBlock { Text = "City Name:", Width = 160, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            _weatherCityBox = new TextBox { MinWidth = 200, Text = _settings.WeatherCityQuery };
            cityRow.Children.Add(_weatherCityBox);
            weatherDetails.Children.Add(cityRow);

            // Query-Modus
            var modeStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            modeStack.Children.Add(new TextBlock { Text = "Abfrage:", Width = 160, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            // The selected mode decides which of the three location rows is shown; UpdateModeRows
            // below applies it.
            _weatherModeCombo = new ComboBox
            {
                MinWidth = 160,
                ItemsSource = Enum.GetValues(typeof(WeatherQueryMode)),
                SelectedItem = _settings.WeatherMode
            };
            modeStack.Children.Add(_weatherModeCombo);
            weatherDetails.Children.Add(modeStack);

            // City ID
            var cityIdRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            cityIdRow.Children.Add(new TextBlock { Text = "City ID:", Width = 160, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            _weatherCityIdBox = new TextBox { MinWidth = 200, Text = _settings.WeatherCityId };
            cityIdRow.Children.Add(_weatherCityIdBox);
            weatherDetails.Children.Add(cityIdRow);

            // Lat/Lon
            var latlonRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            latlonRow.Children.Add(new TextBlock { Text = "Lat / Lon:", Width = 160, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            // Invariant culture writes a dot as the decimal separator, which the parse in
            // SaveSettings reads back unchanged.
            _weatherLatBox = new TextBox { MinWidth = 100, Text = _settings.WeatherLat.ToString(System.Globalization.CultureInfo.InvariantCulture) };
            _weatherLonBox = new TextBox { MinWidth = 100, Margin = new Thickness(6, 0, 0, 0), Text = _settings.WeatherLon.ToString(System.Globalization.CultureInfo.InvariantCulture) };
            latlonRow.Children.Add(_weatherLatBox);
            latlonRow.Children.Add(_weatherLonBox);
            weatherDetails.Children.Add(latlonRow);

            // Shows exactly the row for the chosen mode (city id, coordinates or city name) and
            // collapses the other two. It relies on the combo having a selection, because it casts
            // SelectedItem directly.
            void UpdateModeRows()
            {
                var m = (WeatherQueryMode)_weatherModeCombo.SelectedItem;
                cityIdRow.Visibility = (m == WeatherQueryMode.CityId)
                    ? Visibility.Visible : Visibility.Collapsed;
                latlonRow.Visibility = (m == WeatherQueryMode.LatLon)
                    ? Visibility.Visible : Visibility.Collapsed;
                cityRow.Visibility = (m == WeatherQueryMode.CityName)
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            _weatherModeCombo.SelectionChanged += (s, e) => UpdateModeRows();
            // Run once here so the first display already matches the saved mode, before any
            // selection change fires.
            UpdateModeRows();

            // Units
            var unitsRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            unitsRow.Children.Add(new TextBlock { Text = "Units:", Width = 160, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            // As with the transition, a saved unit other than "metric" or "imperial" shows no
            // selection, and SaveSettings then falls back to "metric".
            _weatherUnitsCombo = new ComboBox { MinWidth = 160, ItemsSource = new[] { "metric", "imperial" }, SelectedItem = _settings.WeatherUnits };
            unitsRow.Children.Add(_weatherUnitsCombo);
            weatherDetails.Children.Add(unitsRow);

            // Refresh in minutes (Slider)
            var refreshStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            refreshStack.Children.Add(new TextBlock { Text = "Refresh (min):", Width = 160, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            // Ticks every 5 within 5..120, so the refresh interval moves in five-minute steps;
            // SaveSettings rounds it to an int.
            _weatherRefreshSlider = new Slider { Minimum = 5, Maximum = 120, Value = _settings.WeatherRefreshMinutes, Width = 240, TickFrequency = 5, IsSnapToTickEnabled = true };
            var rVal = new TextBlock { Width = 40, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, Text = _settings.WeatherRefreshMinutes.ToString() };
            _weatherRefreshSlider.ValueChanged += (s, e) => rVal.Text = ((int)Math.Round(_weatherRefreshSlider.Value)).ToString();
            refreshStack.Children.Add(_weatherRefreshSlider);
            refreshStack.Children.Add(rVal);
            weatherDetails.Children.Add(refreshStack);

            // Position
            var posStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            posStack.Children.Add(new TextBlock { Text = "Position:", Width = 160, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            _weatherPosCombo = new ComboBox { MinWidth = 160, ItemsSource = Enum.GetValues(typeof(OverlayPosition)), SelectedItem = _settings.WeatherPosition };
            posStack.Children.Add(_weatherPosCombo);
            weatherDetails.Children.Add(posStack);

            // Test-Button: speichert und führt einen Wetter-Request aus
            var testStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            var testBtn = new Button { Content = "API testen", Padding = new Thickness(10, 4, 10, 4) };
            var testLabel = new TextBlock { Margin = new Thickness(10, 4, 0, 0) };
            // Saving first means the test sees exactly what the controls show, key and location
            // included; the label then receives the text returned by the test.
            testBtn.Click += async (sT, eT) =>
            {
                SaveSettings();
                testLabel.Text = await SlideshowWindow.TestWeatherOnce(_settings);
            };
            testStack.Children.Add(testBtn);
            testStack.Children.Add(testLabel);
            weatherDetails.Children.Add(testStack);

            panel.Children.Add(weatherDetails);
            // Start button
            var startBtn = new Button { Content = "Start Slideshow", Margin = new Thickness(0, 20, 0, 0), Padding = new Thickness(12, 6, 12, 6) };
            // Settings are saved before the slideshow window is created with the same object. The
            // new window is shown before this one closes, so a window stays open throughout, which
            // keeps running an application that shuts down when its last window closes.
            startBtn.Click += (s, e) =>
            {
                SaveSettings();
                var win = new SlideshowWindow(_settings);
                win.Show();
                Close();
            };
            panel.Children.Add(startBtn);

            Content = scroll;
        }

        /// <summary>
        /// Copies every control into _settings and then writes the whole object, so any field not
        /// read from a control keeps its value from loading or from change handlers (the overscan
        /// values, for example). The enum casts expect the clock position, weather position and
        /// weather mode combos each to have a selection.
        /// </summary>
        private void SaveSettings()
        {
            _settings.PhotoFolder = _folderBox.Text;
            _settings.DisplaySeconds = (int)Math.Round(_secondsSlider.Value);
            _settings.Transition = _transitionCombo.SelectedItem?.ToString() ?? "Fade";
            _settings.ShowClock = _clockCheck.IsChecked ?? false;
            _settings.ClockPosition = (OverlayPosition)_clockPosCombo.SelectedItem;
            _settings.ShowWeather = _weatherCheck.IsChecked ?? false;
            // The key is read from whichever box is visible, because the hidden one may be out of
            // date until the next toggle; surrounding spaces are trimmed.
            _settings.WeatherApiKey = (_weatherKeyPlainBox.Visibility == Visibility.Visible
                ? _weatherKeyPlainBox.Text
                : _weatherKeyBox.Password).Trim();
            _settings.WeatherCityQuery = _weatherCityBox.Text.Trim();
            _settings.WeatherUnits = _weatherUnitsCombo.SelectedItem?.ToString() ?? "metric";
            _settings.WeatherRefreshMinutes = (int)Math.Round(_weatherRefreshSlider.Value);
            _settings.WeatherPosition = (OverlayPosition)_weatherPosCombo.SelectedItem;
            _settings.WeatherMode = (WeatherQueryMode)_weatherModeCombo.SelectedItem;
            _settings.WeatherCityId = _weatherCityIdBox.Text.Trim();
            // Commas are turned into dots so "48,13" parses as 48.13 under invariant culture; text
            // that fails to parse leaves the out value at 0, which is then stored.
            double.TryParse(_weatherLatBox.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lat);
            double.TryParse(_weatherLonBox.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lon);
            _settings.WeatherLat = lat;
            _settings.WeatherLon = lon;
            // An unselected combo reports -1, which becomes 0 here.
            _settings.DisplayMonitorIndex = Math.Max(0, _monitorCombo.SelectedIndex);
            _settings.OverlayFontFamily = (_fontBox.SelectedItem as System.Windows.Media.FontFamily)?.Source ?? "Segoe UI";
            _settings.OverlayFontSize = Math.Round(_fontSizeSlider.Value);
            // The serialized file holds every public AppSettings value and is the one LoadSettings
            // reads at the next start.
            var json = JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true });
            try
            {
                // Written to the executable's base directory, the same path LoadSettings uses; a
                // failure is reported in a message box and the in-memory settings stay updated.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json"), json);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Einstellungen konnten nicht gespeichert werden: " + ex.Message);
            }
        }

        /// <summary>
        /// Any outcome leaves _settings non-null: a missing file, a file that deserializes to null,
        /// or any read or parse error all fall back to a fresh AppSettings, and errors are not
        /// reported.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    // A file whose JSON is the literal null deserializes to null, so the ?? keeps
                    // a usable default object.
                    _settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                }
                else
                {
                    _settings = new AppSettings();
                }
            }
            catch
            {
                // Swallowing the exception means a damaged settings.json only resets the window to
                // defaults, and the next save overwrites it.
                _settings = new AppSettings();
            }
        }
    }
}
