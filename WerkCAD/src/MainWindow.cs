/*
 * Hosts the drawing page in a WebView2 control and acts as its native side. The page posts JSON
 * messages that OnMessage routes by their type field, and each request is answered by a message
 * carrying the caller's id. A drawing to open is copied into its own folder, converted from DWG if
 * needed, and served to the page through a URL keyed by a random token; the page's import-done
 * reply decides which copies are kept. Saves arrive whole or as staged base64 chunks, pass licence
 * checks and a conflict guard, and are written by replacing the target. Reference files are polled
 * on a timer, cloud backups are written into a chosen synced folder, and a hidden self-test mode
 * writes its outcome to a JSON report.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WerkCAD
{
    /// <summary>
    /// Holds all state shared between the page and the native side. Event handlers and timer ticks
    /// run on the UI thread and resume there after each await, which is why plain bool flags such
    /// as cloudBusy and referencePollBusy are enough to stop overlapping async runs.
    /// </summary>
    internal sealed class MainWindow : Form
    {
        /// <summary>
        /// Base of the URLs the page uses to fetch drawing copies. The part after it is a transfer
        /// token, and ServeDrawing answers only GET requests whose remainder is a key of transfers.
        /// </summary>
        private const string TransferPrefix = "https://briribex-files.local/drawing/";
        private readonly WebView2 browser = new WebView2();
        /// <summary>
        /// Root for the language and cloud settings, the browser profile, the page assets, staged
        /// saves and conversion folders.
        /// </summary>
        private readonly string? dataDirectory;
        /// <summary>
        /// When set, the window runs the self-test: it stays hidden, skips dialogs and writes its
        /// result as JSON to this path.
        /// </summary>
        private readonly string? smokeReport;
        /// <summary>
        /// A drawing queued to open after the page's first completed navigation.
        /// </summary>
        private readonly string? pendingFile;
        private readonly Label loading = new Label();
        private CoreWebView2Environment? environment;
        private string? activeDrawingPath;
        /// <summary>
        /// Fingerprint of the active drawing as it was last opened or saved here. SaveNativeAsync
        /// hands it to the conflict guard when saving back to that same path.
        /// </summary>
        private string? activeDrawingFingerprint;
        /// <summary>
        /// Held between OpenFileAsync and the page's import-done message; it becomes
        /// activeDrawingFingerprint only if the import succeeds.
        /// </summary>
        private string? pendingOpenFingerprint;
        private string uiLanguage = "de";
        /// <summary>
        /// Held with pendingOpenFingerprint while the page imports the drawing; it becomes
        /// activeDrawingPath only on success.
        /// </summary>
        private string? pendingOpenPath;
        /// <summary>
        /// True when the last import reported warnings or came from DWG. A plain document save then
        /// asks for a target instead of writing back over the source.
        /// </summary>
        private bool currentSourceIncomplete;
        /// <summary>
        /// The imported source path that SaveNativeAsync refuses as a target while the source
        /// counts as incomplete.
        /// </summary>
        private string? protectedImportPath;
        /// <summary>
        /// canClose lets the next Close pass OnClosing and silences OnMessage and
        /// PostNativeMessage; closeRequested stops a second close attempt from starting another
        /// save prompt; startedTests keeps the self-test script to a single run even if navigation
        /// completes again.
        /// </summary>
        private bool closeRequested, canClose, startedTests;
        /// <summary>
        /// Completed by the page's close-save-result message while OnClosing waits for a save
        /// before closing.
        /// </summary>
        private TaskCompletionSource<bool>? closeSavePending;
        private NativeServices? services;
        private System.Windows.Forms.Timer? timeout;
        /// <summary>
        /// Full paths the user picked through the reference dialog; only these may be passed to
        /// WatchReferences. Comparison ignores case, as Windows paths do.
        /// </summary>
        private readonly HashSet<string> approvedReferencePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each watched path to its last seen signature from ReferenceSignature; a poll
        /// reloads a file only when its current signature differs.
        /// </summary>
        private readonly Dictionary<string, string> watchedReferences = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private System.Windows.Forms.Timer? referenceTimer;
        /// <summary>
        /// Set while a poll runs, because a timer tick can fire again while the previous async poll
        /// is still awaiting a conversion.
        /// </summary>
        private bool referencePollBusy;
        /// <summary>
        /// Cache filled on first use by CloudSettings and replaced when the page reconfigures
        /// backups.
        /// </summary>
        private CloudBackupSettings? cloudSettings;
        /// <summary>
        /// Blocks a second backup and any reconfiguration while a backup is being written.
        /// </summary>
        private bool cloudBusy;
        /// <summary>
        /// SHA-256 of the last backed-up content per document id, held only in memory. An identical
        /// later backup is skipped unless forced, and after a restart the first backup of each
        /// drawing is always written.
        /// </summary>
        private readonly Dictionary<string, string> cloudHashes = new Dictionary<string, string>();
        /// <summary>
        /// Maps a chunked-upload ticket to its temporary file under Transfers. Entries go when a
        /// save consumes them or a chunk fails; any left are deleted when the window closes.
        /// </summary>
        private readonly Dictionary<string, string> stagedSaves = new Dictionary<string, string>();
        /// <summary>
        /// Live drawing copies by token; only tokens found here are served to the page.
        /// </summary>
        private readonly Dictionary<string, DrawingTransfer> transfers = new Dictionary<string, DrawingTransfer>();
        /// <summary>
        /// pendingDrawing is the copy the page is importing now; archiveDrawing keeps the copy of
        /// the last imported DWG so a later .zip save can include the original file.
        /// </summary>
        private DrawingTransfer? pendingDrawing, archiveDrawing;
        /// <summary>
        /// Non-null while an open is in progress. Completed by import-done, and while set, another
        /// OpenFileAsync returns false at once.
        /// </summary>
        private TaskCompletionSource<bool>? openResult;

        /// <summary>
        /// One copied drawing in its own folder under Conversions, named by Token. Source is the
        /// byte copy of the picked file; Content is what the page downloads, equal to Source except
        /// for DWG, where it is the converted working.dxf.
        /// </summary>
        private sealed class DrawingTransfer
        {
            public string? Token, Folder, Source, Content, Name, Format, Notice, Fingerprint, OriginalPath, ReaderFallback;
            /// <summary>
            /// Builds the object the page receives to fetch and label the drawing. length is read
            /// from the Content file at call time, so that file must still exist.
            /// </summary>
            public object Description()
            {
                return new
                {
                    url = TransferPrefix + Token,
                    name = Name,
                    format = Format,
                    sourceName = Path.GetFileName(OriginalPath),
                    notice = Notice,
                    fallback = ReaderFallback,
                    length = new FileInfo(Content!).Length
                };
            }
        }

        /// <summary>
        /// Builds the form and a loading overlay and leaves all WebView2 setup to StartAsync once
        /// the window is shown. A null data argument falls back to Program.DefaultDataDirectory.
        /// </summary>
        public MainWindow(string? data, string? smoke, string? file)
        {
            dataDirectory = data ?? Program.DefaultDataDirectory();
            smokeReport = smoke;
            pendingFile = file;
            Text = "BRIRIBEX · 2D-Zeichenstudio";
            ClientSize = new System.Drawing.Size(1440, 900);
            MinimumSize = new System.Drawing.Size(960, 680);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.FromArgb(21, 26, 32);
            Font = new System.Drawing.Font("Segoe UI", 9f);
            AutoScaleMode = AutoScaleMode.Dpi;
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            browser.Dock = DockStyle.Fill;
            browser.DefaultBackgroundColor = BackColor;
            Controls.Add(browser);
            loading.Text = "BRIRIBEX\nDein Zeichenstudio wird geladen …";
            loading.Font = new System.Drawing.Font("Segoe UI", 20f);
            loading.ForeColor = System.Drawing.Color.FromArgb(241, 245, 249);
            loading.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            loading.Dock = DockStyle.Fill;
            loading.BackColor = System.Drawing.Color.FromArgb(7, 20, 33);
            loading.Text = "Zeichenstudio wird gestartet …";
            loading.Font = new System.Drawing.Font("Segoe UI", 14f);
            var launchProgress = new ProgressBar { Style = ProgressBarStyle.Marquee, Width = 270, Height = 8, MarqueeAnimationSpeed = 30 };
            var launchMark = new PictureBox { Width = 330, Height = 82, SizeMode = PictureBoxSizeMode.Zoom };
            // Shows the brand image only when the embedded resource exists. The decoded image is
            // copied into a new Bitmap so the picture box no longer needs the stream, which is
            // closed at the end of this block.
            using (var stream = typeof(Program).Assembly.GetManifestResourceStream("WerkCAD.Brand.png"))
                if (stream != null)
                    using (var image = System.Drawing.Image.FromStream(stream))
                        launchMark.Image = new System.Drawing.Bitmap(image);
            loading.Controls.Add(launchMark);
            loading.Controls.Add(launchProgress);
            // Keeps the mark and the progress bar centred as the overlay resizes; 330 and 270 are
            // their widths. For a 1440-wide overlay the mark lands at x = (1440 - 330) / 2 = 555.
            loading.SizeChanged += delegate
            {
                launchMark.Location = new System.Drawing.Point((loading.Width - 330) / 2, loading.Height / 2 - 140);
                launchProgress.Location = new System.Drawing.Point((loading.Width - 270) / 2, loading.Height / 2 + 46);
            };
            Controls.Add(loading);
            loading.BringToFront();
            // In self-test the window is invisible and absent from the taskbar, yet still runs the
            // full load path.
            if (smokeReport != null)
            {
                ShowInTaskbar = false;
                Opacity = 0.0;
            }
            // StartAsync is awaited from Shown, so setup begins once the form is on screen with
            // the loading overlay in front.
            Shown += async delegate { await StartAsync(); };
            FormClosing += OnClosing;
            // Cleanup on close: stops the reference timer, disposes the browser, and deletes every
            // staged upload and every transfer folder still held.
            FormClosed += delegate
            {
                if (referenceTimer != null) referenceTimer.Dispose();
                browser.Dispose();
                foreach (string path in stagedSaves.Values)
                    try { File.Delete(path); } catch (IOException) { }
                foreach (DrawingTransfer item in transfers.Values.ToArray()) ForgetTransfer(item);
            };
        }

        /// <summary>
        /// Prepares the data folders, restores the saved UI language, writes the page into the
        /// asset folder, creates the WebView2 environment and injects startup globals before
        /// navigating. A missing runtime shows a notice and closes, or fails the self-test; any
        /// other error goes to Fail.
        /// </summary>
        private async Task StartAsync()
        {
            try
            {
                Directory.CreateDirectory(dataDirectory!);
                services = new NativeServices(dataDirectory!, smokeReport != null, this);
                // Only the four known language codes are taken from Language.txt; anything else
                // leaves the default de.
                string languageSetting = Path.Combine(dataDirectory!, "Language.txt");
                if (File.Exists(languageSetting))
                {
                    string savedLanguage = File.ReadAllText(languageSetting, Encoding.UTF8).Trim();
                    if (new[] { "de", "en", "fr", "it" }.Contains(savedLanguage))
                        uiLanguage = savedLanguage;
                }
                string userData = Path.Combine(dataDirectory!, "Profile");
                string assets = Path.Combine(dataDirectory!, "Assets", Program.Version);
                Directory.CreateDirectory(assets);
                PreparePdfAssets(assets);
                string html = Program.Resource("WerkCAD.Desktop.html");
                string page = Path.Combine(assets, "index.html");
                // index.html is rewritten only when its text differs from the embedded page, so an
                // unchanged page is not written on every start.
                if (!File.Exists(page) || File.ReadAllText(page, Encoding.UTF8) != html)
                    File.WriteAllText(page, html, new UTF8Encoding(false));
                var options = new CoreWebView2EnvironmentOptions { Language = "de-DE" };
                // The Profile folder holds the browser's own storage, including the localStorage
                // copy that OnClosing writes.
                environment = await CoreWebView2Environment.CreateAsync(null, userData, options);
                await browser.EnsureCoreWebView2Async(environment);
                var core = browser.CoreWebView2;
                // Scripts added here run in every new document before the page's own scripts, so
                // the page can read these globals at startup; they must be registered before
                // Navigate. showWelcome is false when a file is queued to open or in self-test.
                await core.AddScriptToExecuteOnDocumentCreatedAsync("window.BRIRIBEX_APP_INFO=" + Program.Json.Serialize(new
                {
                    version = Program.Version,
                    dwg = NativeExchange.SupportsDwg(),
                    showWelcome = pendingFile == null && smokeReport == null
                }) + ";");
                Configure(core);
                await core.AddScriptToExecuteOnDocumentCreatedAsync("window.BRIRIBEX_LICENSE=" + Program.Json.Serialize(services.LicenseStatus()) + ";");
                await core.AddScriptToExecuteOnDocumentCreatedAsync("window.WERKCAD_RECOVERY=" + Program.Json.Serialize(services.ReadRecovery()) + ";");
                // Serves the asset folder under the host name that NavigationStarting, OnMessage
                // and the CORS header in ServeDrawing all check for.
                core.SetVirtualHostNameToFolderMapping("werkcad.local", assets,
                    CoreWebView2HostResourceAccessKind.DenyCors);
                // Drawing copies go through ServeDrawing rather than a folder mapping, so only
                // registered tokens can be fetched.
                core.AddWebResourceRequestedFilter(TransferPrefix + "*",
                    CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += ServeDrawing;
                core.WebMessageReceived += OnMessage;
                core.DocumentTitleChanged += delegate { Text = core.DocumentTitle + " · Windows"; };
                // Cancels navigation to any other host or to an unparsable address; only
                // about:blank passes besides werkcad.local.
                core.NavigationStarting += delegate(object? s, CoreWebView2NavigationStartingEventArgs e)
                {
                    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? u) || (u.Host != "werkcad.local" && e.Uri != "about:blank")) e.Cancel = true;
                };
                // Runs after every completed navigation: hides the overlay, opens the queued file,
                // and in self-test takes a screenshot and runs the test script once.
                core.NavigationCompleted += async delegate(object? s, CoreWebView2NavigationCompletedEventArgs e)
                {
                    if (!e.IsSuccess)
                    {
                        Fail("Die Zeichenoberfläche konnte nicht geladen werden: " + e.WebErrorStatus);
                        return;
                    }
                    loading.Visible = false;
                    if (pendingFile != null) await OpenFileAsync(pendingFile);
                    if (smokeReport != null && !startedTests)
                    {
                        startedTests = true;
                        await Task.Delay(300);
                        using (FileStream image = File.Create(Path.Combine(dataDirectory!, "BRIRIBEX-Desktop.png")))
                            await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
                        await core.ExecuteScriptAsync(Program.Resource("WerkCAD.Smoke.js"));
                    }
                };
                if (smokeReport != null)
                {
                    // Self-test watchdog: 600000 ms is ten minutes, after which the test fails
                    // unless a smoke-result has stopped the timer.
                    timeout = new System.Windows.Forms.Timer { Interval = 600000 };
                    timeout.Tick += delegate { timeout.Stop(); Fail("Zeitüberschreitung beim Windows-Funktionstest."); };
                    timeout.Start();
                }
                core.Navigate("https://werkcad.local/index.html");
            }
            catch (WebView2RuntimeNotFoundException)
            {
                if (smokeReport != null) { Fail("Microsoft Edge WebView2 Runtime fehlt."); return; }
                MessageBox.Show("Microsoft Edge WebView2 Runtime x64 fehlt. Bitte über Microsoft installieren und BririBex erneut starten.",
                    "BririBex");
                // canClose lets this Close pass OnClosing without any prompt.
                canClose = true; Close();
            }
            catch (Exception exception)
            {
                Fail(exception.ToString());
            }
        }

        /// <summary>
        /// Restricts a web view to the app's own interface: no context menu, dev tools, browser
        /// shortcuts, status bar, built-in error page or zoom, and every permission request is
        /// denied. Applied to the main view and to each print view.
        /// </summary>
        private static void Configure(CoreWebView2 core)
        {
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsBuiltInErrorPageEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsWebMessageEnabled = true;
            core.PermissionRequested += delegate(object? s, CoreWebView2PermissionRequestedEventArgs e)
            { e.State = CoreWebView2PermissionState.Deny; };
        }

        /// <summary>
        /// All replies to the page pass through here. Once closing is allowed or the controls are
        /// disposed, messages are dropped instead of being posted to a dead view.
        /// </summary>
        private void PostNativeMessage(string json)
        {
            if (canClose || IsDisposed || browser.IsDisposed) return;
            browser.CoreWebView2?.PostWebMessageAsJson(json);
        }

        /// <summary>
        /// Dispatches each page message by its type field. Being an async void event handler, it
        /// catches every failure itself and shows it, or fails the self-test. Messages whose source
        /// is not https on the werkcad.local host are ignored.
        /// </summary>
        private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (canClose || IsDisposed || browser.IsDisposed) return;
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out Uri? source) ||
                source.Scheme != "https" || source.Host != "werkcad.local") return;
            try
            {
                var message = Program.Json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                string kind = message.ContainsKey("type") ? Convert.ToString(message["type"])! : "";
                // Feature and cloud messages may carry their payload in documentBase65 as base64
                // of UTF-8 text, which is decoded into data before routing. The 70 MiB text limit
                // is checked before decoding: 73,400,320 characters decode to at most 55,050,240
                // bytes, so the 50 MiB byte check still applies. The strict UTF8Encoding throws on
                // invalid byte sequences.
                if (kind == "feature" || kind == "cloud")
                {
                    if (message.ContainsKey("documentBase65"))
                    {
                        var documentTransport = message["documentBase65"] as string;
                        if (documentTransport == null || documentTransport.Length > 70u * 1024 * 1024)
                            throw new InvalidDataException("Sicherungsdaten sind zu gross.");
                        byte[] documentBytes = Convert.FromBase64String(documentTransport);
                        if (documentBytes.Length > 50 * 1024 * 1024)
                            throw new InvalidDataException("Sicherung grösser als 50 MB.");
                        message.Remove("documentBase65");
                        message["data"] = new UTF8Encoding(false, true).GetString(documentBytes);
                    }
                }
                // Ends the wait in OnClosing; ok false keeps the window open.
                if (kind == "close-save-result")
                {
                    if (closeSavePending != null) closeSavePending.TrySetResult(Convert.ToBoolean(message["ok"]));
                    return;
                }
                // The page reports whether it took in the drawing offered by OpenFileAsync. On
                // success the pending path and fingerprint become the active document; any warning
                // or a DWG source marks it incomplete and protects the source path from being
                // overwritten.
                if (kind == "import-done")
                {
                    bool imported = message.ContainsKey("ok") && Convert.ToBoolean(message["ok"]);
                    if (imported && pendingOpenPath != null)
                    {
                        activeDrawingPath = pendingOpenPath;
                        activeDrawingFingerprint = pendingOpenFingerprint;
                        currentSourceIncomplete = Convert.ToInt32(message["warnings"]) > 0 || (pendingDrawing != null && pendingDrawing.Format == "dwg");
                        protectedImportPath = currentSourceIncomplete ? activeDrawingPath : null;
                    }
                    // After a successful import a DWG copy becomes the archive and the previous
                    // archive is released; any other format leaves no archive.
                    if (imported && pendingDrawing != null)
                    {
                        ForgetTransfer(archiveDrawing);
                        archiveDrawing = pendingDrawing.Format == "dwg" ? pendingDrawing : null;
                    }
                    // For a successful DWG import pendingDrawing and archiveDrawing are the same
                    // object, so only its working.dxf is deleted and the source copy stays for the
                    // archive. A failed or non-DWG import drops the pending copy's whole folder.
                    if (!ReferenceEquals(pendingDrawing, archiveDrawing))
                        ForgetTransfer(pendingDrawing);
                    else if (archiveDrawing != null)
                    {
                        try { File.Delete(archiveDrawing.Content); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    }
                    pendingDrawing = null;
                    pendingOpenPath = null;
                    // Wakes OpenFileAsync with the outcome; the fields above are already reset.
                    if (openResult != null) openResult.TrySetResult(imported);
                    return;
                }
                // The page no longer needs a reference copy. The pending import and the archive
                // are never released this way.
                if (kind == "release-reference")
                {
                    if (transfers.TryGetValue(Convert.ToString(message["token"])!, out var item) &&
                        !ReferenceEquals(item, pendingDrawing) && !ReferenceEquals(item, archiveDrawing))
                        ForgetTransfer(item);
                    return;
                }
                // A new or cleared document drops the DWG archive and every active or pending
                // path, so the next save asks for a target.
                if (kind == "reset-document")
                {
                    ForgetTransfer(archiveDrawing);
                    archiveDrawing = null;
                    protectedImportPath = null;
                    activeDrawingPath = null;
                    activeDrawingFingerprint = null;
                    pendingOpenPath = null;
                    pendingOpenFingerprint = null;
                    currentSourceIncomplete = false;
                    return;
                }
                // The page could not fetch or read an offered drawing.
                if (kind == "drawing-transfer-error")
                {
                    string error = Convert.ToString(message["error"])!;
                    if (smokeReport != null) Fail(error);
                    else MessageBox.Show(error, "Zeichnung öffnen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // save-chunk appends to a staged file, and a later save message names that ticket
                // in its staged field.
                if (kind == "save-chunk")
                {
                    StageSave(message);
                    return;
                }
                if (kind == "save")
                {
                    await SaveNativeAsync(message);
                    return;
                }
                if (kind == "cloud")
                {
                    await CloudNativeAsync(message);
                    return;
                }
                if (kind == "feature") { await FeatureRequestAsync(message); return; }
                // Only known languages are stored; the choice selects the translation column in
                // NativeText and persists to Language.txt for the next start.
                if (kind == "ui-language")
                {
                    string language = Convert.ToString(message["language"])!;
                    if (new[] { "de", "en", "fr", "it" }.Contains(language))
                    {
                        uiLanguage = language;
                        File.WriteAllText(Path.Combine(dataDirectory!, "Language.txt"), language, Encoding.UTF8);
                    }
                    return;
                }
                else if (kind == "open-drawing" || kind == "read-reference") { await SelectNativeDrawing(message, kind == "read-reference"); return; }
                else if (kind == "smoke-result" && smokeReport != null)
                {
                    if (timeout != null) timeout.Stop();
                    message["desktopVersion"] = Program.Version;
                    message["runtimeVersion"] = environment!.BrowserVersionString;
                    File.WriteAllText(smokeReport, Program.Json.Serialize(message), new UTF8Encoding(false));
                    using (FileStream image = File.Create(Path.Combine(dataDirectory!, "BRIRIBEX-Test.png")))
                        await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
                    canClose = true;
                    Close();
                }
            }
            catch (Exception exception)
            {
                // Errors arriving after closing has begun are dropped.
                if (canClose || IsDisposed || browser.IsDisposed) return;
                if (smokeReport != null) Fail(exception.ToString());
                else MessageBox.Show("Die Aktion konnte nicht abgeschlossen werden:\n\n" + exception.Message,
                    "BRIRIBEX", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Summarises a file as its length and last write time in ticks, for example 2048 followed
        /// by a colon and the tick count for a 2048-byte file. A missing file yields the fixed word
        /// missing. Any change of size or write time changes the signature.
        /// </summary>
        private string ReferenceSignature(string path)
        {
            var file = new FileInfo(path);
            if (!file.Exists) return "missing";
            return file.Length + ":" + file.LastWriteTimeUtc.Ticks;
        }

        /// <summary>
        /// Replaces the whole watch list with the message's paths and answers with a
        /// feature-result. At most 64 paths are allowed, and each must first have been picked
        /// through the reference dialog. The current signature of each is stored, so only changes
        /// after this call trigger a reload. Any error empties the list and leaves the timer
        /// stopped.
        /// </summary>
        private void WatchReferences(Dictionary<string, object> message)
        {
            string id = Convert.ToString(message["id"])!;
            string? reason = null;
            bool ok = false;
            try
            {
                if (referenceTimer != null) referenceTimer.Stop();
                watchedReferences.Clear();
                // A missing paths key watches nothing, which clears the list.
                object[] paths = message.ContainsKey("paths") ? ((IEnumerable)message["paths"]).Cast<object>().ToArray() : new object[0];
                if (paths.Length > 64) throw new InvalidDataException("Maximal 64 automatische Referenzen.");
                foreach (object item in paths)
                {
                    string path = Path.GetFullPath(Convert.ToString(item)!);
                    if (!approvedReferencePaths.Contains(path))
                        throw new InvalidOperationException("Die Quelldatei muss zuerst über Referenz anfügen oder Neu laden ausgewählt werden: " + Path.GetFileName(path));
                    watchedReferences[path] = ReferenceSignature(path);
                }
                // The timer is created once and reused; it starts only when something is watched,
                // so an empty list leaves it stopped.
                if (referenceTimer == null)
                {
                    referenceTimer = new System.Windows.Forms.Timer { Interval = 1500 };
                    referenceTimer.Tick += async delegate { await PollReferencesAsync(); };
                }
                if (watchedReferences.Count > 0) referenceTimer.Start();
                ok = true;
            }
            catch (Exception exception)
            {
                watchedReferences.Clear();
                reason = exception.Message;
            }
            PostNativeMessage(Program.Json.Serialize(new { type = "feature-result", id, ok, error = reason, count = watchedReferences.Count }));
        }

        /// <summary>
        /// Runs on each 1.5-second tick and compares each watched file's signature with the stored
        /// one. A changed file is copied and converted again and sent as reference-update. The
        /// stored signature is updated only once the outcome is final, so an unfinished change is
        /// retried on the next tick.
        /// </summary>
        private async Task PollReferencesAsync()
        {
            if (referencePollBusy || browser.CoreWebView2 == null) return;
            referencePollBusy = true;
            try
            {
                // Loops over a copy of the keys because entries are updated inside the loop and
                // WatchReferences may replace the list while this poll awaits; a path it removed
                // is skipped and never stored again.
                foreach (string path in watchedReferences.Keys.ToArray())
                {
                    string signature = ReferenceSignature(path);
                    if (!watchedReferences.TryGetValue(path, out string? stored) || signature == stored) continue;
                    // A vanished file is reported once: storing missing keeps later ticks quiet
                    // until the file returns with a new signature.
                    if (signature == "missing")
                    {
                        watchedReferences[path] = signature;
                        PostNativeMessage(Program.Json.Serialize(new { type = "reference-update", path, ok = false, error = "Referenzdatei ist nicht erreichbar." }));
                        continue;
                    }
                    try
                    {
                        DrawingTransfer item = await PrepareDrawingAsync(path);
                        // If the file changed again during the conversion, that copy is dropped
                        // and the stored signature is left alone, so the next tick converts the
                        // newer content. A path no longer watched drops its copy the same way.
                        if (!watchedReferences.ContainsKey(path) || ReferenceSignature(path) != signature) { ForgetTransfer(item); continue; }
                        watchedReferences[path] = signature;
                        PostNativeMessage(Program.Json.Serialize(new { type = "reference-update", path, name = item.Name, ok = true, file = item.Description() }));
                    }
                    catch (IOException)
                    {
                        // The file is still being written; the next tick tries again.
                    }
                    catch (Exception exception)
                    {
                        // A file that fails for other reasons is marked as seen, so the error is
                        // reported once rather than on every tick.
                        if (!watchedReferences.ContainsKey(path)) continue;
                        watchedReferences[path] = signature;
                        PostNativeMessage(Program.Json.Serialize(new { type = "reference-update", path, ok = false, error = exception.Message }));
                    }
                }
            }
            finally
            {
                referencePollBusy = false;
            }
        }

        /// <summary>
        /// Answers feature messages with a feature-result carrying the caller's id. Reference
        /// watching and the exchange engine settings are handled here; every other action goes to
        /// services.HandleAsync.
        /// </summary>
        private async Task FeatureRequestAsync(Dictionary<string, object> message)
        {
            string action = Convert.ToString(message["action"])!;
            string id = Convert.ToString(message["id"])!;
            if (action == "reference-watch")
            {
                WatchReferences(message);
                return;
            }
            if (action == "exchange-engine")
            {
                string engine = Convert.ToString(message["engine"])!;
                // Only the four listed engine names change NativeExchange.Mode; any other name is
                // answered with ok false and leaves the mode unchanged.
                bool valid = engine == "auto" || engine == "model" || engine == "own" || engine == "acadsharp";
                if (valid) NativeExchange.Mode = engine;
                PostNativeMessage(Program.Json.Serialize(new { type = "feature-result", id, ok = valid }));
                return;
            }
            if (action == "exchange-capabilities")
            {
                PostNativeMessage(Program.Json.Serialize(new {
                    type = "feature-result", id, ok = true, bundled = NativeExchange.SupportsDwg(),
                    external = false, odaAvailable = false, engine = NativeExchange.Label,
                    mode = NativeExchange.Mode,
                    writeVersions = NativeExchange.Mode == "own" || NativeExchange.Mode == "model" ? new[] { "ACAD2000" } : NativeExchange.WriteFormats.Keys.OrderBy(v => v).ToArray()
                }));
                return;
            }
            try
            {
                object result = await services!.HandleAsync(message, environment!.BrowserVersionString);
                // The result is round-tripped through JSON into a dictionary so type and id can be
                // added whatever shape the result had.
                var payload = Program.Json.Deserialize<Dictionary<string, object>>(Program.Json.Serialize(result))!;
                payload["type"] = "feature-result";
                payload["id"] = id;
                PostNativeMessage(Program.Json.Serialize(payload));
            }
            catch (Exception exception)
            {
                PostNativeMessage(Program.Json.Serialize(new
                {
                    type = "feature-result",
                    id,
                    ok = false,
                    error = exception is TaskCanceledException ? "Der Vorgang hat zu lange gedauert. Bitte erneut versuchen." : exception.Message
                }));
            }
        }

        /// <summary>
        /// Unpacks PdfAssets.zip from the program folder into a pdfjs folder under the assets,
        /// once. The .ready marker is written only after every entry is extracted, so an
        /// interrupted unpack runs again in full on the next start. Without the archive nothing
        /// happens.
        /// </summary>
        private static void PreparePdfAssets(string assets)
        {
            string archive = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PdfAssets.zip");
            if (!File.Exists(archive)) return;
            string root = Path.GetFullPath(Path.Combine(assets, "pdfjs"));
            string marker = Path.Combine(root, ".ready");
            if (File.Exists(marker)) return;
            Directory.CreateDirectory(root);
            using (ZipArchive zip = ZipFile.OpenRead(archive))
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // Each entry path is resolved and must stay inside root; an entry such as ../x
                    // resolves outside and stops the unpack with an error.
                    string output = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!output.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Ungültiger PDF-Paketpfad.");
                    // Entries ending in a slash are folders. Files overwrite any partial copy from
                    // an earlier run because File.Create truncates.
                    if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(output);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(output)!); using (Stream input = entry.Open()) using (FileStream file = File.Create(output)) input.CopyTo(file); }
                }
            File.WriteAllText(marker, "PDF.js 5.6.205", Encoding.UTF8);
        }

        /// <summary>
        /// Translates a fixed set of German dialog and error texts into the UI language. The column
        /// is 0 for en, 1 for fr and 2 for it; German, or any text not in the table, comes back
        /// unchanged, so most exception messages stay as thrown.
        /// </summary>
        private string NativeText(string text)
        {
            int language = uiLanguage == "en" ? 0 : uiLanguage == "fr" ? 1 : uiLanguage == "it" ? 2 : -1;
            if (language < 0) return text;
            var table = new Dictionary<string, string[]> {
                {"BRIRIBEX · Zeichnung speichern unter", new[]{"BRIRIBEX · Save drawing as","BRIRIBEX · Enregistrer le dessin sous","BRIRIBEX · Salva disegno con nome"}},
                {"BRIRIBEX · Datei exportieren", new[]{"BRIRIBEX · Export file","BRIRIBEX · Exporter un fichier","BRIRIBEX · Esporta file"}},
                {"BRIRIBEX · Zeichnung öffnen", new[]{"BRIRIBEX · Open drawing","BRIRIBEX · Ouvrir le dessin","BRIRIBEX · Apri disegno"}},
                {"Die ursprüngliche Importdatei ist geschützt. Bitte einen anderen Dateinamen wählen.", new[]{"The original import file is protected. Please choose another file name.","Le fichier d'origine est protégé. Choisissez un autre nom de fichier.","Il file originale è protetto. Scegli un altro nome file."}},
                {"Die Cloudsicherung ist ausgeschaltet.", new[]{"Cloud backup is disabled.","La sauvegarde cloud est désactivée.","Il backup cloud è disattivato."}},
                {"Eine Sicherung läuft bereits.", new[]{"A backup is already running.","Une sauvegarde est déjà en cours.","Un backup è già in corso."}},
                {"Der Sicherungsordner ist nicht erreichbar.", new[]{"The backup folder is unavailable.","Le dossier de sauvegarde est inaccessible.","La cartella backup non è disponibile."}},
                {"Der Sicherungsordner ist nicht erreichbar. Bitte Cloud-Laufwerk oder Verbindung prüfen.", new[]{"The backup folder is unavailable. Check your cloud drive or connection.","Le dossier de sauvegarde est inaccessible. Vérifiez le lecteur cloud ou la connexion.","La cartella backup non è disponibile. Controlla l'unità cloud o la connessione."}},
                {"BRIRIBEX: einen vorhandenen synchronisierten Cloud-Ordner wählen. Der Cloud-Dienst übernimmt den Upload.", new[]{"BRIRIBEX: choose an existing synchronized cloud folder. The cloud service uploads the files.","BRIRIBEX : choisissez un dossier cloud synchronisé existant. Le service cloud envoie les fichiers.","BRIRIBEX: scegli una cartella cloud sincronizzata esistente. Il servizio cloud carica i file."}}
            };
            if (!table.TryGetValue(text, out string[]? translated)) return text;
            return translated[language];
        }
        private string CloudSettingsPath { get => Path.Combine(dataDirectory!, "CloudBackup.json"); }
        /// <summary>
        /// Loads the cloud settings once and caches them. A missing file gives defaults, and an
        /// unreadable file is also replaced by defaults instead of failing. Interval and Keep are
        /// forced into their allowed sets, so a stored Keep of 7 becomes 10.
        /// </summary>
        private CloudBackupSettings CloudSettings()
        {
            if (cloudSettings != null) return cloudSettings;
            try { cloudSettings = File.Exists(CloudSettingsPath) ? Program.Json.Deserialize<CloudBackupSettings>(File.ReadAllText(CloudSettingsPath, Encoding.UTF8))! : new CloudBackupSettings(); }
            catch { cloudSettings = new CloudBackupSettings(); }
            if (cloudSettings == null) cloudSettings = new CloudBackupSettings();
            if (!new[] { 1, 5, 10, 15 }.Contains(cloudSettings.Interval)) cloudSettings.Interval = 5;
            if (!new[] { 5, 10, 20, 50 }.Contains(cloudSettings.Keep)) cloudSettings.Keep = 10;
            return cloudSettings;
        }
        private object CloudState()
        {
            CloudBackupSettings settings = CloudSettings();
            return new { enabled = settings.Enabled, folder = settings.Folder, provider = settings.Provider, interval = settings.Interval, keep = settings.Keep, lastBackup = settings.LastBackup, lastFile = settings.LastFile };
        }
        /// <summary>
        /// Writes to a uniquely named temporary file and then swaps it in, so a failed write leaves
        /// the previous settings file intact. The finally removes the temporary file if the swap
        /// did not consume it.
        /// </summary>
        private void SaveCloudSettings()
        {
            Directory.CreateDirectory(dataDirectory!);
            string temporary = CloudSettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, Program.Json.Serialize(cloudSettings), new UTF8Encoding(false));
                if (File.Exists(CloudSettingsPath)) File.Replace(temporary, CloudSettingsPath, null);
                else File.Move(temporary, CloudSettingsPath);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Handles the cloud actions status, configure, open-folder and backup. Every path, early
        /// returns and errors included, ends in the finally, which posts one cloud-result with the
        /// current settings; error texts are translated there.
        /// </summary>
        private async Task CloudNativeAsync(Dictionary<string, object> m)
        {
            string id = Convert.ToString(m["id"])!, action = Convert.ToString(m["action"])!;
            string? error = null, remoteHash = null;
            bool ok = false, cancelled = false, unchanged = false;
            string? createdFile = null;
            try
            {
                CloudBackupSettings settings = CloudSettings();
                // Status needs no work; the finally sends the state.
                if (action == "status") { ok = true; return; }
                if (action == "configure")
                {
                    // Settings may not change during a backup, because the running backup writes
                    // its last-backup data into the settings object it started with.
                    if (cloudBusy) throw new IOException("Eine Sicherung läuft noch. Bitte kurz warten.");
                    bool enabled = m.ContainsKey("enabled") && Convert.ToBoolean(m["enabled"]);
                    int keep = m.ContainsKey("keep") ? Convert.ToInt32(m["keep"]) : settings.Keep;
                    int interval = m.ContainsKey("interval") ? Convert.ToInt32(m["interval"]) : settings.Interval;
                    if (!new[] { 5, 10, 20, 50 }.Contains(keep) || !new[] { 1, 5, 10, 15 }.Contains(interval)) throw new InvalidDataException("Ungültige Sicherungsoptionen.");
                    // An unknown provider falls back to the generic sync-folder label. Turning
                    // backups off keeps the stored folder for later reuse.
                    string? choosen = settings.Folder; string provider = m.ContainsKey("provider") ? Convert.ToString(m["provider"])! : settings.Provider;
                    if (!new[] { "OneDrive", "Dropbox", "Google Drive", "Anderer Sync-Ordner" }.Contains(provider)) provider = "Anderer Sync-Ordner";
                    // Turning backups on needs a folder: with none stored, or when chooseFolder is
                    // set, a folder dialog opens, or self-test uses Cloud-Test under the data
                    // directory. Cancelling returns with cancelled true and nothing changed. The
                    // folder must exist and accept a new file, which the probe checks and then
                    // removes.
                    if (enabled)
                    {
                        if (string.IsNullOrEmpty(choosen) || (m.ContainsKey("chooseFolder") && Convert.ToBoolean(m["chooseFolder"])))
                        {
                            if (smokeReport != null) { choosen = Path.Combine(dataDirectory!, "Cloud-Test"); Directory.CreateDirectory(choosen); }
                            else using (var dialog = new FolderBrowserDialog { Description = NativeText("BRIRIBEX: einen vorhandenen synchronisierten Cloud-Ordner wählen. Der Cloud-Dienst übernimmt den Upload."), ShowNewFolderButton = true, SelectedPath = !string.IsNullOrEmpty(choosen) ? choosen : (Environment.GetEnvironmentVariable("OneDrive") ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal)) })
                                { if (dialog.ShowDialog(this) != DialogResult.OK) { cancelled = true; return; } choosen = dialog.SelectedPath; }
                            choosen = Path.GetFullPath(choosen);
                            if (!Directory.Exists(choosen)) throw new DirectoryNotFoundException(NativeText("Der Sicherungsordner ist nicht erreichbar."));
                            string probe = Path.Combine(choosen, ".BRIRIBEX-Schreibtest-" + Guid.NewGuid().ToString("N") + ".tmp");
                            try { using (FileStream test = new FileStream(probe, FileMode.CreateNew, FileAccess.Write)) test.WriteByte(0); }
                            finally { if (File.Exists(probe)) File.Delete(probe); }
                        }
                    }
                    // A fresh settings object replaces the cache; the last backup time and file
                    // carry over.
                    cloudSettings = new CloudBackupSettings { Enabled = enabled, Folder = choosen, Provider = provider, Keep = keep, Interval = interval, LastBackup = settings.LastBackup, LastFile = settings.LastFile };
                    SaveCloudSettings(); ok = true; return;
                }
                if (action != "backup")
                {
                    // Opens the backup subfolder through the shell when it exists, otherwise the
                    // chosen folder; self-test skips the launch.
                    if (action == "open-folder")
                    {
                        if (string.IsNullOrEmpty(settings.Folder) || !Directory.Exists(settings.Folder)) throw new DirectoryNotFoundException(NativeText("Der Sicherungsordner ist nicht erreichbar."));
                        string target = Path.Combine(settings.Folder!, "ZELCAD-Sicherungen"); if (!Directory.Exists(target)) target = settings.Folder!;
                        if (smokeReport == null) Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true }); ok = true; return;
                    }
                    throw new InvalidDataException("Unbekannte Sicherungsaktion.");
                }
                // Backup needs backups enabled, none already running, and a reachable folder.
                if (!settings.Enabled) throw new InvalidOperationException(NativeText("Die Cloudsicherung ist ausgeschaltet."));
                if (cloudBusy) throw new IOException(NativeText("Eine Sicherung läuft bereits."));
                if (string.IsNullOrEmpty(settings.Folder) || !Directory.Exists(settings.Folder)) throw new DirectoryNotFoundException(NativeText("Der Sicherungsordner ist nicht erreichbar. Bitte Cloud-Laufwerk oder Verbindung prüfen."));
                string data = Convert.ToString(m["data"])!, documentId = Convert.ToString(m["documentId"])!;
                // The document id must be exactly 32 lowercase hex characters, the form Guid N
                // produces. It becomes a folder name, so this also keeps separators and other path
                // characters out.
                if (!Regex.IsMatch(documentId ?? "", "^[a-f0-9]{32}$")) throw new InvalidDataException("Ungültige Zeichnungskennung.");
                if (data == null || Encoding.UTF8.GetByteCount(data) > 50 * 1024 * 1024) throw new InvalidDataException("Die Sicherung überschreitet 50 MB.");
                var document = Program.Json.Deserialize<Dictionary<string, object>>(data);
                // The payload must parse as a JSON object with format werkcad, an entities key,
                // and a cloudId equal to the message's documentId.
                if (document == null || !document.ContainsKey("format") || Convert.ToString(document["format"]) != "werkcad" || !document.ContainsKey("cloudId") || Convert.ToString(document["cloudId"]) != documentId || !document.ContainsKey("entities")) throw new InvalidDataException("Keine gültige BRIRIBEX-Zeichnung.");
                byte[] bytes = Encoding.UTF8.GetBytes(data); string hash; using (SHA256 sha = SHA256.Create()) hash = Convert.ToBase64String(sha.ComputeHash(bytes));
                bool force = m.ContainsKey("force") && Convert.ToBoolean(m["force"]);
                // The SHA-256 of the UTF-8 text is compared with the last one written for this id;
                // equal content is reported as skipped without writing unless force is set.
                if (!force && cloudHashes.TryGetValue(documentId!, out remoteHash) && remoteHash == hash)
                {
                    unchanged = true; ok = true; return;
                }
                cloudBusy = true;
                try
                {
                    // The backup folder is resolved to a full path and must lie under the chosen
                    // folder.
                    string folder = Path.GetFullPath(Path.Combine(settings.Folder!, "ZELCAD-Sicherungen", documentId!));
                    string safeBase = Path.GetFullPath(settings.Folder!).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; if (!folder.StartsWith(safeBase, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Ungültiger Sicherungspfad.");
                    // Makes the name usable in a file name: invalid characters become underscores,
                    // surrounding spaces and trailing dots go, it is cut to 60 characters, and an
                    // empty result becomes Zeichnung.
                    string name = m.ContainsKey("name") ? Convert.ToString(m["name"])! : "Zeichnung";
                    foreach (char invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_');
                    name = name.Trim().TrimEnd('.'); if (name.Length > 60) name = name.Substring(0, 60); if (name.Length == 0) name = "Zeichnung";
                    // The name begins with a UTC timestamp in fixed-width fields, so ordinal name
                    // order is time order. The eight-character random suffix separates two backups
                    // made within the same tick.
                    string filename = "ZELCAD-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + "-" + name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".zcad";
                    int keep = settings.Keep;
                    createdFile = await Task.Run(() =>
                    {
                        Directory.CreateDirectory(folder);
                        // The content goes to a .tmp created with CreateNew and is flushed to disk
                        // before the rename, so a file with the .zcad name only appears once fully
                        // written.
                        string target = Path.Combine(folder, filename), temporary = target + ".tmp";
                        try { using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); } File.Move(temporary, target); }
                        finally { if (File.Exists(temporary)) File.Delete(temporary); }
                        // Retention: with keep 10 and twelve matching files, the names sort newest
                        // first and the two oldest are deleted. Only files directly in this folder
                        // are removed.
                        foreach (string old in Directory.GetFiles(folder, "ZELCAD-*.zcad").OrderByDescending(x => Path.GetFileName(x), StringComparer.Ordinal).Skip(keep))
                        { string safe = Path.GetFullPath(old); if (string.Equals(Path.GetDirectoryName(safe), folder, StringComparison.OrdinalIgnoreCase)) File.Delete(safe); }
                        return target;
                    });
                    // The hash is remembered only after a successful write, and the settings file
                    // records the time and path of the newest backup.
                    cloudHashes[documentId!] = hash; settings.LastBackup = DateTime.UtcNow.ToString("o"); settings.LastFile = createdFile; SaveCloudSettings(); ok = true;
                }
                finally { cloudBusy = false; }
            }
            catch (Exception exception) { error = NativeText(exception.Message); }
            finally { PostNativeMessage(Program.Json.Serialize(new { type = "cloud-result", id, ok, cancelled, error, skipped = unchanged, file = createdFile, state = CloudState() })); }
        }

        // Marks only the PDF export. Drawings, CSV and DXF stay unchanged.
        private async Task<string> MarkPrivatePdfAsync(byte[] bytes)
        {
            // Runs the script from LicenseOutput.PdfScript in the page and waits for its reply. A
            // temporary handler matches the reply by a fresh request id; OnMessage also receives
            // it but ignores its type. The script posts from finally, so a failure sends null
            // data, which arrives here as an empty string.
            CoreWebView2 marker = browser.CoreWebView2;
            // Starts as an empty handler so the unsubscribe in finally is harmless if setup fails
            // before the real handler is attached.
            EventHandler<CoreWebView2WebMessageReceivedEventArgs> receive = delegate { };
            try
            {
                var pending = new TaskCompletionSource<string>();
                string request = Guid.NewGuid().ToString("N");
                receive = delegate(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
                {
                    if (!args.Source.StartsWith("https://werkcad.local/", StringComparison.Ordinal)) return;
                    var answer = Program.Json.Deserialize<Dictionary<string, object>>(args.WebMessageAsJson)!;
                    if (Convert.ToString(answer.ContainsKey("type") ? answer["type"] : null) != "private-pdf-result" ||
                        Convert.ToString(answer.ContainsKey("id") ? answer["id"] : null) != request) return;
                    pending.TrySetResult(Convert.ToString(answer.ContainsKey("data") ? answer["data"] : null)!);
                };
                marker.WebMessageReceived += receive;
                string script = "(async function(){let data=null;try{data=await " + LicenseOutput.PdfScript(bytes) + ";}finally{window.chrome.webview.postMessage({type:'private-pdf-result',id:" +
                    Program.Json.Serialize(request) + ",data});}})()";
                await marker.ExecuteScriptAsync(script);
                // Waits at most 20000 ms, twenty seconds; a later reply is ignored because the
                // handler is removed in finally.
                Task finished = await Task.WhenAny(pending.Task, Task.Delay(20000));
                if (finished != pending.Task) throw new InvalidDataException("Private PDF-Kennzeichnung hat zu lange gedauert.");
                return await pending.Task;
            }
            finally { marker.WebMessageReceived -= receive; }
        }

        /// <summary>
        /// Appends one base64 chunk of an upcoming save to a temporary file named after its ticket.
        /// The ticket must be a 32-hex Guid, which also keeps it usable as a file name. The first
        /// chunk creates the file and fails if the ticket is in use; later chunks need a known
        /// ticket. Any error deletes the partial file and forgets the ticket, so that upload cannot
        /// be continued.
        /// </summary>
        private void StageSave(Dictionary<string, object> message)
        {
            string id = Convert.ToString(message["id"])!, ticket = Convert.ToString(message["ticket"])!;
            try
            {
                if (!Guid.TryParseExact(ticket, "N", out _)) throw new InvalidDataException("Ungültige Dateiübertragung.");
                string folder = Path.Combine(dataDirectory!, "Transfers");
                Directory.CreateDirectory(folder);
                bool first = Convert.ToBoolean(message["first"]);
                string path;
                if (first)
                {
                    if (stagedSaves.ContainsKey(ticket)) throw new IOException("Dateiübertragung bereits gestartet.");
                    path = Path.Combine(folder, ticket + ".tmp");
                    using (File.Open(path, FileMode.CreateNew, FileAccess.Write)) { }
                    stagedSaves.Add(ticket, path);
                }
                else if (!stagedSaves.TryGetValue(ticket, out path)) throw new IOException("Dateiübertragung abgelaufen.");
                string data = Convert.ToString(message["data"])!;
                // A chunk holds at most 1,048,576 base64 characters, which decode to at most
                // 786,432 bytes.
                if (data.Length > 1048576) throw new InvalidDataException("Ungültiger Übertragungsblock.");
                byte[] bytes = Convert.FromBase64String(data);
                using (FileStream output = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.None))
                    output.Write(bytes, 0, bytes.Length);
                PostNativeMessage(Program.Json.Serialize(new { type = "feature-result", id, ok = true }));
            }
            catch (Exception exception)
            {
                if (stagedSaves.TryGetValue(ticket, out string? path)) { stagedSaves.Remove(ticket); File.Delete(path); }
                PostNativeMessage(Program.Json.Serialize(new { type = "feature-result", id, ok = false, error = exception.Message }));
            }
        }

        /// <summary>
        /// Writes a drawing or export for the page and always answers with one save-result. The
        /// bytes come inline or from a staged ticket; the target is the active file, a self-test
        /// path or a save dialog. Bytes are converted for DWG, prepared for the licence, marked for
        /// hobby PDFs, and written under a file lease once the conflict guard agrees. Document
        /// modes update the active drawing; archive mode with .zip writes the original DWG together
        /// with the working drawing.
        /// </summary>
        private async Task SaveNativeAsync(Dictionary<string, object> message)
        {
            string id = Convert.ToString(message["id"])!;
            string mode = message.ContainsKey("mode") ? Convert.ToString(message["mode"])! : "export";
            bool ok = false, document = mode == "document" || mode == "document-as";
            string? savedFile = null, savedFormat = null, savedPath = null, error = null;
            try
            {
                byte[] bytes;
                string requestedName = Path.GetFileName(Convert.ToString(message["name"]))!;
                string extension = Path.GetExtension(requestedName).ToLowerInvariant();
                string[] formats = new[] { ".zcad", ".dxf", ".svg", ".png", ".pdf", ".csv", ".dwg", ".wlib", ".json" };
                // The licence is checked before any work, with .zip treated as .zcad, and again
                // after the awaits below.
                LicenseOutput.Check(services!.CurrentLicense(), extension == ".zip" ? ".zcad" : extension);
                if (extension == ".zip")
                {
                    // A .zip is only accepted as an archive of an opened DWG.
                    if (mode != "archive" || archiveDrawing == null) throw new InvalidOperationException("Zuerst eine DWG öffnen.");
                }
                if (extension != ".zip" && !formats.Contains(extension)) throw new InvalidDataException("Dieses Dateiformat kann nicht gespeichert werden.");
                // Document modes accept drawing formats only.
                if (document && !new[] { ".zcad", ".wcad", ".dxf", ".dwg" }.Contains(extension))
                    throw new InvalidDataException("Kein Zeichnungsformat.");
                if (message.ContainsKey("staged"))
                {
                    string staged = Convert.ToString(message["staged"])!;
                    // A staged file is used once: it leaves the map and is deleted even if reading
                    // it fails.
                    if (!stagedSaves.TryGetValue(staged, out string? stagedPath)) throw new InvalidDataException("Die vorbereitete Ausgabe fehlt.");
                    stagedSaves.Remove(staged);
                    try { bytes = await Task.Run(() => File.ReadAllBytes(stagedPath)); }
                    finally { File.Delete(stagedPath); }
                }
                else bytes = Convert.FromBase64String(Convert.ToString(message["data"])!);

                string target;
                // A plain save writes back without asking only to a complete source with the same
                // extension. A DWG opened with warnings, or a .dxf saved as .zcad, goes to the
                // dialog instead.
                if (mode == "document" && activeDrawingPath != null && !currentSourceIncomplete &&
                    Path.GetExtension(activeDrawingPath).Equals(extension, StringComparison.OrdinalIgnoreCase))
                    target = activeDrawingPath;
                else if (smokeReport != null) target = Path.Combine(dataDirectory!, requestedName);
                else using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Title = NativeText(document ? "BRIRIBEX · Zeichnung speichern unter" : "BRIRIBEX · Datei exportieren");
                    dialog.FileName = requestedName;
                    dialog.DefaultExt = extension.Substring(1);
                    dialog.Filter = extension.Substring(1).ToUpperInvariant() + "-Datei|*" + extension;
                    dialog.AddExtension = true; dialog.OverwritePrompt = true;
                    // A cancelled dialog returns with ok false and no error; the finally still
                    // answers.
                    if (dialog.ShowDialog(this) == DialogResult.OK) target = dialog.FileName; else return;
                }
                // The user may change the extension in the dialog; a mismatch is refused rather
                // than writing one format under another's name.
                if (!Path.GetExtension(target).Equals(extension, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Die Dateiendung muss zum gewählten Format " + extension + " passen. Bitte Speichern unter erneut wählen.");
                if (protectedImportPath != null && string.Equals(Path.GetFullPath(target), Path.GetFullPath(protectedImportPath), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Die ursprüngliche Importdatei ist geschützt. Bitte einen anderen Dateinamen wählen.");
                // Picks what the conflict guard compares against: the fingerprint recorded when
                // the active file was opened or last saved, or else the target's state as read
                // now, before the conversions below.
                string? protectedOriginal = activeDrawingPath != null &&
                    string.Equals(Path.GetFullPath(target), Path.GetFullPath(activeDrawingPath), StringComparison.OrdinalIgnoreCase)
                    ? activeDrawingFingerprint : FileConflictGuard.ReadFingerprint(target);
                if (extension == ".dwg")
                {
                    // The page sends DXF for DWG output, which is converted here to ACAD2000
                    // unless exchangeVersion names another version.
                    bytes = await NativeExchange.ConvertAsync(bytes, ".dxf", ".dwg", dataDirectory!,
                        message.ContainsKey("exchangeVersion") ? Convert.ToString(message["exchangeVersion"])! : "ACAD2000");
                }
                LicenseState license = services!.CurrentLicense();
                bytes = LicenseOutput.Prepare(bytes, extension == ".zip" ? ".zcad" : extension, license);
                // Hobby licences with pro access get the private mark on PDF output through the
                // page.
                if (extension == ".pdf" && license.pro && license.edition == "hobby")
                {
                    string marked = await MarkPrivatePdfAsync(bytes);
                    if (string.IsNullOrEmpty(marked)) throw new InvalidDataException("Private PDF-Kennzeichnung fehlgeschlagen.");
                    bytes = Convert.FromBase64String(marked);
                }
                // Checked again because the licence may have changed during the awaits above.
                LicenseOutput.Check(services.CurrentLicense(), extension == ".zip" ? ".zcad" : extension);
                if (extension == ".zip")
                {
                    // Builds the zip beside the target under a unique temporary name, with the
                    // original file under Original/ and the working drawing as
                    // Arbeitszeichnung.zcad, then swaps it into place.
                    string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    DrawingTransfer original = archiveDrawing!;
                    byte[] working = bytes;
                    try
                    {
                        await Task.Run(() =>
                        {
                            using (FileStream file = File.Open(temporary, FileMode.CreateNew, FileAccess.Write))
                            using (ZipArchive zip = new ZipArchive(file, ZipArchiveMode.Create))
                            {
                                using (FileStream source = File.OpenRead(original.Source!))
                                using (Stream entry = zip.CreateEntry("Original/" + Path.GetFileName(original.OriginalPath)).Open())
                                    source.CopyTo(entry);
                                using (Stream entry = zip.CreateEntry("Arbeitszeichnung.zcad").Open())
                                    entry.Write(working, 0, working.Length);
                            }
                        });
                        // Under the lease the target is checked against the fingerprint again and
                        // then replaced or created; if this fails, the finally deletes the
                        // temporary zip.
                        using (FileConflictGuard.Lease(target))
                        {
                            FileConflictGuard.AssertUnchanged(target, protectedOriginal);
                            if (File.Exists(target)) File.Replace(temporary, target, null);
                            else File.Move(temporary, target);
                        }
                    }
                    finally { if (File.Exists(temporary)) File.Delete(temporary); }
                    ok = true; savedFile = Path.GetFileName(target); savedPath = target; savedFormat = "zip";
                }
                else
                {
                    using (FileConflictGuard.Lease(target)) { FileConflictGuard.AssertUnchanged(target, protectedOriginal); Program.WriteFileAtomic(target, bytes); }
                    ok = true; savedPath = target; savedFile = Path.GetFileName(target); savedFormat = extension.Substring(1);
                    // After a document save the target becomes the active file, its fingerprint is
                    // taken from the written bytes, and the source counts as complete, so the next
                    // plain save goes straight back to it.
                    if (document)
                    {
                        activeDrawingPath = target;
                        activeDrawingFingerprint = FileConflictGuard.Fingerprint(bytes);
                        currentSourceIncomplete = false;
                    }
                }
            }
            catch (Exception exception) { error = NativeText(exception.Message); }
            finally { PostNativeMessage(Program.Json.Serialize(new { type = "save-result", id, ok, error, name = savedFile, path = savedPath, format = savedFormat, mode })); }
        }

        /// <summary>
        /// Releases a transfer: its token is no longer served and its folder is cleaned. Null is
        /// ignored, so callers may pass an unset pending or archive item.
        /// </summary>
        private void ForgetTransfer(DrawingTransfer? item)
        {
            if (item == null) return;
            transfers.Remove(item.Token!);
            NativeExchange.CleanFolder(item.Folder);
        }

        /// <summary>
        /// Copies a drawing file into Conversions under a new token and registers it for serving.
        /// Copying first means later edits to the original do not change what the page reads, and
        /// the fingerprint describes the copied bytes. DWG is converted into working.dxf, which
        /// becomes Content and the offered name. Any failure cleans the folder before rethrowing.
        /// </summary>
        private async Task<DrawingTransfer> PrepareDrawingAsync(string filename)
        {
            var info = new FileInfo(filename);
            // Missing and empty files, and extensions other than dwg, dxf, zcad and wcad, are
            // refused before any folder is made.
            if (!info.Exists) throw new FileNotFoundException("Die Zeichnungsdatei wurde nicht gefunden.", info.Name);
            if (info.Length == 0) throw new InvalidDataException("Die ausgewählte Zeichnungsdatei ist leer.");
            string format = info.Extension.TrimStart('.').ToLowerInvariant();
            if (!new[] { "dwg", "dxf", "zcad", "wcad" }.Contains(format))
                throw new InvalidDataException("Unbekanntes Zeichnungsformat.");
            DrawingTransfer item = new DrawingTransfer { Token = Guid.NewGuid().ToString("N"), OriginalPath = info.FullName, Format = format, Name = info.Name };
            item.Folder = Path.Combine(dataDirectory!, "Conversions", item.Token!);
            Directory.CreateDirectory(item.Folder);
            try
            {
                item.Source = item.Content = Path.Combine(item.Folder, "source." + format);
                await Task.Run(() =>
                {
                    // FileShare.Read refuses a file another program has open for writing with an
                    // IOException, which PollReferencesAsync treats as a write in progress and
                    // retries.
                    using (var input = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.SequentialScan))
                    using (FileStream output = File.Create(item.Source))
                        input.CopyTo(output, 131072);
                    item.Fingerprint = FileConflictGuard.ReadFingerprint(item.Source);
                });
                if (format == "dwg")
                {
                    item.Content = Path.Combine(item.Folder, "working.dxf");
                    item.Name = Path.ChangeExtension(info.Name, ".dxf");
                    NativeExchange.Result result = await NativeExchange.ConvertFileAsync(item.Source, item.Content, "ACAD2000");
                    item.Notice = result.Notice; item.ReaderFallback = result.Fallback;
                }
                // Registered only after every step succeeded, so ServeDrawing never serves a
                // half-prepared copy.
                transfers.Add(item.Token!, item);
                return item;
            }
            catch
            {
                ForgetTransfer(item);
                throw;
            }
        }

        /// <summary>
        /// Answers page requests under TransferPrefix. A GET whose remainder is a known token gets
        /// its Content file streamed with caching disabled; anything else gets 404. Delete sharing
        /// lets the file be removed while it is being read.
        /// </summary>
        private void ServeDrawing(object? sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            string uri = args.Request.Uri;
            if (args.Request.Method == "GET" && uri.StartsWith(TransferPrefix, StringComparison.Ordinal) &&
                transfers.TryGetValue(uri.Substring(TransferPrefix.Length), out DrawingTransfer? item))
            {
                var content = new FileStream(item.Content!, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Delete, 131072, FileOptions.SequentialScan);
                // Access-Control-Allow-Origin lets only the app's own host read the response.
                args.Response = environment!.CreateWebResourceResponse(content, 200, "OK",
                    "Content-Type: application/octet-stream\r\nAccess-Control-Allow-Origin: https://werkcad.local\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nContent-Length: " + content.Length);
            }
            else args.Response = environment!.CreateWebResourceResponse(null, 404, "Not Found", "Cache-Control: no-store");
        }

        /// <summary>
        /// Opens one drawing in the page and waits for its import-done message. A call made while
        /// another open is running returns false at once. On any failure the copy is released, the
        /// page's loading display is reset and the error is shown, or fails the self-test.
        /// </summary>
        private async Task<bool> OpenFileAsync(string filename)
        {
            if (openResult != null) return false;
            openResult = new TaskCompletionSource<bool>();
            DrawingTransfer? item = null;
            try
            {
                // The ?. call skips these loading hooks when the page does not define them; DWG
                // files get an extra call.
                await browser.CoreWebView2.ExecuteScriptAsync(
                    "window.garrodexLoading66?.(0," + Program.Json.Serialize(Path.GetFileName(filename)) + ")");
                if (Path.GetExtension(filename).Equals(".dwg", StringComparison.OrdinalIgnoreCase))
                    await browser.CoreWebView2.ExecuteScriptAsync("window.garrodexLoading66?.(1,'',true)");
                item = await PrepareDrawingAsync(filename);
                pendingOpenFingerprint = item.Fingerprint;
                pendingOpenPath = filename; pendingDrawing = item;
                // The script ends in true so the result shows the call completed; any other result
                // means the page did not take the drawing.
                string response = await browser.CoreWebView2.ExecuteScriptAsync(
                    "window.garrodexOpenDrawing76(" + Program.Json.Serialize(item.Description()) + ");true");
                if (response != "true") throw new InvalidDataException("Die Zeichenoberfläche konnte die Datei nicht übernehmen.");
                // Completed from OnMessage on import-done; the finally clears openResult in every
                // outcome.
                return await openResult.Task;
            }
            catch (Exception exception)
            {
                ForgetTransfer(item);
                pendingOpenPath = null; pendingDrawing = null;
                if (browser.CoreWebView2 != null) browser.CoreWebView2.ExecuteScriptAsync("window.garrodexLoading66?.(-1)");
                if (smokeReport != null) Fail(exception.Message);
                else MessageBox.Show("Die Zeichnung konnte nicht geöffnet werden.\n\n" + exception.Message,
                    "BRIRIBEX", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally { openResult = null; }
        }

        /// <summary>
        /// Shows the open dialog for a drawing or a reference and answers with open-result or
        /// reference-result. A reference is copied and described without importing and its path
        /// approved for watching; a drawing goes through OpenFileAsync.
        /// </summary>
        private async Task SelectNativeDrawing(Dictionary<string, object> message, bool reference)
        {
            string id = Convert.ToString(message["id"])!;
            bool ok = false;
            string? reason = null, name = null, selected = null;
            object? drawing = null;
            try
            {
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Title = reference ? "Zeichnungsreferenz wählen" : NativeText("BRIRIBEX · Zeichnung öffnen");
                    // DWG appears in the filter only when NativeExchange reports support.
                    dialog.Filter = NativeExchange.SupportsDwg()
                        ? "CAD-Zeichnungen|*.zcad;*.wcad;*.dxf;*.dwg|BRIRIBEX|*.zcad;*.wcad|DXF|*.dxf|DWG|*.dwg"
                        : "CAD-Zeichnungen|*.zcad;*.wcad;*.dxf|BRIRIBEX|*.zcad;*.wcad|DXF|*.dxf";
                    if (reference && message.ContainsKey("hint"))
                    {
                        var hint = Convert.ToString(message["hint"])!;
                        if (!string.IsNullOrEmpty(hint)) dialog.FileName = hint;
                    }
                    string? hintPath = reference && message.ContainsKey("hint") ? Convert.ToString(message["hint"])! : null;
                    // The hint replaces the dialog only in self-test and only for an existing
                    // drawing file inside the data directory; otherwise it just pre-fills the file
                    // name.
                    bool hintAvailable = smokeReport != null && !string.IsNullOrEmpty(hintPath) &&
                        Path.GetFullPath(hintPath!).StartsWith(Path.GetFullPath(dataDirectory!).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                        new[] { ".zcad", ".wcad", ".dxf", ".dwg" }.Contains(Path.GetExtension(hintPath!).ToLowerInvariant()) &&
                        File.Exists(hintPath!);
                    // A cancelled dialog returns with ok false; the finally still answers.
                    if (!hintAvailable && dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    else
                    {
                        string filename = hintAvailable ? hintPath! : dialog.FileName;
                        selected = filename;
                        // Approval comes before the copy is made, so a path stays approved even if
                        // preparing it fails.
                        if (reference) approvedReferencePaths.Add(Path.GetFullPath(filename));
                        if (reference)
                        {
                            DrawingTransfer item = await PrepareDrawingAsync(filename);
                            name = item.Name;
                            drawing = item.Description();
                        }
                        else if (!await OpenFileAsync(filename)) return;
                        ok = true;
                    }
                }
            }
            catch (Exception exception) { reason = NativeText(exception.Message); }
            finally
            {
                PostNativeMessage(Program.Json.Serialize(new { type = reference ? "reference-result" : "open-result", id, ok, error = reason, name, file = drawing, path = selected }));
            }
        }

        /// <summary>
        /// Hooks print windows once the web view is ready, since NewWindowRequested can only be
        /// attached after initialisation succeeds.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            browser.CoreWebView2InitializationCompleted += delegate(object? s, CoreWebView2InitializationCompletedEventArgs init)
            {
                if (init.IsSuccess) browser.CoreWebView2.NewWindowRequested += OpenPrintWindow;
            };
        }

        /// <summary>
        /// Hosts window.open popups in a separate form. Without a pro licence every popup is
        /// blocked; otherwise only blank popups are allowed, so the page writes the print view
        /// itself. The deferral holds the request open while the new view initialises on the shared
        /// environment.
        /// </summary>
        private async void OpenPrintWindow(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            LicenseState license = services!.CurrentLicense();
            if (!license.pro)
            {
                e.Handled = true;
                if (smokeReport == null) MessageBox.Show("Drucken erfordert eine aktive Lizenz oder einen laufenden Test. ZCAD-Sicherung bleibt verfuegbar.", "BRIRIBEX-Lizenz");
                return;
            }
            // Popups with a real address are blocked outright.
            if (e.Uri != "about:blank" && !string.IsNullOrEmpty(e.Uri)) { e.Handled = true; return; }
            Microsoft.Web.WebView2.Core.CoreWebView2Deferral deferral = e.GetDeferral();
            WebView2? smokeView = null;
            Form? smokePopup = null;
            try
            {
                var popup = new Form();
                popup.Text = "BRIRIBEX · Druckansicht"; popup.Width = 1100; popup.Height = 820; popup.StartPosition = FormStartPosition.CenterParent; popup.Icon = Icon;
                var view = new WebView2 { Dock = DockStyle.Fill }; smokeView = view; smokePopup = popup;
                if (smokeReport != null) { popup.Opacity = 0; popup.ShowInTaskbar = false; }
                popup.Controls.Add(view);
                await view.EnsureCoreWebView2Async(environment!);
                Configure(view.CoreWebView2);
                // Hobby editions wrap window.print so a private-use footer is added once before
                // the print dialog; the script is added before any document is created in the
                // popup.
                if (license.edition == "hobby")
                    await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"(() => {
                        const print = window.print.bind(window);
                        window.print = () => {
                            let label = document.getElementById('briribex-private-print');
                            if (!label) {
                                label = document.createElement('div'); label.id = 'briribex-private-print';
                                label.textContent = 'BRIRIBEX HOBBY - NUR PRIVATE NUTZUNG';
                                label.style.cssText = 'position:fixed;bottom:0;left:0;right:0;text-align:center;font:10pt Arial;color:#9a2d18;background:white;z-index:2147483647';
                                document.body.appendChild(label);
                            }
                            print();
                        };
                    })()");
                // Handing over the new view as NewWindow lets the opening page write into it.
                e.NewWindow = view.CoreWebView2;
                e.Handled = true;
                // The form closes when the page calls window.close, and the view is disposed with
                // the form.
                view.CoreWebView2.WindowCloseRequested += delegate { popup.Close(); };
                popup.FormClosed += delegate { view.Dispose(); };
                popup.Show(this);
            }
            catch (Exception exception)
            {
                e.Handled = true; MessageBox.Show(exception.Message, "Druckansicht");
            }
            finally { deferral.Complete(); }
            // Self-test: after a short wait the popup must contain an svg element; the result is
            // sent to the page and the popup closed.
            if (smokeReport != null && smokeView != null)
            {
                await Task.Delay(500);
                string hasPages = await smokeView.CoreWebView2.ExecuteScriptAsync("document.querySelector('svg')!==null");
                PostNativeMessage(Program.Json.Serialize(new { type = "print-test", ok = hasPages == "true" }));
                smokePopup!.Close();
            }
        }

        /// <summary>
        /// Asks the page about unsaved changes before closing. The close is cancelled first because
        /// the checks are async; when they pass, canClose is set and Close runs again, which this
        /// handler lets through. Self-test and a view that never initialised close at once.
        /// </summary>
        private async void OnClosing(object? sender, FormClosingEventArgs e)
        {
            if (canClose || browser.CoreWebView2 == null || smokeReport != null) return;
            // closeRequested ignores further close attempts while one is running.
            e.Cancel = true; if (closeRequested) return; closeRequested = true;
            try
            {
                string dirty = await browser.CoreWebView2.ExecuteScriptAsync("!!(window.WerkCAD && WerkCAD.getFileState().dirty)");
                if (dirty == "true")
                {
                    DialogResult answer = MessageBox.Show(this, "Die Zeichnung enthält ungespeicherte Änderungen. Vor dem Schliessen als Datei speichern?",
                        "BRIRIBEX", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    // Cancel keeps the window open.
                    if (answer == DialogResult.Cancel) return;
                    if (answer == DialogResult.Yes)
                    {
                        closeSavePending = new TaskCompletionSource<bool>();
                        await browser.CoreWebView2.ExecuteScriptAsync("window.werkcadSaveForClose()");
                        // Waits up to 180000 ms, three minutes, for close-save-result; a timeout
                        // or a failed save keeps the window open.
                        Task finished = await Task.WhenAny(closeSavePending.Task, Task.Delay(180000));
                        if (finished != closeSavePending.Task || !await closeSavePending.Task) return;
                    }
                }
                // Stores the drawing in the page's localStorage; failures are ignored so they
                // cannot block the close.
                try
                {
                    await browser.CoreWebView2.ExecuteScriptAsync("if(window.WerkCAD&&WerkCAD.hasActiveDrawing())localStorage.setItem('werkcad-v1',WerkCAD.getSerialized());");
                }
                catch { }
                canClose = true; Close();
            }
            finally { closeRequested = false; closeSavePending = null; }
        }

        /// <summary>
        /// Ends the run on an unrecoverable error: in self-test it writes ok false with the message
        /// as the report, otherwise it shows the message. canClose makes the following Close pass
        /// OnClosing.
        /// </summary>
        private void Fail(string message)
        {
            if (timeout != null) timeout.Stop();
            if (smokeReport != null)
                File.WriteAllText(smokeReport, Program.Json.Serialize(new { ok = false, error = message }), new UTF8Encoding(false));
            else
                MessageBox.Show("BRIRIBEX konnte nicht gestartet werden.\n\n" + message, "BRIRIBEX", MessageBoxButtons.OK, MessageBoxIcon.Error);
            canClose = true;
            Close();
        }
    }
}
