/*
 * Drives the launcher's main window. On load it reads the launcher configuration, fills the news
 * list from an RSS or Atom feed, and loads a rotating banner list. It then starts a five-second
 * server status poll and runs the updater, enabling the start button only once that step succeeds
 * or fails. Two DispatcherTimers on the UI thread share the banner fields and the status label, so
 * all of that state is touched from one thread. Buttons launch main.exe from the launcher's
 * folder, open configured URLs, and show overlay panels for game options (read and written through
 * RegManager) and for account registration (posted as JSON). Clicks on empty parts of the window
 * drag it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Xml.Linq;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace LauncherSolneRo
{
  public partial class MainWindow : Window
  {
    /// <summary>
    /// One banner line: the image and click URLs are already resolved against the index file's
    /// folder, and the caption is kept as written. ClickUrl is empty when the line had no second
    /// field.
    /// </summary>
    private readonly record struct BannerItem(string ImageUrl, string ClickUrl, string Caption);

    /// <summary>
    /// Null until MainWindow_Loaded runs, and handlers that need it return early while it is null.
    /// A failed load sets a default instance instead, so it is non-null after loading.
    /// </summary>
    private LauncherConfig? _config;
    private DispatcherTimer? _statusTimer;

    private DispatcherTimer? _bannerTimer;
    /// <summary>
    /// Replaced as a whole by LoadBannersAsync. An empty array means no banners, and every banner
    /// method checks the length before indexing.
    /// </summary>
    private BannerItem[] _banners = Array.Empty<BannerItem>();
    /// <summary>
    /// Advanced by the timer modulo the array length, so with three banners it cycles 0, 1, 2, 0.
    /// </summary>
    private int _bannerIndex = 0;
    /// <summary>
    /// Decoded, frozen bitmaps keyed by the resolved image URL. Entries are never removed, so a URL
    /// that loaded once is served from here afterwards.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> _bannerBitmapCache = new();
    /// <summary>
    /// Keeps crossfades from overlapping. It is set while ShowBannerAsync switches images and
    /// cleared in its finally block.
    /// </summary>
    private bool _bannerSwitchInProgress = false;

    // Mapas para Opciones
    private readonly Dictionary<string, int> _resMap = new() {
      ["640x480"] = 0,
      ["800x600"] = 1,
      ["1024x768"] = 2,
      ["1280x1024"] = 3,
      ["1366x768"] = 4,
      ["1440x900"] = 5,
      ["1600x900"] = 6,
      ["1680x1050"] = 7,
      ["1920x1080"] = 8
    };
    /// <summary>
    /// Maps display names in the language combo to the codes passed to RegManager.SetLanguage.
    /// OptionsButton_Click looks keys up by value here, as it does for resolutions.
    /// </summary>
    private readonly Dictionary<string, string> _langMap = new() {
      ["Inglés"] = "Eng",
      ["Español"] = "Spn",
      ["Portugués"] = "Por"
    };

    public MainWindow()
    {
      InitializeComponent();
      // Start-up work is deferred to the Loaded event so it runs after the window exists and can
      // paint.
      Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Starts a window drag only for left-button presses on the background. It walks up the visual
    /// tree from the clicked element, so clicks inside the banner or inside any button, text box,
    /// password box, combo box, scroll viewer or scroll bar keep their normal behaviour.
    /// </summary>
    private void Root_MouseDown(object sender, MouseButtonEventArgs e)
    {
      if (e.LeftButton != MouseButtonState.Pressed)
      {
        return;
      }

      // A source that is not a DependencyObject cannot be walked, so no drag starts.
      if (e.OriginalSource is not DependencyObject src)
      {
        return;
      }

      // No arrastrar si el click es sobre el banner
      if (IsDescendantOf(src, BannerHost)) return;

      // No arrastrar si el click es sobre controles interactivos
      if (FindAncestor<ButtonBase>(src) != null) return;
      if (FindAncestor<TextBoxBase>(src) != null) return;
      if (FindAncestor<PasswordBox>(src) != null) return;
      if (FindAncestor<ComboBox>(src) != null) return;
      if (FindAncestor<ScrollViewer>(src) != null) return;
      if (FindAncestor<ScrollBar>(src) != null) return;

      try
      {
        // DragMove throws when the left button is no longer down by the time it runs, and that
        // exception is swallowed.
        DragMove();
      }
      catch
      {
        // ignore
      }
    }

    /// <summary>
    /// The walk starts at start itself, so an element counts as its own descendant. A null target
    /// always gives false.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject start, DependencyObject target)
    {
      if (target == null) return false;

      for (DependencyObject? cur = start; cur != null; cur = VisualTreeHelper.GetParent(cur))
      {
        if (ReferenceEquals(cur, target)) return true;
      }
      return false;
    }

    /// <summary>
    /// Returns the nearest element of type T, including start itself, or null once the root is
    /// passed.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject start) where T : DependencyObject
    {
      for (DependencyObject? cur = start; cur != null; cur = VisualTreeHelper.GetParent(cur))
      {
        if (cur is T match) return match;
      }
      return null;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
      // Permitir que la ventana pinte antes de hacer trabajo pesado (evita sensación de "icono" / ventana muerta).
      await Task.Yield();

      // If loading fails, defaults are used and the message is shown, so _config is set for every
      // step below.
      try
      {
        _config = LauncherConfig.Load();
      }
      catch (Exception ex)
      {
        _config = new LauncherConfig();
        MessageBox.Show("No se pudo leer Config.bin. Se usarán valores por defecto.\n" + ex.Message, "Configuración");
      }

      // Estado inicial UI
      WindowModeCheck.IsChecked = RegManager.GetWindowMode();

      // Mientras no se verifique actualización, el botón de juego queda deshabilitado
      StartButton.IsEnabled = false;

      // News and banners load one after the other before any timer starts. Each method catches its
      // own errors, so a failing feed does not stop the later steps.
      await LoadNewsAsync();
      await LoadBannersAsync();
      SetupBannerTimer();

      // The timer starts first, and the explicit call shows a status right away instead of after
      // the first five-second tick.
      SetupStatusTimer();
      await UpdateStatusAsync();

      // Chequeo de actualización.
      try
      {
        // A Progress created here captures the UI synchronization context, so reports from the
        // updater run ApplyUpdateProgress on the UI thread.
        var progress = new Progress<UpdateProgress>(p => ApplyUpdateProgress(p));
        await Updater.CheckAndUpdateAsync(_config, progress);

        // Both the success path and the failure path end with the start button enabled.
        ApplyUpdateProgress(UpdateProgress.Completed);
        StartButton.IsEnabled = true;
      }
      catch (Exception ex)
      {
        // Si falla, seguimos con la versión actual.
        Logger.Exception(ex, "Updater.CheckAndUpdateAsync");
        // The failure text is pushed through the same progress display before the message box
        // appears.
        ApplyUpdateProgress(UpdateProgress.Failed(ex.Message));
        MessageBox.Show("No se pudo actualizar el launcher.\n" + ex.Message, "Error de actualización");
        StartButton.IsEnabled = true;
      }
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
      if (_config == null) return;

      // MainModule can be null, which gives an empty path. Its directory is then null and
      // AppContext.BaseDirectory is used instead.
      var baseDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName ?? "")
                    ?? AppContext.BaseDirectory;
      var clientExe = Path.Combine(baseDir, "main.exe");

      if (!File.Exists(clientExe))
      {
        MessageBox.Show(
            "No se encontró main.exe en la carpeta del cliente.\n" +
            "Asegúrate de estar ejecutando el launcher desde la carpeta del juego y verifica el nombre del main.exe.",
            "Ejecutable no encontrado");
        return;
      }

      try
      {
        // The executable is started directly, not through the shell, with the game folder as its
        // working directory.
        var si = new ProcessStartInfo
        {
          FileName = clientExe,
          WorkingDirectory = baseDir,
          UseShellExecute = false
        };

        var proc = Process.Start(si);
        if (proc != null)
        {
          // Detectar cierre del cliente para restaurar el launcher.
          try
          {
            // Exited fires only with EnableRaisingEvents set, and it is raised off the UI thread.
            // Dispatcher.Invoke is therefore needed to restore and activate the window.
            proc.EnableRaisingEvents = true;
            proc.Exited += (_, __) =>
            {
              try
              {
                Dispatcher.Invoke(() =>
                {
                  WindowState = WindowState.Normal;
                  try { Activate(); } catch { /* ignore */ }
                });
              }
              catch
              {
                // ignore
              }
            };
          }
          catch
          {
            // ignore
          }
        }

        // No cerramos el launcher; lo minimizamos.
        WindowState = WindowState.Minimized;
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message, "Error al iniciar");
      }
    }

    private void WebsiteButton_Click(object sender, RoutedEventArgs e)
    {
      OpenUrlFromConfig(_config?.WebsiteUrl, "WebsiteUrl no configurada.");
    }

    private void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
      RegStatus.Text = "";
      RegisterModal.Visibility = Visibility.Visible;
    }

    private void ForumButton_Click(object sender, RoutedEventArgs e)
    {
      OpenUrlFromConfig(_config?.ForumUrl, "ForumUrl no configurada.");
    }

    /// <summary>
    /// Trims the URL and shows emptyMessage if nothing is left. Otherwise the text is handed to the
    /// shell to open, and any failure is shown in a message box.
    /// </summary>
    private void OpenUrlFromConfig(string? url, string emptyMessage)
    {
      url = (url ?? "").Trim();
      if (string.IsNullOrWhiteSpace(url))
      {
        MessageBox.Show(emptyMessage, "URL");
        return;
      }

      try
      {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message, "Error al abrir URL");
      }
    }

    private void WindowModeCheck_Changed(object sender, RoutedEventArgs e)
    {
      try
      {
        // Saves the state as soon as it changes; an indeterminate or null check state counts as
        // false.
        RegManager.SetWindowMode(WindowModeCheck.IsChecked == true);
      }
      catch
      {
        // ignore
      }
    }

    private void OptionsButton_Click(object sender, RoutedEventArgs e)
    {
      // Inicializar combos / controles desde Registro
      ResolutionCombo.ItemsSource = _resMap.Keys;
      LanguageCombo.ItemsSource = _langMap.Keys;

      var resCode = RegManager.GetResolution();
      // FirstOrDefault on a dictionary returns a default pair whose Key is null when no entry has
      // the stored code. An unknown code therefore selects 1920x1080, while code 4 selects
      // 1366x768.
      var resKey = _resMap.FirstOrDefault(kv => kv.Value == resCode).Key ?? "1920x1080";
      ResolutionCombo.SelectedItem = resKey;

      var langCode = RegManager.GetLanguage();
      // The same reverse lookup applies here: an unknown language code selects Español.
      var langKey = _langMap.FirstOrDefault(kv => kv.Value == langCode).Key ?? "Español";
      LanguageCombo.SelectedItem = langKey;

      SoundCheck.IsChecked = RegManager.GetSound();
      MusicCheck.IsChecked = RegManager.GetMusic();
      WindowModeCheckOpt.IsChecked = RegManager.GetWindowMode();

      OptionsModal.Visibility = Visibility.Visible;
    }

    private void OptionsCancel_Click(object sender, RoutedEventArgs e)
    {
      OptionsModal.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Clicks inside the dialog box have a child element as OriginalSource, so only clicks on the
    /// dimmed overlay itself close it.
    /// </summary>
    private void OptionsModal_MouseDown(object sender, MouseButtonEventArgs e)
    {
      // Click fuera de la caja para cerrar
      if (e.OriginalSource == sender)
        OptionsModal.Visibility = Visibility.Collapsed;
    }

    private void OptionsSave_Click(object sender, RoutedEventArgs e)
    {
      // The fallbacks cover an empty selection. The indexer lookups below expect the selected item
      // to be one of the map keys, as it is when OptionsButton_Click filled the combos.
      var resKey = ResolutionCombo.SelectedItem as string ?? "1920x1080";
      var langKey = LanguageCombo.SelectedItem as string ?? "Español";

      RegManager.SetResolution(_resMap[resKey]);
      RegManager.SetLanguage(_langMap[langKey]);

      bool sound = SoundCheck.IsChecked == true;
      bool music = MusicCheck.IsChecked == true;

      RegManager.SetSound(sound);
      RegManager.SetMusic(music);

      // Volumen: 10 si hay sonido o música, 0 si no
      RegManager.SetVolume(sound || music ? 10 : 0);

      RegManager.SetWindowMode(WindowModeCheckOpt.IsChecked == true);
      // Copies the saved mode to the main window's checkbox so both controls agree.
      WindowModeCheck.IsChecked = WindowModeCheckOpt.IsChecked;

      OptionsModal.Visibility = Visibility.Collapsed;
    }

    private void RegisterModal_MouseDown(object sender, MouseButtonEventArgs e)
    {
      // As with the options overlay, only clicks on the overlay background close the panel.
      if (e.OriginalSource == sender)
        RegisterModal.Visibility = Visibility.Collapsed;
    }

    private void CloseRegister_Click(object sender, RoutedEventArgs e)
    {
      RegisterModal.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Checks the fields locally, then posts them as JSON and reads a status and message from the
    /// reply. The confirmation password is sent along with the password.
    /// </summary>
    private async void DoRegister_Click(object sender, RoutedEventArgs e)
    {
      RegStatus.Text = "Procesando...";
      RegStatus.Foreground = Brushes.Yellow;

      var u = RegUser.Text.Trim();
      var p = RegPass.Password;
      var pc = RegPassConfirm.Password;
      var em = RegEmail.Text.Trim();

      if (string.IsNullOrEmpty(u) || string.IsNullOrEmpty(p) || string.IsNullOrEmpty(em))
      {
        RegStatus.Text = "Completa todos los campos.";
        RegStatus.Foreground = Brushes.Red;
        return;
      }

      if (p != pc)
      {
        RegStatus.Text = "Las contraseñas no coinciden.";
        RegStatus.Foreground = Brushes.Red;
        return;
      }

      if (_config == null) return; // Should not happen if loaded

      var url = (_config.RegisterUrl ?? "").Trim();
      if (string.IsNullOrWhiteSpace(url))
      {
        RegStatus.Text = "Error: URL de registro no configurada.";
        RegStatus.Foreground = Brushes.Red;
        return;
      }

      try
      {
        // Formato: {"username":"...","password":"...","confirm_password":"...","email":"..."}
        var jsonContent = new StringContent(
            JsonSerializer.Serialize(new { username = u, password = p, confirm_password = pc, email = em }),
            Encoding.UTF8,
            "application/json");

        // Each attempt uses a new client with a 10-second timeout. A timeout surfaces as an
        // exception and is reported below as a connection error.
        using var client = new HttpClient();
        client.Timeout = TimeSpan.FromSeconds(10);

        var resp = await client.PostAsync(url, jsonContent);
        var respStr = await resp.Content.ReadAsStringAsync();

        if (resp.IsSuccessStatusCode)
        {
          // Keeps only the text from the first '{' to the last '}', so anything printed around the
          // JSON object is ignored.
          var jsonClean = ExtractJson(respStr);

          try
          {
            using var doc = JsonDocument.Parse(jsonClean);
            var root = doc.RootElement;
            var status = "";
            var message = "";

            if (root.TryGetProperty("status", out var statusProp))
              status = statusProp.GetString() ?? "";
            if (root.TryGetProperty("message", out var messageProp))
              message = messageProp.GetString() ?? "";

            // Only a status of exactly "success" counts. The server's message is shown if it has
            // one, and the panel closes after two seconds.
            if (status == "success")
            {
              RegStatus.Text = string.IsNullOrWhiteSpace(message) ? "Cuenta creada exitosamente." : message;
              RegStatus.Foreground = Brushes.Green;
              await Task.Delay(2000);
              RegisterModal.Visibility = Visibility.Collapsed;
            }
            else
            {
              RegStatus.Text = "Error: " + (string.IsNullOrWhiteSpace(message) ? "Desconocido" : message);
              RegStatus.Foreground = Brushes.Red;
            }
          }
          catch (Exception ex)
          {
            Logger.Error("Error parseando respuesta registro: " + ex.Message);
            // When parsing fails, the raw body is searched for the success marker (with or without
            // a space after the colon) or for the Spanish success text.
            if (respStr.Contains("\"status\":\"success\"") || respStr.Contains("\"status\": \"success\"") || respStr.Contains("Cuenta creada"))
            {
              RegStatus.Text = "Cuenta creada exitosamente.";
              RegStatus.Foreground = Brushes.Green;
              await Task.Delay(2000);
              RegisterModal.Visibility = Visibility.Collapsed;
            }
            else
            {
              // A 120-character body shows its first 50 characters followed by "...".
              var shortResp = respStr.Length > 50 ? respStr.Substring(0, 50) + "..." : respStr;
              RegStatus.Text = "Respuesta inválida: " + shortResp;
              RegStatus.Foreground = Brushes.Red;
            }
          }
        }
        else
        {
          // Error bodies are parsed without ExtractJson. A body that does not parse, or a message
          // that is not a string, falls back to the status code name.
          try
          {
            using var doc = JsonDocument.Parse(respStr);
            if (doc.RootElement.TryGetProperty("message", out var msgProp))
              RegStatus.Text = "Error: " + msgProp.GetString();
            else
              RegStatus.Text = "Error del servidor: " + resp.StatusCode.ToString();
          }
          catch
          {
            RegStatus.Text = "Error del servidor: " + resp.StatusCode.ToString();
          }
          RegStatus.Foreground = Brushes.Red;
        }
      }
      catch (Exception ex)
      {
        RegStatus.Text = "Error de conexión: " + ex.Message;
        RegStatus.Foreground = Brushes.Red;
      }
    }

    /// <summary>
    /// Takes RSS item and Atom entry elements at any depth, matching them by local name so
    /// namespaces don't matter. It keeps the first six that have a non-blank title, and any failure
    /// leaves the list as it was.
    /// </summary>
    private async Task LoadNewsAsync()
    {
      if (_config == null) return;

      // Si no hay RSS configurado, dejamos noticias vacías.
      if (string.IsNullOrWhiteSpace(_config.RssUrl)) return;

      try
      {
        // Forzar compresión completa (evita respuestas "gzip" sin decodificar en algunos servidores).
        var handler = new SocketsHttpHandler
        {
          AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
        };
        // The client owns the decompressing handler and disposes it along with itself.
        using var http = new HttpClient(handler);
        http.Timeout = TimeSpan.FromSeconds(10);

        http.DefaultRequestHeaders.UserAgent.ParseAdd("LauncherSolneRo/1.0");
        http.DefaultRequestHeaders.Accept.ParseAdd("application/rss+xml, text/xml, application/xml, */*");
        http.DefaultRequestHeaders.AcceptLanguage.ParseAdd("es-CL,es;q=0.9,en;q=0.8");

        var resp = await http.GetAsync(_config.RssUrl);
        if (!resp.IsSuccessStatusCode) return;

        var xml = await resp.Content.ReadAsStringAsync();
        var doc = XDocument.Parse(xml);

        // The date comes from the first pubDate, updated or published child. The link comes from
        // the link element's text, or from its href attribute when the text is blank.
        var items = doc
            .Descendants()
            .Where(x => x.Name.LocalName == "item" || x.Name.LocalName == "entry")
            .Select(x => new NewsItem
            {
              Title = NormalizeTitle(
                  x.Elements().FirstOrDefault(e => e.Name.LocalName == "title")?.Value ?? ""),
              Date = NormalizeDate(
                  x.Elements().FirstOrDefault(e => e.Name.LocalName == "pubDate" ||
                                                  e.Name.LocalName == "updated" ||
                                                  e.Name.LocalName == "published")?.Value ?? ""),
              // Atom usa href, RSS usa <link>
              Link = x.Elements().FirstOrDefault(e => e.Name.LocalName == "link") is { } linkEl
                      ? (string.IsNullOrWhiteSpace(linkEl.Value) ? linkEl.Attribute("href")?.Value ?? "" : linkEl.Value)
                      : ""
            })
            .Where(i => !string.IsNullOrWhiteSpace(i.Title))
            .Take(6)
            .ToList();

        NewsList.ItemsSource = items;
      }
      catch
      {
        // Si falla, mantenemos la lista vacía.
      }
    }

    private void TitleLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
      try
      {
        // Only absolute http and https URIs are passed to the shell.
        if (!IsWebUri(e.Uri)) return;
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
      }
      catch
      {
        // ignore
      }
    }


    private void SetupStatusTimer()
    {
      _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
      // Each tick awaits a check that can take up to three seconds within the five-second
      // interval.
      _statusTimer.Tick += async (_, __) => await UpdateStatusAsync();
      _statusTimer.Start();
    }

    private async Task UpdateStatusAsync()
    {
      if (_config == null) return;

      // The status shows Online only if a TCP connection to the game server port opens within
      // three seconds.
      bool online = await CheckTcpAsync(_config.ServerIP, _config.GameServerPort, 3000);
      StatusValue.Text = online ? "Online" : "Offline";
      StatusValue.Foreground = online ? Brushes.LimeGreen : Brushes.Red;
    }

    /// <summary>
    /// Races the connect against a delay. If the delay wins, the method returns false and disposing
    /// the client drops the pending attempt. Refused connections and name-resolution errors throw
    /// and also give false.
    /// </summary>
    private static async Task<bool> CheckTcpAsync(string host, int port, int timeoutMs)
    {
      try
      {
        using var client = new TcpClient();
        var connectTask = client.ConnectAsync(host, port);
        var timeoutTask = Task.Delay(timeoutMs);
        var completed = await Task.WhenAny(connectTask, timeoutTask);
        if (completed == timeoutTask) return false;
        return client.Connected;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Tries any trimmed title whose length is a multiple of four and that uses only Base64
    /// characters, including ordinary words. The decoded text replaces the title only if it is
    /// valid UTF-8 and not blank.
    /// </summary>
    private static string NormalizeTitle(string t)
    {
      var s = t.Trim();
      if (IsBase64(s))
      {
        try
        {
          var bytes = Convert.FromBase64String(s);
          var decoded = new UTF8Encoding(false, true).GetString(bytes);
          if (!string.IsNullOrWhiteSpace(decoded)) return decoded.Trim();
        }
        catch { /* ignore */ }
      }
      return s;
    }

    private static string NormalizeDate(string d)
    {
      // Parsed dates are converted to local time and shown as abbreviated day name, day,
      // abbreviated month, year and 24-hour time, with Spanish names. Text that does not parse is
      // returned unchanged.
      var culture = new CultureInfo("es-ES");
      if (DateTimeOffset.TryParse(d, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var dto))
        return dto.ToLocalTime().ToString("ddd, dd MMM yyyy HH:mm", culture);
      return d;
    }

    private static bool IsBase64(string s)
    {
      // Checks only the length modulo 4 and the character set; '=' is accepted anywhere.
      // Convert.FromBase64String can therefore still throw, and NormalizeTitle catches that.
      if (s.Length == 0 || (s.Length % 4) != 0) return false;
      for (int i = 0; i < s.Length; i++)
      {
        char ch = s[i];
        if (!((ch >= 'A' && ch <= 'Z') ||
              (ch >= 'a' && ch <= 'z') ||
              (ch >= '0' && ch <= '9') ||
              ch == '+' || ch == '/' || ch == '='))
          return false;
      }
      return true;
    }

    /// <summary>
    /// Whitespace input gives an empty string. Text without a '{' followed later by a '}' is
    /// returned unchanged, so the JSON parse that follows decides whether it is valid.
    /// </summary>
    private static string ExtractJson(string source)
    {
      if (string.IsNullOrWhiteSpace(source))
        return "";

      int startIdx = source.IndexOf('{');
      int endIdx = source.LastIndexOf('}');

      if (startIdx >= 0 && endIdx > startIdx)
      {
        return source.Substring(startIdx, endIdx - startIdx + 1);
      }
      return source;
    }

    /// <summary>
    /// Downloads the index, replaces the banner list, resets to the first entry and shows it. A
    /// failure before the assignment keeps the previous list.
    /// </summary>
    private async Task LoadBannersAsync()
    {
      if (_config == null) return;

      var indexUrl = _config.ResolveBannersIndexUrl();
      if (string.IsNullOrWhiteSpace(indexUrl)) return;

      try
      {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("LauncherSolneRo/1.0");

        var text = await http.GetStringAsync(indexUrl);
        _banners = ParseBannerIndex(text, indexUrl).ToArray();
        _bannerIndex = 0;
        await ShowBannerAsync(_bannerIndex);
      }
      catch
      {
        // Si falla, dejamos el banner en blanco/placeholder.
      }
    }

    /// <summary>
    /// Returns a lazy sequence. Blank lines and lines starting with '#' are skipped, fields after
    /// the third are ignored, and lines without an image field are dropped. A relative "img/a.png"
    /// listed in an index at "/b/index.txt" on a host resolves to "/b/img/a.png" on that host.
    /// </summary>
    private static IEnumerable<BannerItem> ParseBannerIndex(string? text, string indexUrl)
    {
      // Formato:
      // imageUrl|clickUrl|caption
      // Se puede usar CSV real si el contenido trae comillas; aquí usamos separador '|' por simplicidad.

      var baseUri = TryGetBaseUri(indexUrl);

      foreach (var raw in (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
      {
        var line = raw.Trim();
        if (line.Length == 0) continue;
        if (line.StartsWith("#")) continue;

        var parts = line.Split('|');
        var image = parts.Length >= 1 ? parts[0].Trim() : "";
        var click = parts.Length >= 2 ? parts[1].Trim() : "";
        var caption = parts.Length >= 3 ? parts[2].Trim() : "";

        if (string.IsNullOrWhiteSpace(image)) continue;

        var resolvedImage = ResolveUrl(baseUri, image);
        var resolvedClick = string.IsNullOrWhiteSpace(click) ? "" : ResolveUrl(baseUri, click);

        yield return new BannerItem(ImageUrl: resolvedImage, ClickUrl: resolvedClick, Caption: caption);
      }
    }

    /// <summary>
    /// Returns the absolute URL cut just after its last '/', so relative names resolve beside the
    /// file. Input that is not an absolute URL gives null.
    /// </summary>
    private static Uri? TryGetBaseUri(string url)
    {
      try
      {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        var s = uri.AbsoluteUri;
        var idx = s.LastIndexOf('/');
        if (idx <= 0) return uri;
        return new Uri(s[..(idx + 1)], UriKind.Absolute);
      }
      catch
      {
        return null;
      }
    }

    private static string ResolveUrl(Uri? baseUri, string input)
    {
      // Absolute inputs are returned in normalized form. Relative inputs are combined with the
      // base when there is one and returned unchanged otherwise.
      if (Uri.TryCreate(input, UriKind.Absolute, out var abs))
        return abs.AbsoluteUri;
      if (baseUri == null)
        return input;

      try
      {
        return new Uri(baseUri, input).AbsoluteUri;
      }
      catch
      {
        return input;
      }
    }

    private void SetupBannerTimer()
    {
      _bannerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
      // Advances the index before showing it, so with two banners the index alternates 1, 0, 1.
      // The show task is not awaited, and its errors are caught inside ShowBannerAsync.
      _bannerTimer.Tick += (_, __) =>
      {
        if (_banners.Length == 0) return;
        _bannerIndex = (_bannerIndex + 1) % _banners.Length;
        _ = ShowBannerAsync(_bannerIndex);
      };
      _bannerTimer.Start();
    }

    private async Task ShowBannerAsync(int idx)
    {
      // A call made while another switch is running returns immediately without changing anything.
      if (_bannerSwitchInProgress) return;

      try
      {
        if (_banners.Length == 0) return;
        // An out-of-range index falls back to the first banner.
        if (idx < 0 || idx >= _banners.Length) idx = 0;
        _bannerSwitchInProgress = true;

        var item = _banners[idx];
        // The caption changes before the image loads, so it updates even if the download fails.
        BannerCaption.Text = item.Caption ?? "";

        if (string.IsNullOrWhiteSpace(item.ImageUrl))
          return;

        var newSource = await GetBannerBitmapAsync(item.ImageUrl);
        if (newSource == null)
          return;

        // Evita que quede animado encima
        BannerImage.BeginAnimation(UIElement.OpacityProperty, null);
        BannerImageBack.BeginAnimation(UIElement.OpacityProperty, null);

        // With no current image, the new one is shown at once. Otherwise the old image moves to
        // the back layer at full opacity and the new one fades in on top over 260 ms while the
        // back layer fades out.
        var currentSource = BannerImage.Source;
        if (currentSource == null)
        {
          BannerImage.Source = newSource;
          BannerImage.Opacity = 1;
          BannerImageBack.Source = null;
          BannerImageBack.Opacity = 0;
        }
        else
        {
          BannerImageBack.Source = currentSource;
          BannerImageBack.Opacity = 1;

          BannerImage.Source = newSource;
          BannerImage.Opacity = 0;

          var dur = new Duration(TimeSpan.FromMilliseconds(260));

          var animIn = new DoubleAnimation(0, 1, dur)
          {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.HoldEnd
          };

          var animOut = new DoubleAnimation(1, 0, dur)
          {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.HoldEnd
          };

          // Once the fade ends, the final state is set directly and the back layer is cleared.
          animIn.Completed += (_, __) =>
          {
            // Cerrar el crossfade: el overlay queda transparente y la imagen final se estabiliza
            BannerImage.Opacity = 1;
            BannerImageBack.Source = null;
            BannerImageBack.Opacity = 0;
          };

          BannerImage.BeginAnimation(UIElement.OpacityProperty, animIn);
          BannerImageBack.BeginAnimation(UIElement.OpacityProperty, animOut);
        }

        // Prefetch muy básico del siguiente (para que se vea fluido)
        var nextIdx = (_bannerIndex + 1) % _banners.Length;
        var nextItem = _banners[nextIdx];
        if (!string.IsNullOrWhiteSpace(nextItem.ImageUrl))
          _ = GetBannerBitmapAsync(nextItem.ImageUrl);
      }
      catch
      {
        // ignore
      }
      finally
      {
        _bannerSwitchInProgress = false;
      }
    }

    /// <summary>
    /// A cache hit returns the same frozen bitmap. On a miss the bytes are downloaded and decoded
    /// with OnLoad caching, so the stream can be disposed right after EndInit, and the bitmap is
    /// frozen. Failures return null and are not cached, so a later call tries again.
    /// </summary>
    private async Task<BitmapSource?> GetBannerBitmapAsync(string imageUrl)
    {
      if (string.IsNullOrWhiteSpace(imageUrl))
        return null;

      if (_bannerBitmapCache.TryGetValue(imageUrl, out var cached))
        return cached;

      try
      {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("AlvaVan/1.0");

        var bytes = await http.GetByteArrayAsync(imageUrl);
        using var ms = new MemoryStream(bytes);

        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();

        _bannerBitmapCache[imageUrl] = bmp;
        return bmp;
      }
      catch
      {
        return null;
      }
    }

    private void BannerHost_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      try
      {
        if (_banners.Length == 0) return;

        // Clamps the index and opens the click URL only if it is an absolute http or https
        // address.
        var idx = Math.Clamp(_bannerIndex, 0, _banners.Length - 1);
        var url = _banners[idx].ClickUrl;
        if (string.IsNullOrWhiteSpace(url)) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !IsWebUri(uri)) return;
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
      }
      catch
      {
        // ignore
      }
    }

    /// <summary>
    /// True only for absolute URIs with the http or https scheme; null gives false.
    /// </summary>
    private static bool IsWebUri(Uri? uri)
    {
      return uri != null
          && uri.IsAbsoluteUri
          && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// Hides the stage text when it is blank. Bar widths use ActualWidth once layout has run and
    /// the declared Width before that. Percentages map linearly and are clamped, so 45% of a
    /// 400-wide host gives 180 and 130% gives 400.
    /// </summary>
    private void ApplyUpdateProgress(UpdateProgress p)
    {
      UpdateStageText.Visibility = string.IsNullOrWhiteSpace(p.StageText)
          ? Visibility.Collapsed
          : Visibility.Visible;

      UpdateStageText.Text = p.StageText;
      PatchCounterText.Text = p.PatchLabel;

      var totalWidth = TotalBarHost.ActualWidth > 0 ? TotalBarHost.ActualWidth : TotalBarHost.Width;
      var stageWidth = StageBarHost.ActualWidth > 0 ? StageBarHost.ActualWidth : StageBarHost.Width;

      TotalBarFill.Width = Math.Clamp(totalWidth * (p.TotalPercent / 100.0), 0, totalWidth);
      StageBarFill.Width = Math.Clamp(stageWidth * (p.StagePercent / 100.0), 0, stageWidth);
    }
  }
}
