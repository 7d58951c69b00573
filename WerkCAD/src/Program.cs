/*
 * Starts the program by reading command-line options, showing the main window and turning an
 * optional self-test into the process exit code. Main gets the data folder and the self-test
 * report path through Value, picks the first drawing argument, and passes all three to MainWindow.
 * After the window closes, the self-test result is read back from the report file, which is the
 * only link between the window and the exit code. Resource and WriteFileAtomic are helpers for
 * reading embedded text and for replacing files.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;

namespace WerkCAD {
 internal static class Program {
  public const string Version = "6.4.24";
  /// <summary>
  /// Raises the serializer's limit to 104857600 characters (100 × 1024 × 1024), so large JSON
  /// strings are not rejected.
  /// </summary>
  public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 104857600 };
  internal static string DefaultDataDirectory() {
   string aktuell = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
   string produkt = Path.Combine(aktuell, "ZEL2CAD", "Profile");
   string vorherig = Path.Combine(aktuell, "WerkCAD");
   // The older folder is used only when the new profile folder is absent and the old one exists.
   return !Directory.Exists(produkt) && Directory.Exists(vorherig) ? vorherig : produkt;
  }
  [STAThread] public static int Main(string[] args) {
   string smoke = Value(args, "--smoke-test");
   string data = Value(args, "--data-dir");
   string open = args.FirstOrDefault(a => !a.StartsWith("--") && (a.EndsWith(".zcad", StringComparison.OrdinalIgnoreCase) || a.EndsWith(".wcad", StringComparison.OrdinalIgnoreCase) || a.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase) || a.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)));
   try {
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
    Application.ThreadException += (s, e) => MessageBox.Show("ZEL2CAD hat einen Fehler gemeldet:\n\n" + e.Exception.Message, "ZEL2CAD", MessageBoxButtons.OK, MessageBoxIcon.Error);
    using (var w = new MainWindow(data, smoke, open)) Application.Run(w);
    // Without a report path the exit code is 0. With one, it is 0 only if the file exists and its
    // top-level ok is true (the checks inside it carry ok fields of their own), otherwise 1.
    return smoke != null && File.Exists(smoke) && Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(smoke)).TryGetValue("ok", out object ok) && true.Equals(ok) ? 0 : smoke == null ? 0 : 1;
   } catch (Exception ex) { if (smoke != null) File.WriteAllText(smoke, Json.Serialize(new { ok = false, error = ex.ToString() }), Encoding.UTF8); else MessageBox.Show("ZEL2CAD konnte nicht gestartet werden.\n\n" + ex.Message, "ZEL2CAD", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
  }
  /// <summary>
  /// Returns the full path of the argument after key, or null if key is missing or is the last
  /// argument.
  /// </summary>
  public static string Value(string[] args, string key) { int i = Array.IndexOf(args, key); return i >= 0 && i + 1 < args.Length ? Path.GetFullPath(args[i + 1]) : null; }
  public static string Resource(string name) { using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) { if (s == null) throw new InvalidOperationException("Programmressource fehlt: " + name); using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd(); } }
  internal static void WriteFileAtomic(string path, byte[] bytes, string previous = null) {
   string tmp = path + ".zelcad-" + Guid.NewGuid().ToString("N") + ".tmp";
   try {
    // CreateNew fails rather than overwrite an existing file, and Flush(true) pushes the bytes to
    // disk before the swap.
    using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
    // Replace keeps the old file at previous when a path is given. Move covers the case where
    // there is no target yet.
    if (File.Exists(path)) File.Replace(tmp, path, previous); else File.Move(tmp, path);
   } finally { if (File.Exists(tmp)) File.Delete(tmp); }
  }
}
}
