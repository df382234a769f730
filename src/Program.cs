/*
 * Starts a single-instance WPF window that hosts a local web application in WebView2, after a
 * trial check through DemoGuard decides whether the program may run at all. Main builds the window
 * and restores its saved placement. On Loaded it configures the browser: a virtual host mapped to
 * the Web folder, navigation limited to that host, and downloads and file messages refused. It
 * then opens app.html and arms timers that end the session when the trial time runs out. Window
 * placement goes to the registry and errors go to a log file under LocalApplicationData.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace IxsaNex.SchodyPro
{
    public static class Program
    {
        /// <summary>
        /// Virtual host name that WebView2 maps to the Web folder; IsLocal accepts https URLs only
        /// when they use this exact host.
        /// </summary>
        const string Host = "demo.ixsanex.local";
        const string WebView2Download = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
        public const string Wersja = "2.1.0";

        /// <summary>
        /// Compile-time switch that only adds the " · DEMO" suffix and version to the window title.
        /// </summary>
        const bool IsDemo = true;

        static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

        // Nawigacja/ładowanie wyłącznie z naszej aplikacji lub about:/data: — nic zewnętrznego w środku.
        internal static bool IsLocal(string value)
        {
            Uri u;
            if (!Uri.TryCreate(value, UriKind.Absolute, out u)) return false;
            if (u.Scheme == "about" || u.Scheme == "data") return true;
            if (u.Scheme != "https" || u.Host != Host) return false;
            string path = Uri.UnescapeDataString(u.AbsolutePath.TrimStart('/')).Replace('/', Path.DirectorySeparatorChar);
            // Any ".." after unescaping is rejected outright, so encoded traversal such as %2E%2E
            // cannot leave the folder.
            if (path.IndexOf("..", StringComparison.Ordinal) >= 0) return false;
            string root = Path.GetFullPath(Path.Combine(BaseDir, "Web"));
            string file = Path.GetFullPath(Path.Combine(root, path));
            // The separator is appended to root so that a sibling folder such as "Web2" does not
            // pass the prefix test.
            return file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(file);
        }

        // Bezpieczny cudzysłów JSON dla nazw plików/ścieżek (bez System.Web.Script.Serialization).
        internal static string JsonString(string s)
        {
            // A null input becomes the JSON literal null rather than a quoted string.
            if (s == null) return "null";
            StringBuilder b = new StringBuilder("\"");
            foreach (char ch in s)
            {
                if (ch == '"' || ch == '\\') { b.Append('\\'); b.Append(ch); }
                else if (ch < 0x20) b.Append("\\u" + ((int)ch).ToString("x4"));
                else b.Append(ch);
            }
            return b.Append('"').ToString();
        }

        /// <summary>
        /// Pulls the first string-valued property with the given name out of raw JSON text using a
        /// regex rather than a parser. It returns null when the input is null, the property is
        /// missing, or its value is not a quoted string.
        /// </summary>
        internal static string Field(string json, string name)
        {
            Match m = Regex.Match(json ?? "", "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
        }

        /// <summary>
        /// Registry subkey under HKCU where SavePlacement and LoadPlacement keep the window bounds.
        /// </summary>
        const string WinKey = @"Software\IxsaNex\SchodyDemoOkno";

        // Dziennik błędów.
        static string LogPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxsaNex", "SchodyDemo", "dziennik.txt"); } }
        /// <summary>
        /// Appends one line of timestamp, version and text to the log. Every exception is swallowed
        /// so that logging can never raise a second error from inside an exception handler.
        /// </summary>
        static void Log(string text)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " · " + Wersja + " · " + text + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception) { }
        }

        static void SavePlacement(Window w)
        {
            try
            {
                // When the window is maximized or minimized, RestoreBounds is saved instead, so
                // the next start gets the normal-size rectangle. The bounds are truncated to int
                // and stored as strings.
                Rect r = w.WindowState == WindowState.Normal ? new Rect(w.Left, w.Top, w.Width, w.Height) : w.RestoreBounds;
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(WinKey))
                {
                    k.SetValue("L", ((int)r.Left).ToString()); k.SetValue("T", ((int)r.Top).ToString());
                    k.SetValue("W", ((int)r.Width).ToString()); k.SetValue("H", ((int)r.Height).ToString());
                    k.SetValue("Max", w.WindowState == WindowState.Maximized ? "1" : "0");
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Restores the bounds written by SavePlacement. It leaves the defaults from Main in place
        /// when the key is missing, any value fails to parse, or any exception occurs.
        /// </summary>
        static void LoadPlacement(Window w)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(WinKey))
                {
                    if (k == null) return;
                    int l, t, wi, h;
                    if (!int.TryParse(k.GetValue("L") as string, out l) || !int.TryParse(k.GetValue("T") as string, out t)
                        || !int.TryParse(k.GetValue("W") as string, out wi) || !int.TryParse(k.GetValue("H") as string, out h)) return;
                    // Nie przywracaj okna poza aktualnym obszarem monitorów (odłączony monitor).
                    Rect area = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
                    // The 900×600 floor matches the window's MinWidth and MinHeight. The rectangle
                    // is shrunk by 40 px on each side so that a window barely touching the screen
                    // edge is rejected. For example, saved L=-2000, W=1200 tests the span -1960 to
                    // -840, which fails when no monitor lies left of zero.
                    if (wi < 900 || h < 600 || !area.IntersectsWith(new Rect(l + 40, t + 40, Math.Max(1, wi - 80), Math.Max(1, h - 80)))) return;
                    w.WindowStartupLocation = WindowStartupLocation.Manual;
                    w.Left = l; w.Top = t; w.Width = wi; w.Height = h;
                    // Only the exact string "0" restores a normal window; a missing or other value
                    // restores it maximized.
                    w.WindowState = k.GetValue("Max") as string == "0" ? WindowState.Normal : WindowState.Maximized;
                }
            }
            catch (Exception) { }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            // Jedna instancja — drugie uruchomienie tylko informuje o działającej kopii.
            bool created;
            // The named mutex is created already owned. If another process holds the name, created
            // is false and this instance exits after the message.
            Mutex single = new Mutex(true, "IxsaNex.SchodyDemo.1", out created);
            if (!created)
            {
                MessageBox.Show("Program IXSANEX jest już uruchomiony — przełącz się na jego okno (pasek zadań).", "IXSANEX", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Catches exceptions on any thread that would end the process, so at least a log line
            // is written.
            AppDomain.CurrentDomain.UnhandledException += delegate(object s0, UnhandledExceptionEventArgs e0) { Log("BŁĄD: " + e0.ExceptionObject); };

            Application app = new Application();
            app.DispatcherUnhandledException += delegate(object s0, DispatcherUnhandledExceptionEventArgs e0)
            {
                // Ostatnia linia obrony: błąd nie wywraca programu, tylko zgłasza.
                Log("BŁĄD: " + e0.Exception);
                // Marking the exception as handled keeps the dispatcher loop, and so the window,
                // running after the warning.
                e0.Handled = true;
                MessageBox.Show("Wystąpił nieoczekiwany błąd — program działa dalej.\nSzczegóły zapisano w: " + LogPath, "IXSANEX", MessageBoxButton.OK, MessageBoxImage.Warning);
            };

            // Plik .json przekazany w argumencie lub przez „Otwórz w" pójdzie od razu do silnika.
            string startFile = null;
            // Only an existing .json file under 60,000,000 bytes in the first argument is taken;
            // anything else is ignored silently.
            if (args != null && args.Length > 0 && File.Exists(args[0]) && args[0].EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                && new FileInfo(args[0]).Length < 60000000L) startFile = args[0];

            // Kontrola czasu próbnego.
            DemoResult demo = DemoGuard.Start();
            // When DemoGuard refuses the start, the program shows its message and returns before
            // any window is created.
            if (!demo.Ok)
            {
                MessageBox.Show(demo.Message + "\n\nPełna wersja programu: www.ixsanex.pl", "IXSANEX — wersja demonstracyjna", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Window window = new Window();
            window.Title = "IXSANEX — Schody Pro + Moduł Balustrad" + (IsDemo ? " · DEMO " + Wersja : "");
            // The requested size is capped by the work area, so on a 1366-px-wide screen the width
            // becomes 1366. LoadPlacement may then override both size and state.
            window.Width = Math.Min(1600, SystemParameters.WorkArea.Width);
            window.Height = Math.Min(1000, SystemParameters.WorkArea.Height);
            window.MinWidth = 900; window.MinHeight = 600;
            window.WindowState = WindowState.Maximized;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            LoadPlacement(window);

            // Pełny ekran (F11/Escape z aplikacji w WebView2).
            bool fullscreen = false;
            // Holds the window state from before fullscreen so that leaving fullscreen returns to
            // it, whether that was Normal or Maximized.
            WindowState prevState = WindowState.Maximized;
            Action toggleFull = null;
            toggleFull = delegate
            {
                fullscreen = !fullscreen;
                if (fullscreen)
                {
                    prevState = window.WindowState;
                    // The border is removed before maximizing, so the maximized window also covers
                    // the taskbar.
                    window.WindowStyle = WindowStyle.None;
                    // Sztuczka: przejście przez Normal gasi Windows-owy stan maksymalizacji i pełny ekran wypełnia cały ekran.
                    window.WindowState = WindowState.Normal;
                    window.WindowState = WindowState.Maximized;
                }
                else
                {
                    // Restoring the border before the state lets the window return to the normal
                    // maximized or restored frame.
                    window.WindowStyle = WindowStyle.SingleBorderWindow;
                    window.WindowState = prevState;
                }
            };

            window.Background = new SolidColorBrush(Color.FromRgb(0x0b, 0x15, 0x1e));

            WebView2 browser = new WebView2();
            // Uses the same dark colour as the window background, so no white flash shows before
            // the first page paints.
            browser.DefaultBackgroundColor = System.Drawing.Color.FromArgb(0x0b, 0x15, 0x1e);
            window.Content = browser;

            window.Loaded += async delegate(object s, RoutedEventArgs ev)
            {
                try
                {
                    string ver = null;
                    try { ver = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
                    catch (Exception) { }
                    // An empty or missing runtime version means WebView2 is not installed. The
                    // user may open the download page, and the window closes either way.
                    if (string.IsNullOrEmpty(ver))
                    {
                        if (MessageBox.Show("Do działania programu potrzebny jest składnik Microsoft Edge WebView2 (bezpłatny, wbudowany w Windows 11).\n\nOtworzyć stronę Microsoft, aby go pobrać?", "IXSANEX", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                        {
                            try { Process.Start(WebView2Download); } catch (Exception) { }
                        }
                        window.Close();
                        return;
                    }

                    string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxsaNex", "SchodyDemo", "WebView2");
                    // A fixed user-data folder under LocalApplicationData keeps the browser
                    // profile apart from the program folder, which may not be writable.
                    CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, dataFolder);
                    await browser.EnsureCoreWebView2Async(env);
                    CoreWebView2 core = browser.CoreWebView2;

                    core.SetVirtualHostNameToFolderMapping(Host, Path.Combine(BaseDir, "Web"), CoreWebView2HostResourceAccessKind.DenyCors);
                    core.Settings.AreDevToolsEnabled = false;
                    core.Settings.AreDefaultContextMenusEnabled = false;
                    core.Settings.IsStatusBarEnabled = false;
                    core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                    core.Settings.IsPasswordAutosaveEnabled = false;
                    core.Settings.IsGeneralAutofillEnabled = false;
                    // Pop-up windows are swallowed instead of opening a separate browser window.
                    core.NewWindowRequested += (o, e) => e.Handled = true;

                    string lockPath = Path.Combine(BaseDir, "Web", "demo-lock.js");
                    string lockText = File.Exists(lockPath) ? File.ReadAllText(lockPath, Encoding.UTF8) : "";
                    // Runs before any page script in every document. It exposes demo.End as a
                    // number and demo.Left as a JSON string on window.__sfDemo, then runs the
                    // contents of demo-lock.js when that file exists.
                    await core.AddScriptToExecuteOnDocumentCreatedAsync("window.__sfDemo={end:" + demo.End + ",daysLeft:" + JsonString(demo.Left) + "};\n" + lockText);

                    // Every download is cancelled. The page's __sfDemoModal is called only if the
                    // page defined it.
                    core.DownloadStarting += delegate(object o, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; e.Handled = true; core.ExecuteScriptAsync("window.__sfDemoModal&&window.__sfDemoModal()"); };
                    // Top-level and frame navigations both go through IsLocal, so neither the main
                    // page nor an iframe can leave the virtual host.
                    core.NavigationStarting += delegate(object o, CoreWebView2NavigationStartingEventArgs e) { if (!IsLocal(e.Uri)) e.Cancel = true; };
                    core.FrameNavigationStarting += delegate(object o, CoreWebView2NavigationStartingEventArgs e) { if (!IsLocal(e.Uri)) e.Cancel = true; };

                    // Sterowanie oknem z aplikacji (F11/ESC).
                    core.WebMessageReceived += delegate(object o, CoreWebView2WebMessageReceivedEventArgs e)
                    {
                        // Reading WebMessageAsJson is guarded; on failure json stays null, Field
                        // returns null, and the message falls through to the channel check and is
                        // ignored.
                        string json = null;
                        try { json = e.WebMessageAsJson; } catch (Exception) { }
                        string channel = Field(json, "channel");
                        if (channel == "ixsanex-okno")
                        {
                            string cmd = Field(json, "cmd");
                            if (cmd == "pelny-ekran") toggleFull();
                            else if (cmd == "zamknij-pelny" && fullscreen) toggleFull();
                            return;
                        }
                        if (channel != "ixsanex-files" && channel != "ixsanex-exact") return;
                        // Wersja demonstracyjna nie zapisuje plików ani nie zwraca eksportu —
                        // odsyła do pełnej wersji (działa nawet po ewentualnym wycofaniu lockowania).
                        string id = Field(json, "id");
                        // Every file or export request gets an error reply that echoes its channel
                        // and id, so the page can match the reply to its pending request.
                        core.PostWebMessageAsJson("{\"channel\":" + JsonString(channel) + ",\"id\":" + JsonString(id) + ",\"status\":\"error\",\"message\":" + JsonString("Eksport i zapis plików są dostępne w pełnej wersji programu. www.ixsanex.pl") + "}");
                    };

                    // Skrót F11/Escape z dokumentu (WebView2 dostaje klawisze przed oknem).
                    await core.AddScriptToExecuteOnDocumentCreatedAsync("(function(){var W=function(){try{return (window.top.chrome||window.chrome).webview}catch(x){return window.chrome&&window.chrome.webview}};addEventListener('keydown',function(e){try{if(e.key==='F11'){e.preventDefault();W().postMessage({channel:'ixsanex-okno',cmd:'pelny-ekran'});}else if(e.key==='Escape'){W().postMessage({channel:'ixsanex-okno',cmd:'zamknij-pelny'});}}catch(x){}},true);})();");

                    // „Otwórz w" z Eksploratora — dopiero po zakończeniu nawigacji.
                    if (startFile != null)
                    {
                        // The project is read now, while still inside the Loaded handler's try
                        // block, so a read failure shows the start-up error instead of breaking
                        // later.
                        string projectText = File.ReadAllText(startFile, Encoding.UTF8);
                        string projectName = Path.GetFileName(startFile);
                        core.NavigationCompleted += delegate(object o, CoreWebView2NavigationCompletedEventArgs e)
                        {
                            // projectText is cleared after first use, so only the first completed
                            // navigation hands the file to the page. The 600 ms setTimeout delays
                            // the hand-off, and it runs only if SFNarzedzia exists.
                            if (projectText == null) return;
                            string t = projectText; projectText = null;
                            core.ExecuteScriptAsync("setTimeout(function(){window.SFNarzedzia&&SFNarzedzia.openProjectText(" + JsonString(t) + "," + JsonString(projectName) + ")},600)");
                        };
                    }

                    // Navigation is started only after all handlers and document scripts are
                    // registered, so the first page already gets them.
                    browser.Source = new Uri("https://" + Host + "/app.html");

                    // Twardy limit czasu: wygaśnięcie w trakcie sesji — zamykamy po 10 s.
                    long left = Math.Max(1000, demo.End - DemoGuard.Now);
                    DispatcherTimer limit = new DispatcherTimer();
                    limit.Interval = TimeSpan.FromMilliseconds((double)left);
                    limit.Tick += delegate(object o, EventArgs e)
                    {
                        // Stops itself so it fires only once. It then records the session through
                        // DemoGuard.Touch and shuts the application down ten seconds later.
                        limit.Stop();
                        DemoGuard.Touch();
                        DispatcherTimer close = new DispatcherTimer();
                        close.Interval = TimeSpan.FromSeconds(10);
                        close.Tick += delegate(object o2, EventArgs e2) { close.Stop(); app.Shutdown(); };
                        close.Start();
                    };
                    limit.Start();
                    // Odświeżaj znacznik sesji co 30 s (przerwanie zasilania nie przegapi).
                    DispatcherTimer touch = new DispatcherTimer();
                    // Calls DemoGuard.Touch every 30 seconds while the window is open, and again
                    // in Closed, so it runs periodically and not only at exit.
                    touch.Interval = TimeSpan.FromSeconds(30);
                    touch.Tick += delegate(object o, EventArgs e) { DemoGuard.Touch(); };
                    touch.Start();
                }
                catch (Exception x)
                {
                    MessageBox.Show("Nie można uruchomić programu.\n\n" + x.Message, "IXSANEX", MessageBoxButton.OK, MessageBoxImage.Error);
                    window.Close();
                }
            };

            window.Closed += delegate(object s, EventArgs e)
            {
                DemoGuard.Touch();
                // The browser control is disposed once the window has closed, after the final
                // Touch.
                browser.Dispose();
            };

            window.Closing += delegate(object s, System.ComponentModel.CancelEventArgs e)
            {
                // Leaving fullscreen first restores the border and the earlier state, so
                // SavePlacement stores the ordinary window and not the borderless one.
                if (fullscreen) toggleFull();
                SavePlacement(window); // stan okna przed zamkn. z pełnego ekranu
            };

            app.Run(window);
            // Keeps the mutex object reachable until Run returns, so the garbage collector cannot
            // release the single-instance lock while the window is open.
            GC.KeepAlive(single);
        }
    }

    /// <summary>
    /// Carries DemoGuard.Start's verdict to Main. Ok gates start-up, Message is shown on refusal,
    /// End feeds the page script and the shutdown timer, and Left is passed to the page as a
    /// string.
    /// </summary>
    internal sealed class DemoResult
    {
        public bool Ok;
        public string Message;
        public long End;
        public string Left;
        public DemoResult(bool ok, string message, long end, string left) { Ok = ok; Message = message; End = end; Left = left; }
    }

    /// <summary>
    /// Holds three long values, set only through the constructor.
    /// </summary>
    internal sealed class DemoState
    {
        public long F;
        public long S;
        public long L;
        public DemoState(long f, long s, long l) { F = f; S = s; L = l; }
    }
}
