/*
 * Runs a single-instance, full-screen ink layer over one monitor, with a separate floating toolbar
 * window that controls it. The user switches between navigating, where clicks pass through the
 * layer to the windows beneath, and drawing with pen, highlighter or stroke eraser. Each ink
 * change raises a revision counter. When live mode is on, a pause after changes triggers a query
 * that captures the screen with the ink, sends it to a local HTTP bridge and polls for the answer.
 * The flags capturing, busy, drawing, navigating and closing are shared by all handlers and gate
 * the timer, captures and queries. Close sets closing first, and most paths check it before
 * touching the windows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace TrazoDesktop
{
    /// <summary>
    /// Holds both windows, the UI state and the HTTP client for one process. Start must run before
    /// the WPF application loop begins.
    /// </summary>
    public class OverlayApp
    {
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr handle, int index);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr handle, int index, int value);
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr handle, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr handle, int id);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wp, IntPtr lp);
        /// <summary>
        /// The second instance posts this message to the first instance's toolbar window, and Hook
        /// then restores and raises that toolbar.
        /// </summary>
        const int WakeMessage = 0x8001;

        Window overlay, bar;
        InkCanvas ink;
        TextBlock status, answer;
        CheckBox live;
        Button mode;
        ScrollViewer answerScroll;
        DispatcherTimer timer;
        System.Windows.Forms.Screen screen;
        HttpClient http = new HttpClient();
        JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Only assistant replies are added here. The list is capped at 8 entries by dropping the
        /// oldest, and it is sent with every query.
        /// </summary>
        List<Dictionary<string, string>> history = new List<Dictionary<string,string>>();
        /// <summary>
        /// Each entry is a full clone of the stroke collection taken before Deshacer or Limpiar.
        /// Recuperar pops the newest clone and swaps it in as a whole.
        /// </summary>
        Stack<StrokeCollection> undo = new Stack<StrokeCollection>();
        InkCanvasEditingMode drawingMode = InkCanvasEditingMode.Ink;
        string baseUrl;
        bool capturing, navigating = true, busy, drawing, closing;
        /// <summary>
        /// revision goes up on every ink change, and sentRevision records it when a query starts.
        /// Schedule only arms the timer while revision &gt; sentRevision. For example, after three
        /// strokes a query sets sentRevision to 3, and one more stroke makes revision 4, which
        /// schedules again.
        /// </summary>
        int revision, sentRevision;
        IntPtr handle;

        [STAThread]
        public static void Main(string[] args)
        {
            bool first;
            // first is true only in the process that created the session-local mutex. The using
            // block keeps the mutex held until app.Run returns.
            using (new Mutex(true, "Local\\TrazoDesktopInk", out first))
            {
                if (!first)
                {
                    // The lookup relies on this title matching the toolbar window's Title exactly.
                    IntPtr existing = FindWindow(null, "Trazo · Anotar en pantalla");
                    if (existing != IntPtr.Zero) PostMessage(existing, WakeMessage, IntPtr.Zero, IntPtr.Zero);
                    return;
                }
                try
                {
                    SetProcessDPIAware();
                    // With explicit shutdown, closing a window does not end the process, so Close
                    // has to call Shutdown.
                    Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    new OverlayApp().Start(args.Length > 0 ? args[0] : "http://127.0.0.1:8765");
                    app.Run();
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Trazo · No se pudo abrir la capa de tinta"); }
            }
        }

        SolidColorBrush Brush(string color) { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); }

        Button AddButton(Panel target, string text, Action action)
        {
            Button b = new Button { Content = text, Margin = new Thickness(3), Padding = new Thickness(12, 8, 12, 8), Background = Brush("#293740"), Foreground = Brush("#E7F0F4"), BorderBrush = Brush("#43525B"), FontSize = 12 };
            b.Click += (s, e) => action();
            target.Children.Add(b);
            return b;
        }

        void Start(string url)
        {
            Uri uri; if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "http" || uri.Host != "127.0.0.1") throw new Exception("El puente debe ser local.");
            // The raised JSON length limit also covers serializing the request, which carries the
            // whole screenshot as base64.
            baseUrl = url.TrimEnd('/'); http.Timeout = TimeSpan.FromSeconds(12); json.MaxJsonLength = 30000000;
            screen = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position);
            // The screen bounds are in pixels, but WPF positions are in 96-dpi units. At 144 dpi
            // the scale is 1.5, so a screen 1920 pixels wide gives an overlay 1280 units wide.
            double scale; using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96.0;

            // An alpha of 1 looks invisible but keeps the layered window hit-testable. A fully
            // transparent background would let clicks fall through even while drawing.
            overlay = new Window { Title = "Trazo · Capa de tinta", WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brush("#01000000"), Topmost = true, ShowInTaskbar = false, ShowActivated = false, ResizeMode = ResizeMode.NoResize,
                Left = screen.Bounds.Left / scale, Top = screen.Bounds.Top / scale, Width = screen.Bounds.Width / scale, Height = screen.Bounds.Height / scale };
            ink = new InkCanvas { Background = Brush("#01000000") };
            overlay.Content = ink;
            ink.DefaultDrawingAttributes = new DrawingAttributes { Color = (Color)ColorConverter.ConvertFromString("#EE5577"), Width = 3, Height = 3, FitToCurve = true, IgnorePressure = false };
            ink.EditingModeInverted = InkCanvasEditingMode.EraseByStroke;
            // Marking touch-down as handled keeps finger touches from reaching the canvas, which
            // leaves pen and mouse input.
            ink.PreviewTouchDown += (s, e) => e.Handled = true;
            ink.PreviewStylusDown += (s, e) => BeginStroke();
            ink.PreviewMouseDown += (s, e) => BeginStroke();
            ink.PreviewStylusUp += (s, e) => EndStroke();
            ink.PreviewMouseUp += (s, e) => EndStroke();
            // A lost capture also ends the stroke, so the drawing flag cannot stay set and block
            // scheduling.
            ink.LostMouseCapture += (s, e) => EndStroke();
            ink.LostStylusCapture += (s, e) => EndStroke();
            ink.StrokeCollected += (s, e) => Changed();
            ink.StrokeErased += (s, e) => Changed();
            // Closing either window shuts down the whole application through Close.
            overlay.Closing += (s, e) => Close();
            // The overlay is topmost and full-screen, so each time it activates the toolbar is
            // pushed back above it.
            overlay.Activated += (s, e) => RaiseBar();

            // The width is capped at 1000 units or the screen width minus 35. The toolbar is
            // placed 18 units inside the working area's top-left corner.
            bar = new Window { Title = "Trazo · Anotar en pantalla", WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brush("#00000000"), Topmost = true, ShowInTaskbar = true, ResizeMode = ResizeMode.NoResize, ShowActivated = false,
                SizeToContent = SizeToContent.Height, Width = Math.Min(1000, screen.Bounds.Width / scale - 35), Left = screen.WorkingArea.Left / scale + 18, Top = screen.WorkingArea.Top / scale + 18 };
            StackPanel panel = new StackPanel();
            bar.Content = new Border { Background = Brush("#18232C"), BorderBrush = Brush("#496052"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Child = panel };

            DockPanel header = new DockPanel(); panel.Children.Add(header);
            Button close = AddButton(header, "Cerrar ×", Close); DockPanel.SetDock(close, Dock.Right);
            TextBlock drag = new TextBlock { Text = "TRAZO   /   TINTA EN PANTALLA     ·     Arrastra para mover", Foreground = Brush("#9AE5C7"), FontSize = 12, Margin = new Thickness(7, 8, 7, 7), Cursor = Cursors.SizeAll };
            header.Children.Add(drag);
            drag.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) bar.DragMove(); };

            WrapPanel modes = new WrapPanel(); panel.Children.Add(modes);
            mode = AddButton(modes, "Navegar debajo", () => SetNavigation(!navigating));
            AddButton(modes, "Lápiz", () => { drawingMode = InkCanvasEditingMode.Ink; SetNavigation(false); ink.DefaultDrawingAttributes.IsHighlighter = false; ink.DefaultDrawingAttributes.IgnorePressure = false; ink.DefaultDrawingAttributes.Width = 3; ink.DefaultDrawingAttributes.Height = 3; });
            AddButton(modes, "Marcar", () => { drawingMode = InkCanvasEditingMode.Ink; SetNavigation(false); ink.DefaultDrawingAttributes.IsHighlighter = true; ink.DefaultDrawingAttributes.IgnorePressure = true; ink.DefaultDrawingAttributes.Width = 18; ink.DefaultDrawingAttributes.Height = 18; });
            AddButton(modes, "Borrar", () => { drawingMode = InkCanvasEditingMode.EraseByStroke; SetNavigation(false); });
            // The clone is pushed before the last stroke is removed, so Recuperar can undo a
            // Deshacer as well as a Limpiar.
            AddButton(modes, "Deshacer", () => { if (ink.Strokes.Count > 0) { undo.Push(ink.Strokes.Clone()); ink.Strokes.RemoveAt(ink.Strokes.Count - 1); Changed(); } });
            // Limpiar raises revision directly instead of calling Changed and stops the timer. An
            // empty canvas is never scheduled anyway, because Schedule requires at least one
            // stroke.
            AddButton(modes, "Limpiar", () => { undo.Push(ink.Strokes.Clone()); ink.Strokes.Clear(); revision++; timer.Stop(); });
            AddButton(modes, "Recuperar", () => { if (undo.Count > 0) { ink.Strokes = undo.Pop(); Changed(); } });
            AddButton(modes, "Guardar PNG", async () => await SaveCapture());
            Button ask = AddButton(modes, "Consultar pantalla ↗", async () => await Query());
            ask.Background = Brush("#A0E6C8"); ask.Foreground = Brush("#17382A");

            WrapPanel options = new WrapPanel { Margin = new Thickness(5, 8, 0, 0) }; panel.Children.Add(options);
            live = new CheckBox { Content = "En directo: compartir esta pantalla al pausar", Foreground = Brush("#B4C9D4"), FontSize = 11, Margin = new Thickness(0, 2, 15, 0) };
            options.Children.Add(live);
            live.Checked += (s, e) => status.Text = "En directo activo: envía la pantalla y tus marcas tras cada pausa con cambios.";
            live.Unchecked += (s, e) => { timer.Stop(); status.Text = "En directo pausado. Una consulta ya enviada puede terminar."; };
            status = new TextBlock { Text = "Anota sobre la ventana. Navegar debajo permite hacer clic y desplazarte. Ctrl+Mayús+T alterna.", Foreground = Brush("#849EAF"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 10, 6, 4) };
            panel.Children.Add(status);
            answer = new TextBlock { Foreground = Brush("#D8E5EC"), FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
            answerScroll = new ScrollViewer { Content = answer, MaxHeight = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Visibility = Visibility.Collapsed };
            panel.Children.Add(answerScroll);

            // This is a debounce interval: live queries fire only after 1.8 s with no stroke
            // activity.
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            timer.Tick += async (s, e) => {
                timer.Stop();
                // The conditions are checked again because drawing, navigation, busy state or the
                // checkbox may have changed since the timer was armed.
                if (live.IsChecked == true && !capturing && !busy && !drawing && !navigating && revision > sentRevision && ink.Strokes.Count > 0) await Query();
            };
            overlay.ShowInTaskbar = true;
            overlay.Show();
            // The toolbar's HWND exists only after Show. The hook receives both the hotkey
            // messages and the wake message on it.
            bar.Show(); handle = new WindowInteropHelper(bar).Handle; HwndSource.FromHwnd(handle).AddHook(Hook);
            // Hotkey id 1 toggles navigation and id 2 closes the application, both with Ctrl+Shift
            // and no auto-repeat. ok reflects only the first registration.
            bool ok = RegisterHotKey(handle, 1, 0x4000 | 0x0002 | 0x0004, 0x54); RegisterHotKey(handle, 2, 0x4000 | 0x0002 | 0x0004, 0x58);
            bar.Closing += (s, e) => Close();
            // This runs after the overlay is shown because SetNavigation reads the overlay's
            // window handle. The app starts in pass-through mode.
            SetNavigation(true);
            if (!ok) status.Text += " El atajo está ocupado por otra aplicación; utiliza el botón grande.";
        }

        IntPtr Hook(IntPtr hwnd, int msg, IntPtr wp, IntPtr lp, ref bool handled)
        {
            if (msg == WakeMessage) { if (!closing) { bar.WindowState = WindowState.Normal; RaiseBar(); } handled = true; }
            // For a hotkey message, wp carries the id given to RegisterHotKey.
            if (msg == 0x0312)
            {
                if (wp.ToInt32() == 1) SetNavigation(!navigating);
                if (wp.ToInt32() == 2) Close();
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// This re-asserts the toolbar as topmost without moving, resizing or activating it, so it
        /// stays reachable above the overlay.
        /// </summary>
        void RaiseBar() { if (!closing && handle != IntPtr.Zero) SetWindowPos(handle, new IntPtr(-1), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010); }
        /// <summary>
        /// Schedule always stops the timer first, so each qualifying call restarts the full 1800 ms
        /// countdown.
        /// </summary>
        void Schedule() { timer.Stop(); if (!closing && !capturing && !busy && !drawing && !navigating && live.IsChecked == true && revision > sentRevision && ink.Strokes.Count > 0) timer.Start(); }
        void BeginStroke() { if (navigating || closing) return; drawing = true; timer.Stop(); }
        void EndStroke() { drawing = false; Schedule(); }

        /// <summary>
        /// If a query is already running, the change is only counted. Query's finally block calls
        /// Schedule, which picks up the newer revision.
        /// </summary>
        void Changed() { revision++; status.Text = busy ? "Cambios en espera: se consultará la última versión." : "Tinta actualizada. Usa NAVEGAR para manejar la ventana de debajo."; Schedule(); }
        void SetNavigation(bool value)
        {
            if (closing) return;
            navigating = value; timer.Stop(); drawing = false;
            // Releasing capture abandons any half-finished stroke when the mode switches.
            if (ink.IsMouseCaptured) ink.ReleaseMouseCapture(); if (ink.IsStylusCaptured) ink.ReleaseStylusCapture();
            ink.EditingMode = value ? InkCanvasEditingMode.None : drawingMode;
            ink.EditingModeInverted = value ? InkCanvasEditingMode.None : InkCanvasEditingMode.EraseByStroke;
            ink.IsHitTestVisible = !value;
            IntPtr h = new WindowInteropHelper(overlay).Handle; int ex = GetWindowLong(h, -20);
            // This toggles the transparent bit of the overlay's extended style. While it is set,
            // mouse input goes to the windows beneath.
            SetWindowLong(h, -20, value ? ex | 0x00000020 : ex & ~0x00000020);
            // The frame-changed flag makes the new extended style take effect while the overlay
            // stays topmost.
            SetWindowPos(h, new IntPtr(-1), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010 | 0x0020);
            mode.Content = value ? "NAVEGANDO · Dibujar ↗" : "DIBUJANDO · Navegar ↗";
            mode.Background = Brush(value ? "#A0E6C8" : "#F5C585"); mode.Foreground = Brush("#17382A"); mode.FontWeight = FontWeights.SemiBold;
            status.Text = value ? "Puedes hacer clic y desplazarte en la ventana de debajo. Ctrl+Mayús+T para dibujar." : "Dibuja con el lápiz. Ctrl+Mayús+T para navegar; la barra permanece accesible.";
            timer.Stop();
            RaiseBar();
        }
        /// <summary>
        /// Hides the toolbar, waits 120 ms for the screen to repaint, then copies the chosen
        /// monitor at pixel resolution, so the overlay's ink appears in the image. A second
        /// concurrent call throws instead of waiting.
        /// </summary>
        async Task<byte[]> Capture()
        {
            if (capturing || closing) throw new InvalidOperationException("Ya hay una captura en curso.");
            capturing = true; timer.Stop(); bar.Opacity = 0; try { await Task.Delay(120); if (closing) throw new OperationCanceledException();
            using (Bitmap shot = new Bitmap(screen.Bounds.Width, screen.Bounds.Height))
            {
                using (Graphics g = Graphics.FromImage(shot)) g.CopyFromScreen(screen.Bounds.Left, screen.Bounds.Top, 0, 0, screen.Bounds.Size);
                // The PNG bytes are returned. The finally block below still restores the toolbar
                // and reschedules.
                using (MemoryStream ms = new MemoryStream()) { shot.Save(ms, ImageFormat.Png); return ms.ToArray(); }
            }
            }
            finally { capturing = false; if (!closing) { bar.Opacity = 1; RaiseBar(); Schedule(); } }
        }

        async Task SaveCapture()
        {
            if (capturing || busy || closing) return;
            // The file name is stamped with local time. Nothing is written unless the save dialog
            // is confirmed, and capture errors appear in the status line.
            try { byte[] data = await Capture(); var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Imagen PNG|*.png", FileName = "Trazo-pantalla-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png" }; if (dialog.ShowDialog(bar) == true) { File.WriteAllBytes(dialog.FileName, data); status.Text = "Captura con tinta guardada."; } }
            catch (Exception ex) { status.Text = ex.Message; }
        }
        /// <summary>
        /// The body is deserialized before the status code is checked, so a bridge error body with
        /// an "error" key becomes the exception message. A body that is not JSON throws from the
        /// deserializer instead.
        /// </summary>
        async Task<Dictionary<string, object>> Get(string route)
        {
            HttpResponseMessage response = await http.GetAsync(baseUrl + route);
            Dictionary<string, object> result = json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
            if (!response.IsSuccessStatusCode) throw new Exception(result.ContainsKey("error") ? Convert.ToString(result["error"]) : "Error de conexión.");
            return result;
        }

        async Task Query()
        {
            if (busy || capturing || drawing || closing) return;
            // sentRevision is recorded before capture, so edits made during the query leave
            // revision higher and schedule another query afterwards.
            busy = true; sentRevision = revision; timer.Stop(); status.Text = "Capturando pantalla y anotaciones…";
            try
            {
                byte[] image = await Capture();
                // The limit applies to the raw PNG bytes, which grow by about a third once
                // base64-encoded.
                if (image.Length > 8500000) throw new Exception("La captura es demasiado grande. Reduce la resolución o usa Capturar ventana en el estudio.");
                Dictionary<string, object> session = await Get("/api/status");
                // A token is fetched fresh from the bridge on every query. Removing a header
                // before adding it prevents duplicate values, and these default headers also apply
                // to the later polling requests.
                http.DefaultRequestHeaders.Remove("X-Trazo-Token"); http.DefaultRequestHeaders.Add("X-Trazo-Token", Convert.ToString(session["token"]));
                http.DefaultRequestHeaders.Remove("Origin"); http.DefaultRequestHeaders.Add("Origin", baseUrl);
                var request = new { image = "data:image/png;base64," + Convert.ToBase64String(image), text = "Interpreta mis anotaciones de color sobre la pantalla. Responde a la pregunta manuscrita o explica lo señalado. Sé conciso y no ejecutes acciones externas.", history = history, source = "desktop" };
                HttpResponseMessage response = await http.PostAsync(baseUrl + "/api/ask", new StringContent(json.Serialize(request), Encoding.UTF8, "application/json"));
                Dictionary<string, object> job = json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
                if (!response.IsSuccessStatusCode) throw new Exception(Convert.ToString(job["error"]));
                status.Text = "Interpretando pantalla… Puedes seguir anotando.";
                DateTime start = DateTime.UtcNow;
                // The job is polled every 1.2 s until it finishes or errors, more than 255 s pass,
                // or the app starts closing.
                while (!closing)
                {
                    await Task.Delay(1200);
                    Dictionary<string, object> state = await Get("/api/jobs/" + Convert.ToString(job["id"]));
                    string jobStatus = Convert.ToString(state["status"]);
                    if (jobStatus == "error") throw new Exception(Convert.ToString(state["error"]));
                    if (jobStatus == "done")
                    {
                        string text = Convert.ToString(state["text"]);
                        answer.Text = text; answerScroll.Visibility = Visibility.Visible;
                        history.Add(new Dictionary<string, string> { { "role", "assistant" }, { "text", text } });
                        // Each reply is appended as the newest entry, so dropping index 0 keeps
                        // the 8 most recent replies.
                        if (history.Count > 8) history.RemoveAt(0);
                        status.Text = "Respuesta lista · tus marcas siguen en pantalla.";
                        break;
                    }
                    if ((DateTime.UtcNow - start).TotalSeconds > 255) throw new Exception("La consulta ha tardado demasiado.");
                }
            }
            catch (Exception ex) { if (!closing) { live.IsChecked = false; status.Text = "No se pudo consultar: " + ex.Message; } }
            finally { busy = false; if (!closing) Schedule(); }
        }

        /// <summary>
        /// Every path into closing comes here, and the window Closing events call it again. The
        /// closing flag makes repeat calls return at once. Shutdown is queued on the dispatcher so
        /// it runs after the current handler finishes.
        /// </summary>
        void Close()
        {
            if (closing) return; closing = true; if (timer != null) timer.Stop(); if (handle != IntPtr.Zero) { UnregisterHotKey(handle, 1); UnregisterHotKey(handle, 2); }
            http.CancelPendingRequests();
            Application.Current.Dispatcher.BeginInvoke(new Action(() => Application.Current.Shutdown()));
        }
    }
}
