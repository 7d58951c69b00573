/*
 * Runs the exchange program on drawings from Drawings and checks its exit code, its output and the
 * files it leaves behind. The exit codes checked are 0 for success, 2 for wrong arguments, 4 for
 * an unreadable DWG, 5 for layouts that differ, and 6 for a refused conversion. The round-trip
 * tests convert DXF to DWG and back, read the result with Drawings.Pairs and find each entity by
 * its handle.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>Zel2CAD.Exchange.exe run as a user runs it.</summary>
public class ExchangeTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh empty folder.
    /// </summary>
    readonly string folder = Drawings.Folder();

    [Theory]
    [InlineData("ACAD2000", "AC1015")]
    [InlineData("ACAD2018", "AC1032")]
    public void DxfToDwgIsCheckedAndPrintsTheCounts(string version, string tag)
    {
        // The third argument picks the DWG version; the test checks that the first six bytes of
        // the written file hold the matching tag.
        string dxf = Drawings.Write(folder, "plan.dxf", Drawings.Plan), dwg = Path.Combine(folder, "plan.dwg");
        var run = Drawings.Run("Zel2CAD.Exchange.exe", dxf, dwg, version);
        Assert.Equal(0, run.Item1);
        // Standard output must be exactly four non-empty lines, each "0" after trimming, which
        // also removes any CR.
        Assert.Equal(new[] { "0", "0", "0", "0" }, run.Item2.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()));
        Assert.Equal(tag, Encoding.ASCII.GetString(File.ReadAllBytes(dwg), 0, 6));
        // Only the source and the target may remain, so any temporary files the conversion made
        // must be gone.
        Assert.Equal(new[] { "plan.dwg", "plan.dxf" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void DwgToDxfRestoresTraceAndCompletesFitSplines()
    {
        string dwg = Path.Combine(folder, "plan.dwg"), back = Path.Combine(folder, "back.dxf");
        // Without a version argument the conversion must still succeed.
        Assert.Equal(0, Drawings.Run("Zel2CAD.Exchange.exe", Drawings.Write(folder, "plan.dxf", Drawings.Plan), dwg, "ACAD2018").Item1);
        Assert.Equal(0, Drawings.Run("Zel2CAD.Exchange.exe", dwg, back).Item1);
        var pairs = Drawings.Pairs(back);
        // The handle must follow directly after "0 TRACE" and be 33, so the TRACE came back as
        // itself and was not turned into a SOLID.
        Assert.Equal("5 33", pairs[Array.IndexOf(pairs, "0 TRACE") + 1]);
        Assert.Equal("5 32", pairs[Array.IndexOf(pairs, "0 SOLID") + 1]);
        int spline = Array.IndexOf(pairs, "0 SPLINE");
        // The knots are the 40 groups between SPLINE and the next VIEWPORT, because Paper follows
        // Spline in Plan. The fit points are 5 apart ((0,0) to (3,4)) and then 6 apart ((3,4) to
        // (3,10)), so the chord-length knots run 0, 5, 11, with the ends repeated four times for
        // degree 3.
        var knots = pairs.Skip(spline).TakeWhile(p => p != "0 VIEWPORT").Where(p => p.StartsWith("40 ")).Select(p => double.Parse(p.Substring(3), CultureInfo.InvariantCulture));
        Assert.Equal(new double[] { 0, 0, 0, 0, 5, 11, 11, 11, 11 }, knots);
        // Five control points (group 73) come with the nine knots: 9 = 5 + 3 + 1.
        Assert.Contains("73 5", pairs.Skip(spline));
    }

    [Fact]
    public void VerifyLayoutsMatchesTheDwgAndRefusesAChangedLayout()
    {
        string dxf = Drawings.Write(folder, "plan.dxf", Drawings.Plan), dwg = Path.Combine(folder, "plan.dwg");
        Assert.Equal(0, Drawings.Run("Zel2CAD.Exchange.exe", dxf, dwg).Item1);
        // With --verify-layouts the exchange program compares the layouts of the DXF with those of
        // the DWG; the unchanged pair gives 0.
        Assert.Equal(0, Drawings.Run("Zel2CAD.Exchange.exe", "--verify-layouts", dxf, dwg).Item1);
        // The drawing is the same except for the paper layout's name, which is enough to give 5.
        string changed = Drawings.Write(folder, "changed.dxf", Drawings.Dxf(Drawings.Line + Drawings.Solid + Drawings.Trace + Drawings.Spline + Drawings.Paper, "Blatt A3"));
        Assert.Equal(5, Drawings.Run("Zel2CAD.Exchange.exe", "--verify-layouts", changed, dwg).Item1);
    }

    [Fact]
    public void WrongArgumentsGiveTwoAndAnUnknownVersionOrExistingTargetSix()
    {
        string dxf = Drawings.Write(folder, "plan.dxf", Drawings.Plan);
        // A single argument, a DXF-to-DXF pair and an empty source file all count as wrong
        // arguments.
        Assert.Equal(2, Drawings.Run("Zel2CAD.Exchange.exe", dxf).Item1);
        Assert.Equal(2, Drawings.Run("Zel2CAD.Exchange.exe", dxf, Path.Combine(folder, "copy.dxf")).Item1);
        Assert.Equal(2, Drawings.Run("Zel2CAD.Exchange.exe", Drawings.Write(folder, "empty.dxf", ""), Path.Combine(folder, "x.dwg")).Item1);
        // Both an unknown version name and a target that already exists are refused with 6.
        Assert.Equal(6, Drawings.Run("Zel2CAD.Exchange.exe", dxf, Path.Combine(folder, "x.dwg"), "ACAD1999").Item1);
        Assert.Equal(6, Drawings.Run("Zel2CAD.Exchange.exe", dxf, Drawings.Write(folder, "old.dwg", "x")).Item1);
        // None of the failed runs may leave a file behind, and the existing old.dwg must be left
        // in place.
        Assert.Equal(new[] { "empty.dxf", "old.dwg", "plan.dxf" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void ADwgWithoutReadableObjectsGivesFour()
    {
        // The only coordinate is "x", which is not a number, so the embedded object cannot be
        // read.
        byte[] text = Encoding.ASCII.GetBytes(Drawings.Dxf(Drawings.Groups(0, "SOLID", 5, "32", 100, "AcDbTrace", 10, "x", 20, 0, 30, 0)));
        string dwg = Path.Combine(folder, "broken.dwg");
        // The bytes are the version tag, then a four-byte length in the machine's byte order, then
        // the DXF text.
        File.WriteAllBytes(dwg, Encoding.ASCII.GetBytes("AC1015").Concat(BitConverter.GetBytes(text.Length)).Concat(text).ToArray());
        var run = Drawings.Run("Zel2CAD.Exchange.exe", dwg, Path.Combine(folder, "broken.dxf"));
        Assert.Equal(4, run.Item1);
    }

    [Theory]
    [InlineData("TRACE ohne Objektnummer")]
    [InlineData("Verknüpfte TRACE-Fläche")]
    [InlineData("TRACE mit Zusatzdaten")]
    public void TracesThatCannotBeKeptAreRefused(string message)
    {
        // Three cases, chosen by the expected message: a TRACE without a handle, a TRACE that a
        // LINE names through its reactor group (330 pointing at handle 33), and a TRACE followed
        // by extended data (1001/1000).
        string trace = message.StartsWith("TRACE ohne")
            ? Drawings.Groups(0, "TRACE", 100, "AcDbEntity", 8, "0", 100, "AcDbTrace", 10, 2, 20, 0, 30, 0)
            : message.StartsWith("Verkn")
            ? Drawings.Trace + Drawings.Groups(0, "LINE", 5, "38", 102, "{ACAD_REACTORS", 330, "33", 102, "}", 100, "AcDbEntity", 8, "0", 100, "AcDbLine", 10, 0, 20, 0, 30, 0, 11, 1, 21, 1, 31, 0)
            : Drawings.Trace + Drawings.Groups(1001, "ZEL", 1000, "x");
        var run = Drawings.Run("Zel2CAD.Exchange.exe", Drawings.Write(folder, "t.dxf", Drawings.Dxf(Drawings.Solid + trace)), Path.Combine(folder, "t.dwg"));
        Assert.Equal(6, run.Item1);
        // The refusal must name its reason on standard error and must not leave a partial DWG.
        Assert.Contains(message, run.Item3);
        Assert.False(File.Exists(Path.Combine(folder, "t.dwg")));
    }

    [Fact]
    public void ABinaryDxfKeepsItsTrace()
    {
        var lines = Drawings.Plan.Split(new[] { "\r\n" }, StringSplitOptions.None);
        var binary = new MemoryStream();
        var w = new BinaryWriter(binary);
        // This is the binary DXF header. After it, each group is its code as a two-byte value
        // followed by a typed value: a double for codes 10 to 59, a short for 60 to 79, and
        // otherwise a zero-terminated string.
        w.Write(Encoding.ASCII.GetBytes("AutoCAD Binary DXF\r\n\x001A\0"));
        // The split leaves an empty last element after the final CRLF; the condition i + 1 <
        // lines.Length stops before it.
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            int code = int.Parse(lines[i].Trim());
            w.Write((ushort)code);
            if (code >= 10 && code < 60) w.Write(double.Parse(lines[i + 1], CultureInfo.InvariantCulture));
            else if (code >= 60 && code < 80) w.Write(short.Parse(lines[i + 1]));
            else { w.Write(Encoding.ASCII.GetBytes(lines[i + 1])); w.Write((byte)0); }
        }
        string dxf = Path.Combine(folder, "binary.dxf"), dwg = Path.Combine(folder, "binary.dwg"), back = Path.Combine(folder, "back.dxf");
        File.WriteAllBytes(dxf, binary.ToArray());
        Assert.Equal(0, Drawings.Run("Zel2CAD.Exchange.exe", dxf, dwg).Item1);
        Assert.Equal(0, Drawings.Run("Zel2CAD.Exchange.exe", dwg, back).Item1);
        var pairs = Drawings.Pairs(back);
        // The TRACE handle must survive even when the source is binary and not text.
        Assert.Equal("5 33", pairs[Array.IndexOf(pairs, "0 TRACE") + 1]);
    }
}
