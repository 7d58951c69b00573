/*
 * Calls the WerkCAD rules directly, without the window. LicenseOutput.Check gates each output
 * extension by licence state, and LicenseOutput.Prepare marks hobby output in zcad, svg and png.
 * FileConflictGuard fingerprints files and hands out exclusive leases.
 * NativeExchange.ConvertFileAsync checks version, mode and target before converting.
 * NativeExchange.Mode is shared static state, so every test that changes it restores "auto" in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using WerkCAD;
using Xunit;

/// <summary>The rules that opening and saving rest on: licence gate and hobby marks, conflict guard, exchange checks, save refusals.</summary>
public class RulesTests
{
    readonly string folder = Drawings.Folder();
    /// <summary>
    /// Shows that pro alone is not enough: edition hobby with private usage is what the gate and
    /// marks go by.
    /// </summary>
    static readonly LicenseState Hobby = new LicenseState { pro = true, edition = "hobby", usage = "private" };

    [Fact]
    public void TheLicenceGateLetsZcadPassAndKeepsHobbyFromBusinessFormats()
    {
        // Without pro, zcad passes and svg throws.
        LicenseOutput.Check(new LicenseState { pro = false }, ".zcad");
        Assert.Throws<InvalidOperationException>(() => LicenseOutput.Check(new LicenseState { pro = false }, ".svg"));
        // Hobby is refused each of these formats, but may write PDF.
        foreach (string extension in new[] { ".dxf", ".dwg", ".csv", ".wlib", ".json" })
            Assert.Throws<InvalidOperationException>(() => LicenseOutput.Check(Hobby, extension));
        LicenseOutput.Check(Hobby, ".pdf");
        // A pro edition may write DWG.
        LicenseOutput.Check(new LicenseState { pro = true, edition = "pro" }, ".dwg");
    }

    [Fact]
    public void HobbyOutputIsMarked()
    {
        string zcad = Encoding.UTF8.GetString(LicenseOutput.Prepare(Encoding.UTF8.GetBytes("{\"format\":\"werkcad\",\"entities\":[]}"), ".zcad", Hobby));
        // The zcad JSON gains a licenseUsage object naming edition, usage and terms version.
        Assert.Contains("\"licenseUsage\":{\"edition\":\"hobby\",\"usage\":\"private\",\"termsVersion\":\"hobby-private-1\"}", zcad);
        string svg = Encoding.UTF8.GetString(LicenseOutput.Prepare(Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 260 240\" height=\"240\"><line/></svg>"), ".svg", Hobby));
        // The SVG viewBox grows from 240 to 264, 24 units for the label, and the fixed height
        // attribute is removed so it no longer clips.
        Assert.Contains("viewBox=\"0 0 260 264\"", svg);
        Assert.DoesNotContain("height=\"240\"", svg);
        Assert.Contains(LicenseOutput.PrivateLabel, svg);
        var png = new MemoryStream();
        using (var image = new Bitmap(1000, 100)) image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        // The PNG keeps its width and grows from 100 to 126 pixels high.
        using (var marked = Image.FromStream(new MemoryStream(LicenseOutput.Prepare(png.ToArray(), ".png", Hobby)))) Assert.Equal(new Size(1000, 126), marked.Size);
        // An SVG without a viewBox cannot be marked and is refused.
        Assert.Throws<InvalidDataException>(() => LicenseOutput.Prepare(Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\"/>"), ".svg", Hobby));
        byte[] trial = Encoding.UTF8.GetBytes("<svg/>");
        // A trial edition gets back the very same array, unmarked.
        Assert.Same(trial, LicenseOutput.Prepare(trial, ".svg", new LicenseState { pro = true, edition = "trial" }));
    }

    [Fact]
    public void TheConflictGuardRefusesOutsideChangesAndASecondWriter()
    {
        string path = Path.Combine(folder, "a.zcad");
        // A file that does not exist has the fingerprint "missing", and expecting "missing"
        // passes.
        Assert.Equal("missing", FileConflictGuard.ReadFingerprint(path));
        FileConflictGuard.AssertUnchanged(path, "missing");
        File.WriteAllText(path, "eins");
        // An existing file's fingerprint equals Fingerprint over its bytes.
        Assert.Equal(FileConflictGuard.Fingerprint(Encoding.UTF8.GetBytes("eins")), FileConflictGuard.ReadFingerprint(path));
        // The file appeared after "missing" was recorded, which counts as an outside change.
        Assert.Throws<IOException>(() => FileConflictGuard.AssertUnchanged(path, "missing"));
        // A null expectation skips the check.
        FileConflictGuard.AssertUnchanged(path, null);
        // A second lease on a held path throws. Once the first is disposed, a new lease succeeds.
        using (FileConflictGuard.Lease(path)) Assert.Throws<IOException>(() => FileConflictGuard.Lease(path));
        FileConflictGuard.Lease(path).Dispose();
    }

    [Fact]
    public async Task TheExchangeChecksVersionModeAndTarget()
    {
        string dxf = Drawings.Write(folder, "plan.dxf", Drawings.Plan);
        // ACAD1999 is refused as a target version before any conversion.
        await Assert.ThrowsAsync<InvalidDataException>(() => NativeExchange.ConvertFileAsync(dxf, Path.Combine(folder, "a.dwg"), "ACAD1999"));
        try
        {
            NativeExchange.Mode = "own";
            // In own mode, an ACAD2013 target throws InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => NativeExchange.ConvertFileAsync(dxf, Path.Combine(folder, "b.dwg"), "ACAD2013"));
            NativeExchange.Mode = "acadsharp";
            var result = await NativeExchange.ConvertFileAsync(dxf, Path.Combine(folder, "c.dwg"), "ACAD2000");
            // In acadsharp mode, an ACAD2000 target converts directly, with no fallback named.
            Assert.Null(result.Fallback);
            Assert.Equal("AC1015", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(folder, "c.dwg")), 0, 6));
        }
        finally { NativeExchange.Mode = "auto"; }
        // A target equal to the source is refused with IOException.
        await Assert.ThrowsAsync<IOException>(() => NativeExchange.ConvertFileAsync(dxf, dxf, "ACAD2000"));
    }

    [Fact]
    public async Task AutoFallsBackToTheOtherConverterOnTwenty()
    {
        string dwg = Path.Combine(folder, "plan.dwg"), dxf = Path.Combine(folder, "back.dxf");
        // A DWG written as ACAD2018, which QuariRa.Dwg.exe answers with 20 in its own tests.
        Assert.Equal(0, Drawings.Run("Zel2CAD.Exchange.exe", Drawings.Write(folder, "plan.dxf", Drawings.Plan), dwg, "ACAD2018").Item1);
        var result = await NativeExchange.ConvertFileAsync(dwg, dxf);
        // In auto mode the conversion still succeeds, and Fallback names the converter that did
        // it.
        Assert.Equal("ACadSharp 3.8.67", result.Fallback);
        Assert.Contains("0 TRACE", Drawings.Pairs(dxf));
        NativeExchange.Mode = "own";
        // In own mode there is no fallback, so the same file gives DrawingReadException.
        try { await Assert.ThrowsAsync<DrawingReadException>(() => NativeExchange.ConvertFileAsync(dwg, Path.Combine(folder, "own.dxf"))); }
        finally { NativeExchange.Mode = "auto"; }
    }
}
