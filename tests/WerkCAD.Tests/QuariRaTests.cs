/*
 * Runs the QuariRa.Dwg.exe converter as a separate process through Drawings.Run and checks its
 * exit code, its two output texts and the files it leaves. Item2 carries the ZELMODEL= line, and
 * Item3 the messages the tests look for. Exit 0 means converted, 20 means input or targets it
 * hands to the other converter, and 22 means bad arguments or unreadable input. Outputs are
 * checked by round-tripping through Zel2CAD.Exchange.exe and reading DXF group pairs with
 * Drawings.Pairs. Directory listings confirm that refused runs write no output.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>QuariRa.Dwg.exe with its engine page in the stand-in WebView2.</summary>
public class QuariRaTests
{
    readonly string folder = Drawings.Folder();

    /// <summary>
    /// Makes a DWG from the plan with the other converter, targeting ACAD2000, as input for the
    /// tests below.
    /// </summary>
    string Dwg2000()
    {
        string dwg = Path.Combine(folder, "plan.dwg");
        Assert.Equal(0, Drawings.Run("Zel2CAD.Exchange.exe", Drawings.Write(folder, "plan.dxf", Drawings.Plan), dwg, "ACAD2000").Item1);
        return dwg;
    }

    [Fact]
    public void DxfToDwg2000OpensInTheOtherConverter()
    {
        string dwg = Path.Combine(folder, "q.dwg"), back = Path.Combine(folder, "back.dxf");
        // With no version argument, DXF to DWG succeeds and the header check below gives the
        // six-byte version tag.
        Assert.Equal(0, Drawings.Run("QuariRa.Dwg.exe", Drawings.Write(folder, "plan.dxf", Drawings.Plan), dwg).Item1);
        Assert.Equal("AC1015", Encoding.ASCII.GetString(File.ReadAllBytes(dwg), 0, 6));
        Assert.Equal(0, Drawings.Run("Zel2CAD.Exchange.exe", dwg, back).Item1);
        var pairs = Drawings.Pairs(back);
        // Pairs are "code value" strings. Group code 5 after the TRACE entity is its handle, so
        // the handle 33 survives both conversions.
        Assert.Equal("5 33", pairs[Array.IndexOf(pairs, "0 TRACE") + 1]);
    }

    [Fact]
    public void DwgFromTheOtherConverterToDxf()
    {
        string dxf = Path.Combine(folder, "q.dxf");
        Assert.Equal(0, Drawings.Run("QuariRa.Dwg.exe", Dwg2000(), dxf).Item1);
        var pairs = Drawings.Pairs(dxf);
        Assert.Contains("0 TRACE", pairs);
        // The DWG converts back with the TRACE and exactly two VIEWPORT entities.
        Assert.Equal(2, pairs.Count(p => p == "0 VIEWPORT"));
    }

    [Fact]
    public void ModellLeavesPaperSpaceOutAndSaysSo()
    {
        string dxf = Path.Combine(folder, "model.dxf");
        var run = Drawings.Run("QuariRa.Dwg.exe", Dwg2000(), dxf, "MODELL");
        Assert.Equal(0, run.Item1);
        // Takes the only output line starting "ZELMODEL=" and drops those 9 characters. The rest
        // is base64 of a UTF-8 note.
        string note = run.Item2.Split('\n').Single(l => l.StartsWith("ZELMODEL=")).Substring(9).Trim();
        Assert.Equal("3 Papierbereichsobjekte ausgelassen.", Encoding.UTF8.GetString(Convert.FromBase64String(note)));
        var pairs = Drawings.Pairs(dxf);
        // Group 67 with value 1 marks paper-space entities in DXF. None are left, while the TRACE
        // in model space stays.
        Assert.DoesNotContain("67 1", pairs);
        Assert.Contains("0 TRACE", pairs);
    }

    [Fact]
    public void WhatNeedsTheCompatibilityConverterGivesTwenty()
    {
        string dxf = Drawings.Write(folder, "plan.dxf", Drawings.Plan), dwg2018 = Path.Combine(folder, "plan2018.dwg");
        // Targets ACAD2004 and mode MODELL with DXF input both give 20.
        Assert.Equal(20, Drawings.Run("QuariRa.Dwg.exe", dxf, Path.Combine(folder, "a.dwg"), "ACAD2004").Item1);
        Assert.Equal(20, Drawings.Run("QuariRa.Dwg.exe", dxf, Path.Combine(folder, "b.dwg"), "MODELL").Item1);
        Assert.Equal(0, Drawings.Run("Zel2CAD.Exchange.exe", dxf, dwg2018, "ACAD2018").Item1);
        // A DWG written as ACAD2018 is handed on with 20, and its version tag appears in Item3.
        var engine = Drawings.Run("QuariRa.Dwg.exe", dwg2018, Path.Combine(folder, "c.dxf"));
        Assert.Equal(20, engine.Item1);
        Assert.Contains("AC1032", engine.Item3);
        string binary = Path.Combine(folder, "binary.dxf");
        // A file starting like binary DXF gives 20.
        File.WriteAllBytes(binary, Encoding.ASCII.GetBytes("AutoCAD Binary DXF\r\n\x001A\0\0\0SECTION\0"));
        Assert.Equal(20, Drawings.Run("QuariRa.Dwg.exe", binary, Path.Combine(folder, "d.dwg")).Item1);
        string large = Path.Combine(folder, "large.dxf");
        // A file one byte over 32 MiB gives 20.
        using (var file = File.Create(large)) file.SetLength(32 * 1024 * 1024 + 1);
        Assert.Equal(20, Drawings.Run("QuariRa.Dwg.exe", large, Path.Combine(folder, "e.dwg")).Item1);
        // Only the inputs remain: none of the runs that gave 20 wrote a.dwg to e.dwg or c.dxf.
        Assert.Equal(new[] { "binary.dxf", "large.dxf", "plan.dxf", "plan2018.dwg" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void WrongArgumentsAndFailuresGiveTwentyTwoAndLeaveNoPartialFile()
    {
        string dxf = Drawings.Write(folder, "plan.dxf", Drawings.Plan), target = Drawings.Write(folder, "old.dwg", "x");
        // Only one path: 22.
        Assert.Equal(22, Drawings.Run("QuariRa.Dwg.exe", dxf).Item1);
        // DXF to DXF gives 22, and so does a target that already exists (next line).
        Assert.Equal(22, Drawings.Run("QuariRa.Dwg.exe", dxf, Path.Combine(folder, "copy.dxf")).Item1);
        Assert.Equal(22, Drawings.Run("QuariRa.Dwg.exe", dxf, target).Item1);
        // Two bytes that are not a DWG give 22 and the "no readable DWG" message.
        var broken = Drawings.Run("QuariRa.Dwg.exe", Drawings.Write(folder, "broken.dwg", "XX"), Path.Combine(folder, "broken.dxf"));
        Assert.Equal(22, broken.Item1);
        Assert.Contains("Keine lesbare DWG-Datei", broken.Item3);
        // old.dwg is kept, and no copy.dxf or broken.dxf is left behind.
        Assert.Equal(new[] { "broken.dwg", "old.dwg", "plan.dxf" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
    }
}
