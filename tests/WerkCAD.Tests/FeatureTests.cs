/*
 * Tests the desktop program from start to finish through a Desktop object that hosts its page. The
 * tests run script in the page, click controls by id, and wait for the named messages the program
 * sends back, using Next, Received and Request. Each test gets a fresh data folder, and several
 * tests open a second Desktop on the same folder to check what lasts from one start to the next.
 * Results come back as dictionaries keyed by the fields the program reports. Some steps use Linux
 * files such as /proc and the DejaVu font, the kill command, the registry and data protection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>WerkCAD.exe's features, each from the program's start through the page's controls.</summary>
public class FeatureTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own "data" folder inside a
    /// fresh directory.
    /// </summary>
    readonly string data = Path.Combine(Drawings.Folder(), "data");

    public FeatureTests() { Directory.CreateDirectory(data); }

    /// <summary>
    /// Turns text into a JSON string literal, so paths with backslashes or quotes can be pasted
    /// into page script as they are.
    /// </summary>
    static string Js(string text) { return Desktop.Json.Serialize(text); }

    /// <summary>
    /// Copies any sequence the page returns into object[] so Assert.Equal compares its items.
    /// </summary>
    static object[] List(object value) { return ((System.Collections.IEnumerable)value).Cast<object>().ToArray(); }

    [Fact]
    public void AWatchedReferenceIsUpdatedReportedOnceWhenGoneAndReleased()
    {
        string file = Drawings.Write(data, "referenz.dxf", Drawings.Plan);
        using (var desktop = new Desktop(data))
        {
            var added = (Dictionary<string, object>)desktop.Run("WerkCAD.addReference(" + Js(file) + ")");
            Assert.True((bool)added["ok"]);
            // Clicking the checkbox in the reference list starts watching, and the program reports
            // one watched file.
            var watch = desktop.Next("feature-result", () => desktop.Script("document.querySelector('#references input').click()"));
            Assert.Equal(1, watch["count"]);
            // Rewriting the file with a single CIRCLE must produce an update, after which the
            // reference holds exactly one entity.
            var update = desktop.Next("reference-update", () => Drawings.Write(data, "referenz.dxf", Drawings.Dxf(Drawings.Groups(0, "CIRCLE", 5, "50", 8, "0", 10, 1, 20, 1, 30, 0, 40, 3))));
            Assert.True((bool)update["ok"]);
            Desktop.Wait(() => desktop.Script("WerkCAD.references[0].entities.length") == "1", "neuer Inhalt");
            // Deleting the file gives one error update. The 3.5 second wait leaves time for any
            // repeats, so the count of failed updates checks that it is reported only once.
            var gone = desktop.Next("reference-update", () => File.Delete(file));
            Assert.Equal("Referenzdatei ist nicht erreichbar.", gone["error"]);
            System.Threading.Thread.Sleep(3500);
            Assert.Equal(1, desktop.Received("reference-update").Count(m => !(bool)((Dictionary<string, object>)m)["ok"]));
            // The second button of the reference row releases it, leaving nothing watched and an
            // empty list.
            var released = desktop.Next("feature-result", () => desktop.Script("document.querySelectorAll('#references button')[1].click()"));
            Assert.Equal(0, released["count"]);
            Assert.Equal("0", desktop.Script("WerkCAD.references.length"));
            // A list cleared while a changed DWG reference converts stays empty and reports nothing.
            string dwg = Path.Combine(data, "referenz.dwg"), conversions = Path.Combine(data, "Conversions");
            Assert.Equal(0, Drawings.Run("Zel2CAD.Exchange.exe", Drawings.Write(data, "plan.dxf", Drawings.Plan), dwg, "ACAD2000").Item1);
            Assert.True((bool)((Dictionary<string, object>)desktop.Run("WerkCAD.addReference(" + Js(dwg) + ")"))["ok"]);
            Assert.Equal(1, desktop.Request("feature", "{ action: 'reference-watch', paths: [" + Js(dwg) + "] }")["count"]);
            // The conversion folders are recorded before the change, so the new folder the
            // conversion creates can be told apart.
            var folders = Directory.GetDirectories(conversions);
            int updates = desktop.Received("reference-update").Length;
            // Moving the write time one minute ahead marks the DWG as changed without changing its
            // content.
            File.SetLastWriteTimeUtc(dwg, DateTime.UtcNow.AddMinutes(1));
            string converting = null;
            Desktop.Wait(() => (converting = Directory.GetDirectories(conversions).Except(folders).FirstOrDefault()) != null, "Umwandlung");
            // The converter is held stopped until the clear is answered, so the clear always lands while the conversion is awaited.
            string converter = null;
            Desktop.Wait(() => (converter = Converter(converting)) != null, "Konverter");
            Drawings.Signal("STOP", converter);
            // The finally block resumes the converter even if the assertion fails, so no stopped
            // process is left behind.
            try { Assert.Equal(0, desktop.Request("feature", "{ action: 'reference-watch', paths: [] }")["count"]); }
            finally { Drawings.Signal("CONT", converter); }
            // This waits until the conversion folder is gone or an update has come in; the count
            // must then be unchanged, meaning the finished conversion reported nothing.
            Desktop.Wait(() => !Directory.Exists(converting) || desktop.Received("reference-update").Length > updates, "Umwandlungsende");
            Assert.Equal(updates, desktop.Received("reference-update").Length);
        }
    }

    /// <summary>The process id of the converter that works in the folder, or null.</summary>
    static string Converter(string folder)
    {
        // Scans the numeric /proc entries, which are running processes, and compares each command
        // line with the converter's program name and the folder. A process that ends during the
        // scan makes the read throw IOException, and that process is skipped.
        foreach (string process in Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name.All(char.IsDigit)))
        {
            try
            {
                string command = File.ReadAllText(Path.Combine("/proc", process, "cmdline"));
                if (command.Contains("QuariRa.Dwg.exe") && command.Contains(folder)) return process;
            }
            catch (IOException) { }
        }
        return null;
    }

    /// <summary>
    /// Counts the .zcad backups, giving "0" while the folder does not yet exist.
    /// </summary>
    static string Count(string folder) { return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.zcad").Length.ToString() : "0"; }

    [Fact]
    public void CloudBackupsLandInTheChosenFolderSkipTheUnchangedKeepFiveAndRunEveryInterval()
    {
        using (var desktop = new Desktop(data))
        {
            // The trailing "true" gives the script a simple result to return.
            desktop.Script("$('cloud-enabled').checked = true; $('cloud-keep').value = '5'; $('cloud-interval').value = '1'; true");
            var configured = desktop.Next("cloud-result", () => desktop.Click("cloud-configure"));
            var state = (Dictionary<string, object>)configured["state"];
            // The chosen folder is the "Cloud-Test" directory inside the data folder, and backups
            // go in a subfolder named after the drawing's cloudId.
            Assert.Equal(Path.Combine(data, "Cloud-Test"), state["folder"]);
            string folder = Path.Combine(data, "Cloud-Test", "ZELCAD-Sicherungen", desktop.Run("WerkCAD.getDrawing().cloudId").ToString());
            var first = desktop.Next("cloud-result", () => desktop.Click("cloud-backup"));
            Assert.True(File.Exists((string)first["file"]));
            Assert.StartsWith(folder, (string)first["file"]);
            // A second backup with no change to the drawing is skipped.
            Assert.True((bool)desktop.Next("cloud-result", () => desktop.Click("cloud-backup"))["skipped"]);
            // Five changes give five more backups, six in all, so keeping 5 must delete the first
            // one.
            for (int i = 0; i < 5; i++)
            {
                desktop.Script("WerkCAD.addLine(0, 0, " + (i + 1) + ", 1)");
                Assert.True((bool)desktop.Next("cloud-result", () => desktop.Click("cloud-backup"))["ok"]);
            }
            Assert.Equal("5", Count(folder));
            Assert.False(File.Exists((string)first["file"]));
            Assert.True((bool)desktop.Next("cloud-result", () => desktop.Click("cloud-status"))["ok"]);
            Assert.True((bool)desktop.Next("cloud-result", () => desktop.Click("cloud-open"))["ok"]);
            // Keep 7 and interval 2 are both refused, while keep 5 with interval 1 was accepted
            // above.
            Assert.Equal("Ungültige Sicherungsoptionen.", desktop.Request("cloud", "{ action: 'configure', enabled: true, keep: 7, interval: 5 }")["error"]);
            Assert.Equal("Ungültige Sicherungsoptionen.", desktop.Request("cloud", "{ action: 'configure', enabled: true, keep: 5, interval: 2 }")["error"]);
            desktop.Script("WerkCAD.addLine(5, 5, 9, 9)");
            // An empty action just waits for the next result, which is the timed backup; the line
            // added before it means the backup is not skipped.
            var timed = desktop.Next("cloud-result", () => { });
            Assert.True((bool)timed["ok"]);
            Assert.False((bool)timed["skipped"]);
        }
    }

    [Fact]
    public void TheEngineChoiceSetsTheWriteVersions()
    {
        using (var desktop = new Desktop(data))
        {
            try
            {
                // Choosing the own engine limits the write versions to ACAD2000, both in the
                // reported capabilities and in the version list on the page.
                desktop.Script("$('engine').value = 'own'; true");
                Assert.True((bool)desktop.Next("feature-result", () => desktop.Click("engine-set"))["ok"]);
                var own = desktop.Next("feature-result", () => desktop.Click("engine-capabilities"));
                Assert.Equal(new object[] { "ACAD2000" }, List(own["writeVersions"]));
                Assert.Equal("QuariRa DWG 2000", own["engine"]);
                Assert.Equal(new object[] { "ACAD2000" }, List(desktop.Run("[...$('version').options].map(o => o.value)")));
                desktop.Script("$('engine').value = 'auto'; true");
                desktop.Next("feature-result", () => desktop.Click("engine-set"));
                // Going back to automatic gives six write versions, and asking for the engine name
                // 'oda' is refused.
                Assert.Equal(6, List(desktop.Next("feature-result", () => desktop.Click("engine-capabilities"))["writeVersions"]).Length);
                Assert.False((bool)desktop.Request("feature", "{ action: 'exchange-engine', engine: 'oda' }")["ok"]);
            }
            finally { WerkCAD.NativeExchange.Mode = "auto"; }
        }
    }

    [Fact]
    public void TheTrialIsShownAndWhatIsNotSignedWithTheProductsKeysIsRefused()
    {
        using (var rsa = new RSACryptoServiceProvider(2048))
        using (var desktop = new Desktop(data))
        {
            var status = desktop.Next("feature-result", () => desktop.Click("license-status"));
            Assert.Equal("trial", status["mode"]);
            Assert.Equal("14-Tage-Test der Windows-Version.", status["reason"]);
            // The trial ends 14 days from today, compared by date only.
            Assert.Equal(DateTime.UtcNow.AddDays(14).Date, DateTime.Parse((string)status["expiresUtc"]).ToUniversalTime().Date);
            Assert.Contains("trial", desktop.Script("$('license-text').textContent"));
            // The envelope is signed with a freshly made key, not the program's key, so both the
            // licence import and the online activation must reject the signature.
            byte[] payload = Encoding.UTF8.GetBytes("{\"product\":\"BRIRIBEX\",\"kind\":\"activation\",\"plan\":\"year\"}");
            string envelope = "{\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"signature\":\"" + Convert.ToBase64String(rsa.SignData(payload, "SHA256")) + "\"}";
            string licence = Drawings.Write(data, "test.zellicense", envelope), activation = Drawings.Write(data, "test.zelactivation", envelope);
            // Choose answers the file dialog that the click opens.
            Assert.Equal("Lizenzsignatur ungueltig.", desktop.Next("feature-result", () => { desktop.Click("license-import"); desktop.Choose(licence); })["error"]);
            Assert.Equal("Lizenzsignatur ungueltig.", desktop.Next("feature-result", () => { desktop.Click("license-online"); desktop.Choose(activation); })["error"]);
            Assert.Equal("trial", desktop.Next("feature-result", () => desktop.Click("license-refresh"))["mode"]);
            desktop.Script("$('private-accepted').checked = true; true");
            Assert.Equal("Private Nutzung muss ausdruecklich bestaetigt werden.", desktop.Next("feature-result", () => desktop.Click("license-private"))["error"]);
            // Sending the licence mail without a name and an order number is refused before any
            // mail link is opened.
            Assert.Equal("Bitte Namen und Bestellnummer prüfen.", desktop.Next("feature-result", () => desktop.Click("license-mail"))["error"]);
            // Opening a mailto link through the shell shows what this machine does with it. If the
            // open fails, the program must report the same error message; if it succeeds, the
            // message stays null.
            string shell = null;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:support@cad-service.example") { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception e) { shell = e.Message; }
            desktop.Script("$('licensee').value = 'Max Muster'; $('order').value = 'A-1'; true");
            Assert.Equal(shell, desktop.Next("feature-result", () => desktop.Click("license-mail"))["error"]);
        }
    }

    [Fact]
    public void SupportPackageAndLegalInfo()
    {
        using (var desktop = new Desktop(data))
        {
            var status = desktop.Next("feature-result", () => desktop.Click("support-status"));
            Assert.Equal("BRIRIBEX", status["developer"]);
            Assert.Equal("support@cad-service.example", status["supportEmail"]);
            desktop.Script("WerkCAD.addLine(0, 0, 1, 1); $('support-description').value = 'Linie fehlt'; $('support-drawing').checked = true; true");
            // Because the drawing is included, the package holds four entries, one of them the
            // drawing and one the description typed into the page.
            Assert.True((bool)desktop.Next("feature-result", () => desktop.Click("support-export"))["drawingIncluded"]);
            using (var zip = ZipFile.OpenRead(Path.Combine(data, "BRIRIBEX-Support.zip")))
            {
                Assert.Equal(new[] { "Bitte-lesen.txt", "Diagnose.json", "Problembeschreibung.txt", "Zeichnung.zcad" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
                using (var reader = new StreamReader(zip.GetEntry("Problembeschreibung.txt").Open())) Assert.Equal("Linie fehlt", reader.ReadToEnd());
            }
            var legal = desktop.Next("feature-result", () => desktop.Click("legal"));
            Assert.Contains("QuariRa", (string)legal["imprint"]);
            Assert.Contains("Datenschutz", (string)legal["license"]);
            Assert.Contains("Impressum", desktop.Script("$('output').textContent"));
        }
    }

    [Fact]
    public void AnInstalledTrueTypeFontComesBackAndAnUnknownOneDoesNot()
    {
        string fonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
        // A random family name keeps this font from clashing with fonts already installed.
        string family = "WerkCAD Test " + Guid.NewGuid().ToString("N").Substring(0, 8), file = Path.Combine(fonts, family + ".ttf");
        Directory.CreateDirectory(fonts);
        File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", file);
        // The font is registered in the per-user registry only as the Bold style of the family.
        using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts")) key.SetValue(family + " Bold (TrueType)", family + ".ttf");
        try
        {
            using (var desktop = new Desktop(data))
            {
                desktop.Script("$('font-family').value = " + Js(family) + "; $('font-bold').checked = true; true");
                var font = desktop.Next("feature-result", () => desktop.Click("font-load"));
                Assert.True((bool)font["ok"], Desktop.Json.Serialize(font));
                // The returned Base64 data must be exactly the bytes of the installed file.
                Assert.Equal(File.ReadAllBytes(file), Convert.FromBase64String((string)font["data"]));
                // With bold unchecked, no registered style matches, and the error names the
                // family.
                desktop.Script("$('font-bold').checked = false; true");
                var unknown = desktop.Next("feature-result", () => desktop.Click("font-load"));
                Assert.False((bool)unknown["ok"]);
                Assert.Contains(family, (string)unknown["error"]);
            }
        }
        finally
        {
            // Removes the registry value and the file whether the test passed or not.
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts")) key.DeleteValue(family + " Bold (TrueType)");
            File.Delete(file);
        }
    }

    [Fact]
    public void ARecoverySavedWhileDirtyIsOfferedAtTheNextStart()
    {
        using (var desktop = new Desktop(data))
        {
            // Adding a line makes the drawing dirty; the empty action waits for the recovery save
            // to be reported.
            desktop.Script("WerkCAD.addLine(1, 2, 3, 4)");
            Assert.True((bool)desktop.Next("feature-result", () => { })["ok"]);
        }
        using (var desktop = new Desktop(data))
        {
            // At the next start on the same folder, the saved recovery is offered, and restoring
            // it brings back the exact line.
            Assert.Equal("false", desktop.Script("$('recovery-offer').hidden"));
            desktop.Click("recovery-restore");
            Assert.Equal("{\"type\":\"line\",\"x1\":1,\"y1\":2,\"x2\":3,\"y2\":4}", Desktop.Json.Deserialize<string>(desktop.Script("JSON.stringify(WerkCAD.getDrawing().entities[0])")));
        }
    }

    [Fact]
    public void TheLanguageIsKeptAndUsedForNativeMessages()
    {
        using (var desktop = new Desktop(data))
        {
            // The change event stores the language in Language.txt; the cloud error that follows
            // must already be in English.
            desktop.Script("$('language').value = 'en'; $('language').dispatchEvent(new Event('change')); true");
            Desktop.Wait(() => File.Exists(Path.Combine(data, "Language.txt")), "Language.txt");
            Assert.Equal("en", File.ReadAllText(Path.Combine(data, "Language.txt")));
            Assert.Equal("Cloud backup is disabled.", desktop.Next("cloud-result", () => desktop.Click("cloud-backup"))["error"]);
        }
        using (var desktop = new Desktop(data))
        {
            Assert.Equal("Cloud backup is disabled.", desktop.Next("cloud-result", () => desktop.Click("cloud-backup"))["error"]);
            // Script returns its result as JSON, so the text value comes back wrapped in quotes.
            Assert.Equal("\"en\"", desktop.Script("$('language').value"));
            desktop.Script("$('language').value = 'de'; $('language').dispatchEvent(new Event('change')); true");
            Desktop.Wait(() => File.ReadAllText(Path.Combine(data, "Language.txt")) == "de", "Language.txt: de");
        }
    }

    [Fact]
    public void ThePrintViewShowsTheDrawingAndIsBlockedWithoutALicence()
    {
        using (var desktop = new Desktop(data))
        {
            desktop.Script("WerkCAD.addLine(0, 0, 10, 10)");
            Assert.True((bool)desktop.Next("print-test", () => desktop.Click("print"))["ok"]);
        }
        // Makes a second data folder whose trial clock, protected for the current user, says the
        // trial began 15 days ago, one day past the 14-day trial.
        string expired = Path.Combine(Drawings.Folder(), "data"), clock = Path.Combine(expired, "License-Test", "clock.dpapi");
        Directory.CreateDirectory(Path.GetDirectoryName(clock));
        File.WriteAllBytes(clock, ProtectedData.Protect(Encoding.UTF8.GetBytes(Desktop.Json.Serialize(new { trialStartUtc = DateTime.UtcNow.AddDays(-15).ToString("o"), lastUtc = DateTime.UtcNow.ToString("o") })), null, DataProtectionScope.CurrentUser));
        using (var desktop = new Desktop(expired))
        {
            // With the trial over, the program runs as a viewer.
            Assert.Equal("viewer", desktop.Next("feature-result", () => desktop.Click("license-status"))["mode"]);
            desktop.Click("print");
            // After three seconds no print message may have come in, and an export save is
            // refused.
            System.Threading.Thread.Sleep(3000);
            Assert.Empty(desktop.Received("print-test"));
            Assert.StartsWith("Lizenz nicht aktiv.", (string)desktop.Request("save", "{ mode: 'export', name: 'x.svg', data: btoa('<svg/>') }")["error"]);
        }
    }

    [Fact]
    public void ClosingWithUnsavedChangesAsksSavesAndKeepsTheDrawing()
    {
        string plan = Drawings.Write(data, "plan.zcad", "{\"format\":\"werkcad\",\"version\":\"6.4.24\",\"cloudId\":\"0123456789abcdef0123456789abcdef\",\"name\":\"plan\",\"entities\":[{\"type\":\"circle\",\"cx\":1,\"cy\":1,\"r\":2}]}");
        // The program opens plan.zcad at start; the wait makes sure it has loaded before the test
        // draws.
        var desktop = new Desktop(data, false, plan);
        Desktop.Wait(() => desktop.Script("WerkCAD.getFileState().source") == "\"plan.zcad\"", "plan.zcad");
        // Two clicks at different canvas points add a line, which marks the drawing as dirty.
        desktop.Script("const c = $('canvas'), r = c.getBoundingClientRect(); for (const [x, y] of [[50, 60], [150, 90]]) c.dispatchEvent(new MouseEvent('click', { clientX: r.left + x, clientY: r.top + y, bubbles: true })); true");
        Assert.Equal("true", desktop.Script("WerkCAD.getFileState().dirty"));
        // Closing asks about the unsaved changes; answering Cancel must leave the window open.
        Desktop.OnUi(() => { desktop.Window.Close(); return 0; });
        desktop.Answer(DialogResult.Cancel);
        System.Threading.Thread.Sleep(1000);
        Assert.False(Desktop.OnUi(() => desktop.Window.IsDisposed));
        Desktop.OnUi(() => { desktop.Window.Close(); return 0; });
        // Answering Yes saves and then closes the window, so the file on disk now holds the line.
        desktop.Answer(DialogResult.Yes);
        Desktop.Wait(() => Desktop.OnUi(() => desktop.Window.IsDisposed), "Schliessen");
        Assert.Contains("\"type\":\"line\"", File.ReadAllText(plan));
        using (var next = new Desktop(data))
        {
            // The next start finds the line in the page's local storage and offers a recovery.
            Assert.Contains("line", Desktop.Json.Deserialize<string>(next.Script("localStorage.getItem('werkcad-v1')")));
            Assert.Equal("false", next.Script("$('recovery-offer').hidden"));
        }
    }
}
