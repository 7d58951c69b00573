/*
 * Starts WerkCAD.exe as a process with a data folder and the smoke-test switch, optionally with a
 * drawing to open. The program writes a JSON report, which SmokeTest reads and extends with the
 * exit code. Tests then check the named checks in that report and the files left in the data
 * folder: PNG screenshots, DWG version tags, each export format, and the archive of an opened DWG.
 * A copied bin folder with one altered converter file shows that the changed component is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>WerkCAD.exe run as a user runs it: the self-test drives the real window, page and stand-in.</summary>
public class WerkCADTests
{
    readonly string folder = Drawings.Folder();

    internal static Dictionary<string, object> SmokeTest(string data, string drawing = null, string bin = null)
    {
        // The report goes beside the data folder, named after it, not inside it.
        string report = Path.Combine(data, "..", Path.GetFileName(data) + "-report.json");
        // With bin null, the executable is found by name. The drawing path is appended only when
        // one is given.
        var run = Drawings.Run(bin == null ? "WerkCAD.exe" : Path.Combine(bin, "WerkCAD.exe"), drawing == null ? new[] { "--data-dir", data, "--smoke-test", report } : new[] { "--data-dir", data, "--smoke-test", report, drawing });
        // MaxJsonLength is raised because the default limit would throw on a large report.
        var result = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(File.ReadAllText(report));
        result["exitCode"] = run.Item1;
        return result;
    }

    /// <summary>
    /// Returns one named entry from the report's "checks" object.
    /// </summary>
    static Dictionary<string, object> Check(Dictionary<string, object> report, string name) { return (Dictionary<string, object>)((Dictionary<string, object>)report["checks"])[name]; }

    [Fact]
    public void TheSelfTestShowsThePageAndSavesEachFormat()
    {
        string data = Path.Combine(folder, "data");
        var report = SmokeTest(data);
        // Passes only for a boolean true. On failure the whole report is shown.
        Assert.True(true.Equals(report["ok"]), new JavaScriptSerializer().Serialize(report));
        Assert.Equal(0, report["exitCode"]);
        Assert.StartsWith("Chrome/", (string)report["runtimeVersion"]);
        foreach (string screenshot in new[] { "BRIRIBEX-Desktop.png", "BRIRIBEX-Test.png" })
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(data, screenshot)).Take(4));
        // Saves for 2000 and 2013 must carry different DWG version tags.
        Assert.Equal("AC1015", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(data, "Selbsttest-2000.dwg")), 0, 6));
        Assert.Equal("AC1027", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(data, "Selbsttest-2013.dwg")), 0, 6));
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(data, "Zeichnung.pdf")));
        // Four numbers. Only the first two may be negative, so width and height are not.
        Assert.Matches("viewBox=\"[-0-9.e]+ [-0-9.e]+ [0-9.e]+ [0-9.e]+\"", File.ReadAllText(Path.Combine(data, "Zeichnung.svg")));
        Assert.Contains("\"format\":\"werkcad\"", File.ReadAllText(Path.Combine(data, "Zeichnung.zcad")));
        Assert.Contains("ENTITIES", File.ReadAllText(Path.Combine(data, "Zeichnung.dxf")));
        // Only non-empty output is checked for CSV, JSON and WLIB.
        foreach (string other in new[] { "csv", "json", "wlib" }) Assert.True(new FileInfo(Path.Combine(data, "Zeichnung." + other)).Length > 0);
    }

    [Theory]
    [InlineData("plan.dxf")]
    [InlineData("plan.zcad")]
    public void ADrawingGivenAsArgumentIsOpened(string name)
    {
        // The DXF plan opens as 2 entities, and the zcad holds one circle.
        string drawing = name.EndsWith(".dxf") ? Drawings.Write(folder, name, Drawings.Plan)
            : Drawings.Write(folder, name, "{\"format\":\"werkcad\",\"version\":\"6.4.24\",\"cloudId\":\"0123456789abcdef0123456789abcdef\",\"name\":\"plan\",\"entities\":[{\"type\":\"circle\",\"cx\":1,\"cy\":1,\"r\":2}]}");
        var report = SmokeTest(Path.Combine(folder, "data"), drawing);
        Assert.Equal(0, report["exitCode"]);
        var opened = Check(report, "drawing");
        Assert.Equal(name, opened["source"]);
        Assert.Equal(name.EndsWith(".dxf") ? 2 : 1, opened["entities"]);
    }

    [Fact]
    public void ADwgOpensThroughTheConverterAndItsArchiveKeepsTheOriginal()
    {
        string dwg = Path.Combine(folder, "plan.dwg"), data = Path.Combine(folder, "data");
        Assert.Equal(0, Drawings.Run("Zel2CAD.Exchange.exe", Drawings.Write(folder, "plan.dxf", Drawings.Plan), dwg, "ACAD2000").Item1);
        var report = SmokeTest(data, dwg);
        Assert.Equal(0, report["exitCode"]);
        // The DWG is opened by conversion and gives the same 2 entities as the DXF it was made
        // from.
        Assert.Equal(2, Check(report, "drawing")["entities"]);
        using (var zip = ZipFile.OpenRead(Path.Combine(data, "plan.zip")))
        {
            // The archive holds only the working zcad and the original DWG.
            Assert.Equal(new[] { "Arbeitszeichnung.zcad", "Original/plan.dwg" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
            var original = new MemoryStream();
            using (var entry = zip.GetEntry("Original/plan.dwg").Open()) entry.CopyTo(original);
            // The stored original is byte for byte the DWG that was opened.
            Assert.Equal(File.ReadAllBytes(dwg), original.ToArray());
        }
    }

    [Fact]
    public void AChangedConverterFileIsRefused()
    {
        string bin = Path.Combine(folder, "bin");
        Directory.CreateDirectory(bin);
        // A private copy of the program folder, so changing a file does not affect other tests.
        foreach (string file in Directory.GetFiles(Drawings.Bin)) File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
        // Appending one space changes the converter's bytes and nothing else.
        File.AppendAllText(Path.Combine(bin, "Zel2CAD.Exchange.exe"), " ");
        var report = SmokeTest(Path.Combine(folder, "data"), null, bin);
        Assert.Equal(1, report["exitCode"]);
        // The self-test exits with 1, and the DWG 2013 save reports the changed component.
        Assert.Contains("DWG-Komponente verändert", (string)Check(report, "save-dwg-ACAD2013")["error"]);
    }
}
