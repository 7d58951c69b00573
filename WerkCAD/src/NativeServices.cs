/*
 * Answers action messages from the front end. NativeServices routes each one to licence calls,
 * support-package export, font lookup or crash-recovery storage, and returns result objects to the
 * caller. HandleAsync is the entry point. It awaits the asynchronous licence actions, runs
 * recovery saves one at a time on a worker thread behind a one-slot semaphore, and passes every
 * other action straight to Handle. The constructor copies recovery files from older names and
 * loads the support settings before any message arrives. FileConflictGuard supplies SHA-256
 * fingerprints and an exclusive lock file, so a save can detect outside edits and parallel
 * writers.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Microsoft.Win32;
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
namespace WerkCAD
{
    /// <summary>
    /// Holds the fields of a licence payload; every date is kept as a string, and seatCount and
    /// seatNumber are the only numeric fields.
    /// </summary>
    internal sealed class LicenseClaims
    {
        public string product;
        public string licenseId;
        public string deviceId;
        public string plan;
        public string notBeforeUtc;
        public string expiresUtc;
        public string issuedUtc;
        public string edition;
        public string usage;
        public string licensee;
        public string kind;
        public string paidUntilUtc;
        public string serviceOrigin;
        public string orderId;
        public string secret;
        public string updatesUntilUtc;
        public string purchasedUtc;
        public string activationId;
        public int seatCount;
        public int seatNumber;
    }
    /// <summary>
    /// Pairs a licence payload string with the signature string that belongs to it.
    /// </summary>
    internal sealed class LicenseEnvelope
    {
        public string payload;
        public string signature;
    }
    internal sealed class LicenseClock
    {
        public string trialStartUtc;
        public string lastUtc;
    }
    internal sealed class PrivateUseAcceptance
    {
        public string licenseId;
        public string termsVersion;
        public string acceptedUtc;
    }
    internal sealed class OnlineLicenseState
    {
        public string activation;
        public string lease;
        public bool blocked;
    }
    /// <summary>
    /// Reply shape for licence queries; the initializers make a fresh instance describe a working
    /// free viewer (ok true, mode and usage "viewer", edition "free") until other fields are filled
    /// in.
    /// </summary>
    internal sealed class LicenseState
    {
        public bool ok = true;
        public string mode = "viewer";
        public string edition = "free";
        public string usage = "viewer";
        public bool pro;
        public bool commercial;
        public bool needsPrivateDeclaration;
        public bool online;
        public string expiresUtc;
        public string paidUntilUtc;
        public string deviceId;
        public string reason;
        public string licenseId;
        public string licensee;
        public string updatesUntilUtc;
        public int seatCount;
        public int seatNumber;
        public bool perpetual;
        public bool updatesActive;
    }
    internal static class FileConflictGuard
    {
        /// <summary>
        /// Returns the Base64 SHA-256 of an in-memory buffer, so it equals ReadFingerprint of a
        /// file with the same bytes; the result is always 44 characters.
        /// </summary>
        internal static string Fingerprint(byte[] content)
        {
            using (SHA256 hash = SHA256.Create())
            {
                return Convert.ToBase64String(hash.ComputeHash(content));
            }
        }
        /// <summary>
        /// Hashes the file as a stream; an absent file yields the fixed marker "missing" instead of
        /// throwing, so a fingerprint taken while a file did not exist still matches as long as it
        /// stays absent.
        /// </summary>
        internal static string ReadFingerprint(string path)
        {
            if (!File.Exists(path))
            {
                return "missing";
            }
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 hash = SHA256.Create())
            {
                return Convert.ToBase64String(hash.ComputeHash(stream));
            }
        }
        /// <summary>
        /// A null expected value skips the check for saves that have no earlier fingerprint; any
        /// other mismatch, including a file that appeared or vanished since the fingerprint, throws
        /// IOException.
        /// </summary>
        internal static void AssertUnchanged(string path, string expected)
        {
            if (expected == null)
            {
                return;
            }
            if (!String.Equals(ReadFingerprint(path), expected, StringComparison.Ordinal))
            {
                throw new IOException("Die Datei wurde seit dem Öffnen oder der Speicherplatzauswahl extern geändert. Bitte unter einem neuen Namen speichern oder die aktuelle Datei erneut öffnen.");
            }
        }
        /// <summary>
        /// Claims a sibling lock file with CreateNew and FileShare.None; a second caller fails
        /// because the file already exists, and that failure is reported as another instance
        /// writing. DeleteOnClose removes the lock when the returned stream is disposed, so callers
        /// must dispose it once writing ends.
        /// </summary>
        internal static IDisposable Lease(string path)
        {
            string lockPath = path + ".briribex-write.lock";
            try
            {
                return new FileStream(lockPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException exception)
            {
                throw new IOException("Eine andere BRIRIBEX-Instanz schreibt diese Datei. Bitte später erneut speichern.", exception);
            }
        }
    }
    internal sealed class CloudBackupSettings
    {
        public bool Enabled { get; set; }
        public string Folder { get; set; }
        public string Provider { get; set; }
        public int Interval { get; set; }
        public int Keep { get; set; }
        public string LastBackup { get; set; }
        public string LastFile { get; set; }
        /// <summary>
        /// Defaults used when settings are created without stored values: Interval 5 and Keep 10;
        /// the units are not fixed here.
        /// </summary>
        public CloudBackupSettings() { Provider = "OneDrive"; Interval = 5; Keep = 10; }
    }
    internal sealed class NativeServices
    {
        /// <summary>
        /// Both members return the same licence status, one typed as object for message replies and
        /// one typed as LicenseState.
        /// </summary>
        internal object LicenseStatus() { return license.Status(); }
        internal LicenseState CurrentLicense() { return license.Status(); }
        private readonly string dataRoot;
        private readonly NativeLicense license;
        private readonly bool testMode;
        private readonly IWin32Window owner;
        private Dictionary<string, object> settings;
        private string SettingsFile { get { return Path.Combine(dataRoot, "Galretix-Service-user.json"); } }
        private string RecoveryFile { get { return Path.Combine(dataRoot, "Recovery.zcad"); } }
        /// <summary>
        /// One-slot gate so that only one recovery save runs at a time; HandleAsync holds it around
        /// the worker-thread call.
        /// </summary>
        private readonly SemaphoreSlim recoveryGate = new SemaphoreSlim(1, 1);
        internal NativeServices(string root, bool testing, IWin32Window window)
        {
            dataRoot = root; testMode = testing; owner = window;
            // In test mode the licence object gets its own folder under root, otherwise null; the
            // second argument is an RSA public key in XML form.
            license = new NativeLicense(testing ? Path.Combine(root, "License-Test") : null, "<RSAKeyValue><Modulus>qjx6A/wugJWT39Nznm6SUNWY7DWjvtT5k4hQid2ZWqREXqxp9I1lrd6rJLsGBquhBpVSJcgx0zwXSHLEy8bl3q9j6kpuwrTp2w6ETAsZu2mKbfAr6us5Ba6N9kFt9XopaCWXtS6bg1C/nMrrqqb094e9Br/AVcdLU7xoW7Rnx/O3iY/XaWBZ1z2vJBPH6j9ms9ZbMjhZxgWSvQ6IpDy3z+B0vM8e8b9YhSgTGUJsq9+IUapRh/XJHxV6qS2/LeB5tIPwMoBpP0Eqtb0S7cqhOOZ5zY9Ravo7+l7j2U9ovW2dfEiLKDJfrQdZQGYOrzbOM56JbxLIhz2dQNtKkILskK4YQE7LLlaxWtsPcYfeUwUk9hG3PNVx/GVHeyn4vwRbislCR/dASwho3/DAKBno1H5QD9MSxhA5kIGGLruLx1FVkuocWKKvEoKss8VE2ZSfayqbxczxbfETBO4MwS7LAchoqYDLoCGOwciy7J6I6Dqv6Cn7h+Ku/hNXGFBS7UEN</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
            // Recovery files under the older name are copied, not moved, and only when the current
            // name is absent; an IOException is swallowed so a failed copy does not stop
            // construction.
            string legacy = Path.Combine(root, "Recovery.wcad");
            try { if (!File.Exists(RecoveryFile) && File.Exists(legacy)) File.Copy(legacy, RecoveryFile, false); } catch (IOException) { }
            try { if (!File.Exists(RecoveryFile + ".previous") && File.Exists(legacy + ".previous")) File.Copy(legacy + ".previous", RecoveryFile + ".previous", false); } catch (IOException) { }
            settings = new Dictionary<string, object>();
            // The application-wide file is read first and the per-user file second, so user values
            // override it. Files of 32 KB or more and unparsable files are skipped, and only the
            // two support keys are taken.
            foreach (string path in new string[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Galretix-Service.json"), SettingsFile })
            {
                if (File.Exists(path) && new FileInfo(path).Length < 32768)
                {
                    try { foreach (KeyValuePair<string, object> entry in Program.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8))) { if (entry.Key == "supportEmail" || entry.Key == "supportUrl") settings[entry.Key] = entry.Value; } }
                    catch { }
                }
            }
            // Falls back to the default support address when none is configured, or when the
            // configured one equals a retired address (compared case-insensitively).
            if (!settings.ContainsKey("supportEmail") || string.Equals(Convert.ToString(settings["supportEmail"]), "old-support@mail.example", StringComparison.OrdinalIgnoreCase))
                settings["supportEmail"] = "support@cad-service.example";
        }
        /// <summary>
        /// A missing key or a null value gives an empty string; a longer value throws, so an action
        /// of 65 characters fails the limit of 64.
        /// </summary>
        private static string Str(Dictionary<string, object> source, string key, int max = 100000)
        {
            string value = source.ContainsKey(key) ? Convert.ToString(source[key]) : "";
            if (value.Length > max) throw new InvalidDataException("Eingabe ist zu lang: " + key);
            return value;
        }
        private static void AtomicWrite(string path, string text) { Program.WriteFileAtomic(path, new UTF8Encoding(false).GetBytes(text), null); }
        /// <summary>
        /// Writes text as a UTF-8 entry without BOM; disposing the writer closes the entry stream,
        /// which Create mode needs before the next entry can be opened.
        /// </summary>
        private static void Entry(ZipArchive zip, string name, string text)
        {
            ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.Optimal);
            using (StreamWriter writer = new StreamWriter(entry.Open(), new UTF8Encoding(false))) { writer.Write(text); }
        }
        private object SupportExport(Dictionary<string, object> message, string runtimeVersion)
        {
            string description = Str(message, "description", 10000);
            string summary = Str(message, "summary", 20000);
            string drawing = Str(message, "drawing", 50 * 1024 * 1024);
            bool includeDrawing = message.ContainsKey("includeDrawing") && Convert.ToBoolean(message["includeDrawing"]);
            // Inputs are parsed before any dialog opens, so a malformed summary or an attached
            // drawing without an entities key fails without asking the user for a path.
            object parsedSummary = Program.Json.DeserializeObject(summary);
            Dictionary<string, object> drawingDoc = null;
            if (includeDrawing && drawing.Length > 0)
            {
                drawingDoc = Program.Json.Deserialize<Dictionary<string, object>>(drawing);
                if (!drawingDoc.ContainsKey("entities")) throw new InvalidDataException("Ungültige Zeichnungsbeilage.");
            }
            string path = Path.Combine(dataRoot, "BRIRIBEX-Support.zip");
            // Test mode writes to a fixed name in dataRoot without asking; otherwise the user
            // picks the path, and cancelling returns cancelled with nothing written.
            if (!testMode)
            {
                using (SaveFileDialog save = new SaveFileDialog { Title = "BRIRIBEX · Supportpaket speichern", Filter = "ZIP-Archiv|*.zip", DefaultExt = "zip", FileName = "BRIRIBEX-Support-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".zip", AddExtension = true })
                {
                    if (save.ShowDialog(owner) != DialogResult.OK) return new { ok = false, cancelled = true };
                    path = save.FileName;
                }
            }
            // The archive is built in a uniquely named temp file next to the target and swapped in
            // only when complete; the finally deletes the temp file if it is still there.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = File.Create(temp))
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    Entry(zip, "Diagnose.json", Program.Json.Serialize(new { version = Program.Version, createdUtc = DateTime.UtcNow.ToString("o"), os = Environment.OSVersion.VersionString, process64Bit = Environment.Is64BitProcess, runtime = runtimeVersion, drawingIncluded = includeDrawing, document = parsedSummary }));
                    Entry(zip, "Problembeschreibung.txt", description);
                    Entry(zip, "Bitte-lesen.txt", "BRIRIBEX Supportpaket · Entwickler QuariRa\r\nDieses Paket wurde lokal erstellt. Es wurde nicht automatisch versandt.\r\nOhne ausdrückliche Auswahl werden keine Zeichnung, Bilder, Dateipfade oder Zugangsdaten beigefügt.\r\nBei beigefügter Zeichnung können Texte, Bilder und Referenzpfade enthalten sein. Vor Weitergabe prüfen.\r\n");
                    // The drawing goes into the package only when the caller opted in and the text
                    // is non-empty.
                    if (includeDrawing && drawing.Length > 0) Entry(zip, "Zeichnung.zcad", drawing);
                }
                // File.Replace needs an existing destination, so a new target is moved into place
                // instead.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            return new { ok = true, name = Path.GetFileName(path), drawingIncluded = includeDrawing };
        }
        /// <summary>
        /// Builds a registry value name from the family and style flags, searches the per-user and
        /// then the machine font lists, and returns the file as Base64; with family "Sans", bold
        /// and italic, the target "Sans Bold Italic" matches the value "Sans Bold Italic
        /// (TrueType)".
        /// </summary>
        private static object FontData(Dictionary<string, object> message)
        {
            string family = Str(message, "family", 100);
            string suffix = (message.ContainsKey("bold") && Convert.ToBoolean(message["bold"]) ? " Bold" : "") + (message.ContainsKey("italic") && Convert.ToBoolean(message["italic"]) ? " Italic" : "");
            string target = (family + suffix).Trim();
            string found = null;
            foreach (RegistryHive hive in new RegistryHive[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            using (RegistryKey fonts = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts"))
            {
                if (fonts == null) continue;
                foreach (string name in fonts.GetValueNames())
                {
                    // Only the " (TrueType)" suffix is stripped, so names listing several faces or
                    // carrying other suffixes never match.
                    if (!String.Equals(name.Replace(" (TrueType)", ""), target, StringComparison.OrdinalIgnoreCase)) continue;
                    string file = Convert.ToString(fonts.GetValue(name));
                    foreach (string systemFonts in new string[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\Windows\\Fonts") })
                    {
                        // A relative registry entry is resolved against each fonts folder in turn;
                        // the full path must lie inside that folder, end in .ttf, exist and be at
                        // most 8,388,608 bytes, so absolute entries outside both folders are
                        // rejected.
                        string full = Path.GetFullPath(Path.IsPathRooted(file) ? file : Path.Combine(systemFonts, file));
                        if (full.StartsWith(Path.GetFullPath(systemFonts).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && Path.GetExtension(full).Equals(".ttf", StringComparison.OrdinalIgnoreCase) && File.Exists(full) && new FileInfo(full).Length <= 8L * 1024 * 1024) { found = full; break; }
                    }
                    if (found != null) break;
                }
                // Leaves the hive loop too, so the per-user list wins over the machine list.
                if (found != null) break;
            }
            // A missing font is reported in the reply instead of thrown, so the caller can fall
            // back.
            if (found == null) return new { ok = false, error = "Keine passende installierte TrueType-Schrift verfügbar: " + target };
            return new { ok = true, data = Convert.ToBase64String(File.ReadAllBytes(found)), family = family };
        }
        /// <summary>
        /// Reports the support contact settings loaded by the constructor, plus fixed version and
        /// developer values.
        /// </summary>
        private Dictionary<string, object> Status() { return new Dictionary<string, object> { { "ok", true }, { "supportEmail", Str(settings, "supportEmail") }, { "supportUrl", Str(settings, "supportUrl") }, { "version", Program.Version }, { "developer", "BRIRIBEX" } }; }
        internal async Task<object> HandleAsync(Dictionary<string, object> message, string runtimeVersion)
        {
            // Only recovery saves leave the calling context; every other synchronous action runs
            // inline, and the licence actions are awaited directly.
            if (Str(message, "action", 64) == "license-refresh")
                return await license.RefreshAsync();
            if (Str(message, "action", 64) == "license-online-import")
                return await license.ImportOnlineAsync(owner);
            if (Str(message, "action", 64) != "recovery-save")
                return Handle(message, runtimeVersion);
            // Waiting asynchronously keeps the caller free while an earlier save finishes; the
            // release in finally frees the slot even when validation throws.
            await recoveryGate.WaitAsync();
            try { return await Task.Run<object>(() => Handle(message, runtimeVersion)); }
            finally { recoveryGate.Release(); }
        }
        /// <summary>
        /// Dispatches on the action string; an unknown action throws InvalidOperationException.
        /// </summary>
        private object Handle(Dictionary<string, object> message, string runtimeVersion)
        {
            string action = Str(message, "action", 64);
            if (action == "license-mail")
            {
                string licensee = Str(message, "licensee", 160).Trim();
                string order = Str(message, "order", 100).Trim();
                // Rejects an empty licensee and control characters in either field, which would
                // otherwise break the line-based mail body.
                if (licensee.Length == 0 || licensee.Any(char.IsControl) || order.Any(char.IsControl)) throw new InvalidDataException("Bitte Namen und Bestellnummer prüfen.");
                string activationId = license.Status().deviceId;
                // The installation id must be exactly 64 lowercase hexadecimal characters; a null
                // id is treated as empty and fails the same way.
                if (!Regex.IsMatch(activationId ?? "", "^[a-f0-9]{64}$")) throw new InvalidDataException("Installationskennung fehlt.");
                string body = "Lizenznehmer: " + licensee + "\r\nProdukt: BririBex\r\nVersion: " + Program.Version + "\r\nInstallationskennung: " + activationId + (order.Length == 0 ? "" : "\r\nBestellnummer: " + order) + "\r\nBitte die Lizenzdatei an diese Absenderadresse senden.";
                // Subject and body are percent-encoded so that spaces and line breaks survive in
                // the mailto link opened through the shell.
                Process.Start(new ProcessStartInfo("mailto:support@cad-service.example?subject=" + Uri.EscapeDataString("BririBex aktivieren") + "&body=" + Uri.EscapeDataString(body)) { UseShellExecute = true });
                return new { ok = true };
            }
            if (action == "license-status") return license.Status();
            if (action == "license-import") return license.Import(owner);
            if (action == "license-private-accept") return license.AcceptPrivateUse(message.ContainsKey("accepted") && Convert.ToBoolean(message["accepted"]));
            if (action == "support-status") return Status();
            // Reads three text files beside the executable; a missing file throws, and the licence
            // terms and privacy text are joined by a blank line.
            if (action == "legal-info") return new { ok = true, imprint = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Impressum.txt"), Encoding.UTF8), license = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lizenzbedingungen.txt"), Encoding.UTF8) + "\n\n" + File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Datenschutz.txt"), Encoding.UTF8) };
            if (action == "support-export") return SupportExport(message, runtimeVersion);
            if (action == "font-data") return FontData(message);
            if (action == "recovery-save")
            {
                string data = Str(message, "data", 50 * 1024 * 1024);
                // The serializer limit is raised so that drawings up to the 50 MB cap parse; the
                // document must declare format "werkcad" and carry entities as a non-string
                // collection, and its UTF-8 size is checked again in bytes.
                Dictionary<string, object> doc = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 100 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(data);
                if (doc == null || !doc.ContainsKey("format") || Convert.ToString(doc["format"]) != "werkcad" || !doc.ContainsKey("entities") || !(doc["entities"] is System.Collections.IEnumerable) || doc["entities"] is string || Encoding.UTF8.GetByteCount(data) > 50 * 1024 * 1024) throw new InvalidDataException("Ungültige oder zu grosse Wiederherstellungsdatei.");
                // The last readable recovery is copied to the .previous file before the new data
                // is written, so the state before this save stays available as a fallback.
                string previous = ReadRecovery(); if (previous != null) AtomicWrite(RecoveryFile + ".previous", previous);
                AtomicWrite(RecoveryFile, data); return new { ok = true };
            }
            if (action == "recovery-read") return new { ok = true, data = ReadRecovery() };
            throw new InvalidOperationException("Unbekannte Funktion.");
        }
        /// <summary>
        /// Tries the current file, then the .previous file, and returns the first one under 50 MB
        /// that passes the same format and entities checks as a save; read or parse errors skip to
        /// the next file, and null means neither is usable.
        /// </summary>
        internal string ReadRecovery()
        {
            foreach (string file in new string[] { RecoveryFile, RecoveryFile + ".previous" })
            {
                try
                {
                    if (!File.Exists(file) || new FileInfo(file).Length > 50 * 1024 * 1024) continue;
                    string text = File.ReadAllText(file, Encoding.UTF8);
                    Dictionary<string, object> doc = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 100 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(text);
                    if (doc != null && doc.ContainsKey("format") && Convert.ToString(doc["format"]) == "werkcad" && doc.ContainsKey("entities") && doc["entities"] is System.Collections.IEnumerable && !(doc["entities"] is string)) return text;
                }
                catch { }
            }
            return null;
        }
    }
}
