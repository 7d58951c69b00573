/*
 * Builds small DXF drawings as text and starts the built programs as separate processes, so the
 * tests see what a user sees. Groups turns code/value pairs into ASCII DXF, the entity strings and
 * Dxf wrap those pairs into a whole drawing, and Write stores the drawing in a directory from
 * Folder. Run then starts a program from Bin under mono, and Pairs reads a result file back as
 * lines that can be compared. Write and Pairs both use code page 28591 (ISO-8859-1), so each
 * character is one byte in both directions.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>Drawings made for the tests, and the programs run as a user runs them.</summary>
internal static class Drawings
{
    /// <summary>
    /// Run looks for the programs here, in the test assembly's own directory.
    /// </summary>
    internal static readonly string Bin = Path.GetDirectoryName(typeof(Drawings).Assembly.Location);

    internal static string Folder()
    {
        // A new GUID on each call gives every caller its own empty directory, so tests never see
        // each other's files; nothing here deletes it afterwards.
        string folder = Path.Combine(Path.GetTempPath(), "werkcad-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>ASCII DXF of code/value pairs.</summary>
    internal static string Groups(params object[] pairs)
    {
        var text = new StringBuilder();
        // Pairs are taken two at a time: the even index is the group code and the odd index is its
        // value. Each code is right-aligned to three characters ("0" becomes "  0", "100" stays
        // "100"), and every line ends in CRLF. The invariant culture writes 148.5 with a dot
        // whatever the machine's locale.
        for (int i = 0; i < pairs.Length; i += 2)
            text.Append(Convert.ToString(pairs[i], CultureInfo.InvariantCulture).PadLeft(3)).Append("\r\n").Append(Convert.ToString(pairs[i + 1], CultureInfo.InvariantCulture)).Append("\r\n");
        return text.ToString();
    }

    /// <summary>
    /// Each entity has its own handle (group 5, from 30 to 37), which lets the round-trip tests
    /// find that entity again in a converted file.
    /// </summary>
    internal static readonly string Line = Groups(0, "LINE", 5, "30", 100, "AcDbEntity", 8, "0", 100, "AcDbLine", 10, 0, 20, 0, 30, 0, 11, 10, 21, 0, 31, 0);
    /// <summary>
    /// SOLID and TRACE share the AcDbTrace subclass and four corner points; the TRACE lies at x 2
    /// to 3 so the two shapes differ.
    /// </summary>
    internal static readonly string Solid = Groups(0, "SOLID", 5, "32", 100, "AcDbEntity", 8, "0", 100, "AcDbTrace", 10, 0, 20, 0, 30, 0, 11, 1, 21, 0, 31, 0, 12, 0, 22, 1, 32, 0, 13, 1, 23, 1, 33, 0);
    internal static readonly string Trace = Groups(0, "TRACE", 5, "33", 100, "AcDbEntity", 8, "0", 100, "AcDbTrace", 10, 2, 20, 0, 30, 0, 11, 3, 21, 0, 31, 0, 12, 2, 22, 1, 32, 0, 13, 3, 23, 1, 33, 0);
    /// <summary>
    /// The spline has degree 3 (71), no knots or control points (72, 73) and three fit points (74):
    /// (0,0), (3,4) and (3,10).
    /// </summary>
    internal static readonly string Spline = Groups(0, "SPLINE", 5, "34", 100, "AcDbEntity", 8, "0", 100, "AcDbSpline", 70, 8, 71, 3, 72, 0, 73, 0, 74, 3, 11, 0, 21, 0, 31, 0, 11, 3, 21, 4, 31, 0, 11, 3, 21, 10, 31, 0);
    /// <summary>
    /// Group 67 = 1 puts all three entities in paper space; the two viewports have ids 1 and 2
    /// (69), and the first one spans a 297 by 210 sheet.
    /// </summary>
    internal static readonly string Paper = Groups(0, "VIEWPORT", 5, "35", 100, "AcDbEntity", 67, 1, 8, "0", 100, "AcDbViewport", 10, 148.5, 20, 105, 30, 0, 40, 297, 41, 210, 69, 1,
        0, "VIEWPORT", 5, "36", 100, "AcDbEntity", 67, 1, 8, "0", 100, "AcDbViewport", 10, 100, 20, 100, 30, 0, 40, 100, 41, 80, 69, 2,
        0, "LINE", 5, "37", 100, "AcDbEntity", 67, 1, 8, "0", 100, "AcDbLine", 10, 0, 20, 0, 30, 0, 11, 297, 21, 0, 31, 0);

    /// <summary>A DXF 2000 drawing with the given entities, a Model layout and a paper layout "Blatt A4".</summary>
    internal static string Dxf(string entities, string layoutName = "Blatt A4")
    {
        // The block records get handles 1F (model) and 1B (paper), and each LAYOUT points to its
        // record through group 330; only the second layout's name can be changed by the caller.
        return Groups(0, "SECTION", 2, "HEADER", 9, "$ACADVER", 1, "AC1015", 0, "ENDSEC",
            0, "SECTION", 2, "TABLES", 0, "TABLE", 2, "BLOCK_RECORD", 70, 2, 0, "BLOCK_RECORD", 5, "1F", 2, "*Model_Space", 0, "BLOCK_RECORD", 5, "1B", 2, "*Paper_Space", 0, "ENDTAB", 0, "ENDSEC",
            0, "SECTION", 2, "ENTITIES") + entities + Groups(0, "ENDSEC",
            0, "SECTION", 2, "OBJECTS",
            0, "LAYOUT", 5, "40", 100, "AcDbPlotSettings", 1, "", 44, 297.0, 45, 210.0, 72, 1, 73, 0, 100, "AcDbLayout", 1, "Model", 70, 1, 71, 0, 330, "1F",
            0, "LAYOUT", 5, "41", 100, "AcDbPlotSettings", 1, "", 44, 297.0, 45, 210.0, 72, 1, 73, 1, 100, "AcDbLayout", 1, layoutName, 70, 1, 71, 1, 330, "1B",
            0, "ENDSEC", 0, "EOF");
    }

    /// <summary>
    /// The full test drawing: one of each entity above, with the paper-space group placed last.
    /// </summary>
    internal static readonly string Plan = Dxf(Line + Solid + Trace + Spline + Paper);

    internal static string Write(string folder, string name, string text)
    {
        string path = Path.Combine(folder, name);
        // Code page 28591 writes each character as exactly one byte, so the file bytes match the
        // text.
        File.WriteAllText(path, text, Encoding.GetEncoding(28591));
        return path;
    }

    /// <summary>Runs a program of bin/ under mono; returns its exit code, standard output and error.</summary>
    internal static Tuple<int, string, string> Run(string program, params string[] args)
    {
        // Every argument is wrapped in double quotes, so paths that contain spaces reach the
        // program as one argument each.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, program) + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // MONO_IOMAP=all lets mono resolve paths whose case or separators differ from the real
        // files.
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (var process = Process.Start(start))
        {
            // Standard error is read in the background while standard output is read to its end,
            // so a full error pipe cannot block the child before it exits; Item1 is the exit code,
            // Item2 the output, Item3 the error text.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return Tuple.Create(process.ExitCode, output, error.Result);
        }
    }

    /// <summary>Sends a signal such as STOP or CONT to a process.</summary>
    internal static void Signal(string signal, string process)
    {
        // Calls the system kill command with the process id, for example "kill -STOP 1234", and
        // waits until it has finished so the signal has been sent before returning.
        using (var kill = Process.Start("kill", "-" + signal + " " + process)) kill.WaitForExit();
    }

    /// <summary>The DXF groups of a file as "code value" lines.</summary>
    internal static string[] Pairs(string path)
    {
        var lines = File.ReadAllLines(path, Encoding.GetEncoding(28591));
        // Integer division drops a trailing unpaired line (such as a final empty one), and
        // trimming turns "  0" and "LINE" into "0 LINE".
        return Enumerable.Range(0, lines.Length / 2).Select(i => lines[2 * i].Trim() + " " + lines[2 * i + 1].Trim()).ToArray();
    }
}
