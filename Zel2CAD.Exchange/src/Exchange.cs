/*
 * Converts one drawing between DXF and DWG, with the direction chosen by the input file's
 * extension, and also has a mode that only compares a DXF with a DWG. Main reads the source and,
 * for DWG input, completes the fit-point splines. It then writes to a uniquely named temporary
 * file next to the target. A DWG result is re-read and matched against the source by SameContents
 * before the file is renamed into place. Notify is passed to every reader and writer and fills the
 * static counters, which Main prints on success; each kind of failure returns its own exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;

internal static class Exchange
{
    /// <summary>
    /// These counters are shared by every read and write in a run and are never reset. The warnings
    /// count also includes every error, every unsupported notice and each dimension-style fallback.
    /// </summary>
    static int errors, warnings, unsupported, xrecords;

    static double Length(CSMath.XYZ p)
    {
        return Math.Sqrt(p.X * p.X + p.Y * p.Y + p.Z * p.Z);
    }

    /// <summary>
    /// Gives a spline that has only fit points, and is cubic, chord-parametrized, open,
    /// non-rational and level, a clamped knot vector and control points that interpolate a natural
    /// cubic (zero second derivative at both ends). Every rejected or non-finite case returns with
    /// the curve untouched.
    /// </summary>
    static void CompleteFitSpline(Spline curve)
    {
        var fit = curve.FitPoints;
        int n = fit.Count;
        if (n < 2 || n > 1000000 || curve.Degree != 3 || curve.ControlPoints.Count != 0 || curve.Knots.Count != 0 || curve.IsClosed || curve.IsPeriodic || curve.Weights.Count != 0 || curve.KnotParametrization != KnotParametrization.Chord || Length(curve.StartTangent) != 0 || Length(curve.EndTangent) != 0 || fit.Any(v => v.Z != fit[0].Z)) return;
        double[] distance = new double[n - 1];
        // The first four knots stay zero, the loop stores running chord lengths from t[4], and the
        // total is then repeated. For example, points (0,0), (3,4), (3,10) give distances 5 and 6
        // and t = 0,0,0,0,5,11,11,11,11.
        double[] t = new double[n + 6];
        for (int i = 0; i < n - 1; i++)
        {
            distance[i] = Length(fit[i + 1] - fit[i]);
            // Rejects repeated consecutive points and NaN, either of which would make the
            // divisions below divide by zero.
            if (!(distance[i] > 0) || double.IsInfinity(distance[i])) return;
            t[i + 4] = t[i + 3] + distance[i];
            if (double.IsInfinity(t[i + 4])) return;
        }
        for (int i = n + 3; i < t.Length; i++) t[i] = t[n + 2];
        CSMath.XYZ[] second = new CSMath.XYZ[n], control = new CSMath.XYZ[n + 2];
        double[] diagonal = new double[n];
        // Forward sweep of a tridiagonal solve for the second derivatives at the interior points,
        // while second[0] and second[n-1] stay zero. In the example, i = 1 gives f = 2*(5+6) = 22.
        for (int i = 1; i < n - 1; i++)
        {
            double f = 2 * (distance[i - 1] + distance[i]) - distance[i - 1] * diagonal[i - 1];
            diagonal[i] = distance[i] / f;
            second[i] = (((fit[i + 1] - fit[i]) / distance[i] - (fit[i] - fit[i - 1]) / distance[i - 1]) * 6 - second[i - 1] * distance[i - 1]) / f;
        }
        for (int i = n - 2; i > 0; i--) second[i] = second[i] - second[i + 1] * diagonal[i];
        // Start slope of the interpolating cubic, with the start second derivative taken as zero.
        CSMath.XYZ slope = (fit[1] - fit[0]) / distance[0] - second[1] * (distance[0] / 6);
        control[0] = fit[0];
        // Integrates the piecewise-linear second derivative twice in B-spline form. Each step adds
        // the slope times a knot span over 3 to get the next control point, then advances the
        // slope by a second derivative times a span over 2, which yields the n+2 points that n+6
        // knots need.
        for (int i = 0; i <= n; i++)
        {
            control[i + 1] = control[i] + slope * ((t[i + 4] - t[i + 1]) / 3);
            if (i < n) slope = slope + second[i] * ((t[i + 4] - t[i + 2]) / 2);
        }
        if (control.Any(v => double.IsNaN(Length(v)) || double.IsInfinity(Length(v)))) return;
        // The check above runs before this overwrite, and this step then pins the end exactly onto
        // the last fit point.
        control[n + 1] = fit[n - 1];
        curve.Knots.AddRange(t);
        curve.ControlPoints.AddRange(control);
        curve.Flags |= SplineFlags.Planar;
    }

    /// <summary>
    /// Maps the optional third argument to a DWG version. An unknown name throws, and Main returns
    /// 6.
    /// </summary>
    static ACadVersion VersionFor(string name)
    {
        switch (name)
        {
            case "ACAD2000": return ACadVersion.AC1015;
            case "ACAD2004": return ACadVersion.AC1018;
            case "ACAD2007": return ACadVersion.AC1021;
            case "ACAD2010": return ACadVersion.AC1024;
            case "ACAD2013": return ACadVersion.AC1027;
            case "ACAD2018": return ACadVersion.AC1032;
            default: throw new ArgumentException("Unbekannte DWG-Ausgabeversion.");
        }
    }

    /// <summary>
    /// If the header names a missing dimension style, it is pointed at "Standard" or else at the
    /// first style. When there are no styles at all, First throws and Main returns 6.
    /// </summary>
    static void ResolveCurrentDimensionStyle(CadDocument doc)
    {
        DimensionStyle style;
        if (doc.DimensionStyles.TryGetValue(doc.Header.CurrentDimensionStyleName, out style)) return;
        if (!doc.DimensionStyles.TryGetValue("Standard", out style)) style = doc.DimensionStyles.First();
        doc.Header.CurrentDimensionStyleName = style.Name;
        warnings++;
    }

    /// <summary>
    /// An error whose message contains XRECORD in any case is also counted in xrecords, and a null
    /// message counts as empty.
    /// </summary>
    static void Notify(object sender, NotificationEventArgs a)
    {
        if (a.NotificationType == NotificationType.Error)
        {
            errors++;
            if ((a.Message ?? "").IndexOf("XRECORD", StringComparison.OrdinalIgnoreCase) >= 0) xrecords++;
        }
        if (a.NotificationType == NotificationType.NotImplemented) unsupported++;
        if (a.NotificationType != NotificationType.None) warnings++;
    }

    /// <summary>
    /// Removes the viewport that represents the paper itself, counts each Solid (including derived
    /// types) under one name, and sorts ordinally so that drawing order is ignored.
    /// </summary>
    static string[] PaperTypes(ACadSharp.Objects.Layout layout)
    {
        return layout.AssociatedBlock.Entities
            .Where(e => !(e is Viewport) || !((Viewport)e).RepresentsPaper)
            .Select(e => e is Solid ? "SOLID" : e.ObjectName)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Model space and ordinary blocks must match by name and have the same entity kinds in the
    /// same order. Paper layouts are matched by name, ignoring case, and must agree on their sorted
    /// kinds, on paper size within 1e-7, and on units, rotation and tab order. Extra output content
    /// is not checked.
    /// </summary>
    static bool SameContents(CadDocument input, CadDocument output)
    {
        foreach (var block in input.BlockRecords.Where(b => b.Layout == null || !b.Layout.IsPaperSpace))
        {
            BlockRecord other;
            if (!output.BlockRecords.TryGetValue(block.Name, out other) || !block.Entities.Select(e => e is Solid ? ObjectType.SOLID : e.ObjectType).SequenceEqual(other.Entities.Select(e => e is Solid ? ObjectType.SOLID : e.ObjectType))) return false;
        }
        var paper = output.Layouts.Where(l => l.IsPaperSpace).ToDictionary(l => l.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var layout in input.Layouts.Where(l => l.IsPaperSpace))
        {
            ACadSharp.Objects.Layout other;
            if (layout.AssociatedBlock == null || !paper.TryGetValue(layout.Name, out other) || other.AssociatedBlock == null || !PaperTypes(layout).SequenceEqual(PaperTypes(other))) return false;
            if (Math.Abs(layout.PaperWidth - other.PaperWidth) > .0000001 || Math.Abs(layout.PaperHeight - other.PaperHeight) > .0000001 || layout.PaperUnits != other.PaperUnits || layout.PaperRotation != other.PaperRotation || layout.TabOrder != other.TabOrder) return false;
        }
        return true;
    }

    static int Main(string[] args)
    {
        System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        string destination = null;
        string sidecar = null;
        try
        {
            // Compare-only mode returns 0 when the files match and no error was reported, and 5
            // otherwise.
            if (args.Length == 3 && args[0] == "--verify-layouts")
            {
                using (FileStream inputStream = File.OpenRead(args[1]), output = File.OpenRead(args[2]))
                {
                    var input = DxfReader.Read(inputStream, new DxfReaderConfiguration() { Failsafe = false, CreateDefaults = true }, Notify);
                    return SameContents(input, DwgReader.Read(output, Notify)) && errors == 0 ? 0 : 5;
                }
            }
            // Returns 2 for a wrong argument count, an empty input or an unpaired extension. A
            // missing input makes FileInfo.Length throw.
            if ((args.Length != 2 && args.Length != 3) || new FileInfo(args[0]).Length == 0) return 2;
            bool inputIsDwg = args[0].EndsWith(".dwg", StringComparison.OrdinalIgnoreCase);
            if (!args[1].EndsWith(inputIsDwg ? ".dxf" : ".dwg", StringComparison.OrdinalIgnoreCase)) return 2;
            CadDocument document;
            HashSet<ulong> traceHandles;
            using (FileStream input = File.OpenRead(args[0]))
            {
                if (inputIsDwg)
                {
                    using (var reader = new DwgReader(input, Notify))
                    {
                        reader.Configuration = new DwgReaderConfiguration() { Failsafe = true, KeepUnknownEntities = false, KeepUnknownNonGraphicalObjects = false };
                        document = reader.Read();
                        traceHandles = TraceExchange.FromDwg(reader, input, document);
                    }
                }
                else
                {
                    document = DxfReader.Read(input, new DxfReaderConfiguration() { Failsafe = false, CreateDefaults = true }, Notify);
                    traceHandles = TraceExchange.FromDxf(args[0], document);
                }
            }

            if (inputIsDwg)
            {
                foreach (Spline curve in document.BlockRecords.SelectMany(b => b.Entities).OfType<Spline>()) CompleteFitSpline(curve);
            }
            // A drawing with no entities returns 4 only when reading reported errors or
            // unsupported content.
            if (document.Entities.Count() == 0 && !document.BlockRecords.Any(b => b.Entities.Any())) { if (errors > 0 || unsupported > 0) return 4; }
            if (File.Exists(args[1])) throw new IOException("Zieldatei existiert bereits.");
            // Because the full path gets a random suffix, the temporary file sits in the target's
            // directory and the final move is a rename there.
            destination = Path.GetFullPath(args[1]) + ".part-" + Guid.NewGuid().ToString("N");
            // When a DWG source yields trace handles, the DXF goes to a sidecar file first, and
            // TraceExchange.WriteDxf then builds the temporary file from it. The finally block
            // always deletes the sidecar.
            if (inputIsDwg && traceHandles.Count != 0) sidecar = destination + ".cad";
            using (var sink = new FileStream(sidecar ?? destination, FileMode.CreateNew, FileAccess.ReadWrite))
            {
                if (inputIsDwg) DxfWriter.Write(sink, document, false, null, Notify);
                else
                {
                    ResolveCurrentDimensionStyle(document);
                    document.Header.Version = VersionFor(args.Length == 3 ? args[2] : "ACAD2000");
                    DwgWriter.Write(sink, document, null, Notify);
                }
            }
            if (sidecar != null) TraceExchange.WriteDxf(sidecar, destination, traceHandles);
            if (!inputIsDwg)
            {
                // The errors count also holds reports from every earlier step, so any error so far
                // gives 5, and finally then deletes the temporary file.
                using (var check = File.OpenRead(destination))
                using (var reader = new DwgReader(check, Notify))
                {
                    CadDocument verified = reader.Read();
                    if (!SameContents(document, verified) || !traceHandles.SetEquals(TraceExchange.FromDwg(reader, check, verified)) || errors > 0) return 5;
                }
            }
            // Clearing destination stops finally from deleting the result. If Move throws, the
            // temporary file is still removed.
            File.Move(destination, args[1]); destination = null;
            // Prints, one per line, the warnings, errors, unsupported and xrecords counts.
            Console.WriteLine(warnings); Console.WriteLine(errors); Console.WriteLine(unsupported); Console.WriteLine(xrecords);
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.GetType().Name + ": " + ex.Message); return 6; }
        finally { foreach (string path in new[] { sidecar, destination }) if (path != null) try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}
