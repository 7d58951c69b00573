/*
 * Converts a DWG or DXF drawing by loading an embedded HTML engine into a hidden WebView2 window,
 * serving both the engine and the input file through intercepted requests, and collecting the
 * converted bytes from web messages into a uniquely named partial file. Main checks the arguments,
 * opens the streams and runs the form's message loop. It moves the partial file to the target path
 * only on a zero result. Start, Resource and Message all end through Finish, whose first call
 * fixes the exit code and closes the form.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal sealed class QuariRaDwgRunner : Form {
    private const string Origin = "https://zeldwg.invalid";
    private readonly FileStream source;
    private readonly FileStream output;
    private readonly string format;
    private readonly string profile;
    private Stream engine;
    private CoreWebView2Environment environment;
    private bool finished;
    /// <summary>
    /// Result and Failure keep these defaults when the window closes without Finish having run, so
    /// Main then reports an interruption with code 22.
    /// </summary>
    internal int Result = 22;
    internal string Failure = "Konvertierung wurde unterbrochen.";
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 view =
        new Microsoft.Web.WebView2.WinForms.WebView2();
    /// <summary>
    /// The interval is in milliseconds, so a conversion has 120 seconds from Start before the tick
    /// calls Finish with code 22.
    /// </summary>
    private readonly Timer timeout = new Timer { Interval = 120000 };

    /// <summary>
    /// ext becomes the format query value and data is the folder given to WebView2 as its user data
    /// directory. The form is invisible, and conversion begins only once it is shown.
    /// </summary>
    private QuariRaDwgRunner(FileStream input, FileStream target, string ext, string data) {
        source = input;
        output = target;
        format = ext;
        profile = data;
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        Opacity = 0.0;
        Width = 80;
        Height = 60;
        Controls.Add(view);
        view.Dock = DockStyle.Fill;
        Shown += Start;
        timeout.Tick += delegate {
            Finish(22, "Zeitlimit für den QuariRa-Konverter erreicht.");
        };
    }

    /// <summary>
    /// Nothing awaits this async void handler, so every exception, including those from the awaits,
    /// is caught here and routed to Finish.
    /// </summary>
    private async void Start(object sender, EventArgs args) {
        timeout.Start();
        try {
            engine = Assembly.GetExecutingAssembly().GetManifestResourceStream("QuariRa.Dwg.html");
            if (engine == null) throw new InvalidDataException("Eingebetteter Konverter fehlt.");
            // The environment is kept in a field because Resource needs it to build responses.
            environment = await CoreWebView2Environment.CreateAsync(null, profile, null);
            await view.EnsureCoreWebView2Async(environment);
            CoreWebView2 web = view.CoreWebView2;
            web.Settings.AreDevToolsEnabled = false;
            web.Settings.AreHostObjectsAllowed = false;
            web.Settings.AreDefaultContextMenusEnabled = false;
            // Any navigation other than to the exact engine page address is cancelled, including
            // links or redirects started by the page.
            web.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
                if (e.Uri != Origin + "/index.html?format=" + format) e.Cancel = true;
            };
            // The "*" filter sends every request of every kind to Resource, so nothing is fetched
            // from the network. Requests that do not match get a 404 response.
            web.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            web.WebResourceRequested += Resource;
            web.WebMessageReceived += Message;
            web.ProcessFailed += delegate {
                Finish(22, "Die lokale Konverter-Laufzeit wurde beendet.");
            };
            web.Navigate(Origin + "/index.html?format=" + format);
        } catch (Exception e) {
            Finish(22, e.Message);
        }
    }

    /// <summary>
    /// Serves exactly two GET addresses: the engine page from the embedded resource, and /input
    /// from the opened drawing. Content-Length is taken from each stream's Length.
    /// </summary>
    private void Resource(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
        try {
            string uri = e.Request.Uri;
            string method = e.Request.Method;
            Stream stream = null;
            string type = "application/octet-stream";
            if (method == "GET" && uri == Origin + "/index.html?format=" + format) {
                stream = engine;
                type = "text/html; charset=utf-8";
            } else if (method == "GET" && uri == Origin + "/input") {
                stream = source;
            }
            e.Response = stream == null
                ? environment.CreateWebResourceResponse(null , 404, "Not Found",
                    "Cache-Control: no-store")
                : environment.CreateWebResourceResponse(stream, 200, "OK",
                    "Content-Type: " + type + "\r\nContent-Length: " + stream.Length +
                    "\r\nCache-Control: no-store");
        } catch (Exception exception) {
            Finish(22, exception.Message);
        }
    }

    /// <summary>
    /// Messages from any other page, or arriving after Finish, are ignored. The first character
    /// selects the kind of message and the rest is its payload.
    /// </summary>
    private void Message(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
        if (finished || e.Source != Origin + "/index.html?format=" + format) return;
        try {
            string value = e.TryGetWebMessageAsString();
            if (string.IsNullOrEmpty(value)) throw new InvalidDataException("Leere Konverterantwort.");
            char kind = value[0];
            if (kind == 'B') {
                // The length cap also counts the kind character and bounds each block before it is
                // decoded and appended in arrival order.
                if (value.Length > 43700) throw new InvalidDataException("Ungültiger Ausgabeblock.");
                byte[] block = Convert.FromBase64String(value.Substring(1));
                output.Write(block, 0, block.Length);
            } else if (kind == 'N') {
                if (value.Length > 1600) throw new InvalidDataException("Ungültiger Importhinweis.");
                // The note is re-encoded as Base64 of its UTF-8 bytes, so line breaks in it cannot
                // split the ZELMODEL line on standard output.
                Console.WriteLine("ZELMODEL=" + Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(value.Substring(1))));
            } else if (kind == 'K') {
                long length;
                // The engine reports its total byte count. For example, K1024 succeeds only if
                // exactly 1024 bytes were written, and counts below 6 are always rejected.
                if (!long.TryParse(value.Substring(1), out length) || length < 6 || length != output.Length)
                    throw new InvalidDataException("Unvollständige Konverterausgabe.");
                // Flush(true) pushes the data through to disk before Main moves the file into
                // place.
                output.Flush(true);
                Finish(0, null);
            } else if (kind == 'U') {
                Finish(20, value.Substring(1));
            } else if (kind == 'E') {
                Finish(22, value.Substring(1));
            } else {
                throw new InvalidDataException("Ungültige Konverterantwort.");
            }
        } catch (Exception exception) {
            Finish(22, exception.Message);
        }
    }

    /// <summary>
    /// Only the first call has any effect, so a late timer tick or process failure cannot overwrite
    /// an outcome. Close is posted with BeginInvoke so the current handler finishes first, and
    /// closing the form ends Application.Run in Main.
    /// </summary>
    private void Finish(int code, string message) {
        if (finished) return;
        finished = true;
        Result = code;
        Failure = message;
        timeout.Stop();
        BeginInvoke(new Action(Close));
    }

    [STAThread]
    private static int Main(string[] args) {
        string transient = null;
        string workingRoot = null;
        try {
            if (args.Length < 2 || args.Length > 3)
                throw new ArgumentException("QuariRa.Dwg.exe Eingabe Ausgabe [ACAD2000]");
            string inputPath = Path.GetFullPath(args[0]);
            string outputPath = Path.GetFullPath(args[1]);
            string from = Path.GetExtension(inputPath).ToLowerInvariant();
            string to = Path.GetExtension(outputPath).ToLowerInvariant();
            if (!((from == ".dxf" && to == ".dwg") || (from == ".dwg" && to == ".dxf")))
                throw new ArgumentException("DWG und DXF als Dateiendungen verwenden.");
            if (File.Exists(outputPath))
                throw new IOException("Die Zieldatei existiert bereits.");
            // A third argument must be ACAD2000, or MODELL with DWG input. Anything else exits
            // with 20 before any file is created.
            if (args.Length == 3 && args[2] != "ACAD2000" && (from != ".dwg" || args[2] != "MODELL")) {
                Console.Error.WriteLine("Ausgabeformat benötigt den Kompatibilitätskonverter.");
                return 20;
            }
            workingRoot = Path.Combine(Path.GetTempPath(), "QuariRa-DWG-" + Guid.NewGuid().ToString("N"));
            // The random suffix keeps the partial file unique beside the target, so a half-written
            // result never appears under the target name.
            transient = outputPath + ".part-" + Guid.NewGuid().ToString("N");
            using (FileStream input = File.OpenRead(inputPath)) {
                if (input.Length > 32 * 1024 * 1024L) {
                    Console.Error.WriteLine("Zeichnung grösser als 32 MiB.");
                    return 20;
                }
                using (FileStream partial = new FileStream(transient, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                using (QuariRaDwgRunner form = new QuariRaDwgRunner(input, partial,
                    args.Length == 3 && args[2] == "MODELL" ? "model" : from.Substring(1), workingRoot)) {
                    Application.Run(form);
                    // The engine stream and timer are disposed here once the message loop has
                    // ended.
                    if (form.engine != null) form.engine.Dispose();
                    form.timeout.Dispose();
                    if (form.Result != 0) {
                        Console.Error.WriteLine(form.Failure);
                        return form.Result;
                    }
                }
            }
            // Move throws if the target has appeared in the meantime. Clearing transient
            // afterwards stops the finally block from deleting the finished file.
            File.Move(transient, outputPath);
            transient = null;
            return 0;
        } catch (Exception exception) {
            Console.Error.WriteLine(exception.Message);
            return 22;
        } finally {
            // Cleanup errors are swallowed so they cannot replace the exit code already chosen.
            try { if (transient != null) File.Delete(transient); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            try { if (workingRoot != null && Directory.Exists(workingRoot))
                Directory.Delete(workingRoot, true); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
