/*
 * Stand-in for the ACadSharp library (not served by the NuGet registry): DXF read for real, ASCII
 * and binary, and written as ASCII (HEADER with $ACADVER and $DIMSTYLE, the DIMSTYLE and
 * BLOCK_RECORD tables, BLOCKS, ENTITIES with 67=1 for paper space, LAYOUT objects).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;

namespace ACadSharp.IO
{
    /// <summary>
    /// Turns DXF bytes, ASCII or binary, into a CadDocument and turns one back into ASCII text.
    /// Parse first splits the bytes into code and value groups. It then walks them one group-0
    /// record at a time, keeping the current section and block as state. After the pass it links
    /// each layout to the block record whose handle it named. DxfWriter.Text produces the ASCII
    /// text that DwgWriter also embeds after its version tag.
    /// </summary>
    public sealed class DxfReaderConfiguration
    {
        public bool Failsafe { get; set; }
        public bool CreateDefaults { get; set; }
    }

    public static class DxfReader
    {
        static readonly byte[] Sentinel = Encoding.ASCII.GetBytes("AutoCAD Binary DXF\r\n\x001A\0");
        internal static readonly Encoding Latin = Encoding.GetEncoding(28591);

        public static CadDocument Read(Stream stream, DxfReaderConfiguration configuration, NotificationEventHandler notification)
        {
            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return Parse(buffer.ToArray(), configuration.Failsafe, configuration.CreateDefaults, notification);
        }

        /// <summary>What cannot be read is an Error: with failsafe it is reported and passed over, without it it throws.</summary>
        internal static void Fault(bool failsafe, NotificationEventHandler notification, string message)
        {
            if (!failsafe) throw new InvalidDataException(message);
            notification?.Invoke(null, new NotificationEventArgs(message, NotificationType.Error));
        }

        internal static CadDocument Parse(byte[] data, bool failsafe, bool defaults, NotificationEventHandler notification)
        {
            List<Group> groups;
            try { groups = data.Length >= Sentinel.Length && data.Take(Sentinel.Length).SequenceEqual(Sentinel) ? Binary(data) : Ascii(data); }
            catch (Exception e) when (e is FormatException || e is EndOfStreamException || e is InvalidDataException)
            {
                throw new InvalidDataException("DXF-Gruppen nicht lesbar: " + e.Message);
            }
            var doc = new CadDocument();
            var layoutBlocks = new Dictionary<Layout, ulong>();
            string section = null, block = null;
            for (int i = 0; i < groups.Count;)
            {
                int end = i + 1;
                while (end < groups.Count && groups[end].Code != 0) end++;
                string name = groups[i].Value.Trim();
                var body = groups.GetRange(i + 1, end - i - 1);
                i = end;
                if (name == "SECTION") { section = body.Where(g => g.Code == 2).Select(g => g.Value.Trim()).FirstOrDefault(); continue; }
                if (name == "ENDSEC") { section = null; continue; }
                if (name == "EOF") break;
                try
                {
                    if (section == "HEADER") Header(doc, body);
                    else if (section == "TABLES" && name == "DIMSTYLE") doc.DimensionStyles.Add(Entry(new DimensionStyle(), body, 105));
                    else if (section == "TABLES" && name == "BLOCK_RECORD") doc.BlockRecords.Add(Entry(new BlockRecord(), body, 5));
                    else if (section == "BLOCKS" && name == "BLOCK") Space(doc, block = Text(body, 2));
                    else if (section == "BLOCKS" && name == "ENDBLK") block = null;
                    else if (section == "BLOCKS" && block != null) Space(doc, block).Entities.Add(ReadEntity(name, body));
                    else if (section == "ENTITIES")
                        Space(doc, body.Any(g => g.Code == 67 && g.Value.Trim() == "1") ? BlockRecord.PaperSpaceName : BlockRecord.ModelSpaceName).Entities.Add(ReadEntity(name, body));
                    else if (section == "OBJECTS" && name == "LAYOUT") ReadLayout(doc, body, layoutBlocks);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
                {
                    Fault(failsafe, notification, name + " in " + section + " nicht lesbar: " + e.Message);
                }
            }
            foreach (var pair in layoutBlocks)
            {
                var owner = doc.BlockRecords.FirstOrDefault(b => b.Handle == pair.Value);
                if (owner != null) pair.Key.Link(owner);
                else Fault(failsafe, notification, "LAYOUT " + pair.Key.Name + " ohne Blockdefinition.");
            }
            if (defaults) doc.CreateDefaults();
            return doc;
        }

        static List<Group> Ascii(byte[] data)
        {
            var groups = new List<Group>();
            using (var reader = new StreamReader(new MemoryStream(data), Latin))
            {
                string code;
                while ((code = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(code)) continue;
                    string value = reader.ReadLine();
                    if (value == null) throw new InvalidDataException("Unvollständige DXF-Gruppe.");
                    groups.Add(new Group(int.Parse(code.Trim(), CultureInfo.InvariantCulture), value));
                }
            }
            return groups;
        }

        static bool Between(int k, int a, int b) { return a <= k && k <= b; }

        /// <summary>Binary DXF: the same code ranges as TraceExchange.Tags, each value turned into its text.</summary>
        static List<Group> Binary(byte[] data)
        {
            var groups = new List<Group>();
            var r = new BinaryReader(new MemoryStream(data, Sentinel.Length, data.Length - Sentinel.Length));
            bool oldCode = data.Length > Sentinel.Length + 1 && data[Sentinel.Length] == 0 && data[Sentinel.Length + 1] != 0;
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                int c = oldCode ? r.ReadByte() : r.ReadUInt16();
                if (oldCode && c == 255) c = r.ReadUInt16();
                string value;
                if (Between(c, 0, 9) || Between(c, 100, 102) || c == 105 || Between(c, 300, 309) || Between(c, 320, 369) ||
                    Between(c, 390, 399) || Between(c, 410, 419) || Between(c, 430, 439) || Between(c, 470, 481) || c == 999 ||
                    Between(c, 1000, 1003) || c == 1005)
                {
                    var text = new List<byte>();
                    byte ch;
                    while ((ch = r.ReadByte()) != 0) text.Add(ch);
                    value = Latin.GetString(text.ToArray());
                }
                else if (Between(c, 10, 59) || Between(c, 110, 149) || Between(c, 210, 239) || Between(c, 460, 469) || Between(c, 1010, 1059))
                    value = r.ReadDouble().ToString("R", CultureInfo.InvariantCulture);
                else if (Between(c, 160, 169)) value = r.ReadInt64().ToString(CultureInfo.InvariantCulture);
                else if (Between(c, 60, 79) || Between(c, 170, 179) || Between(c, 270, 289) || Between(c, 370, 389) || Between(c, 400, 409) || c == 1070)
                    value = r.ReadInt16().ToString(CultureInfo.InvariantCulture);
                else if (Between(c, 90, 99) || Between(c, 420, 429) || Between(c, 440, 459) || c == 1071)
                    value = r.ReadInt32().ToString(CultureInfo.InvariantCulture);
                else if (Between(c, 290, 299)) value = r.ReadByte().ToString(CultureInfo.InvariantCulture);
                else if (Between(c, 310, 319) || c == 1004) value = BitConverter.ToString(r.ReadBytes(r.ReadByte())).Replace("-", "");
                else throw new InvalidDataException("Unbekannter Binär-DXF-Code " + c);
                groups.Add(new Group(c, value));
            }
            return groups;
        }

        static string Text(List<Group> body, int code)
        {
            return body.Where(g => g.Code == code).Select(g => g.Value.Trim()).FirstOrDefault();
        }

        static double Number(string value) { return double.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture); }

        static ulong Hex(string value) { return ulong.Parse(value.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Only $ACADVER and $DIMSTYLE are taken from the header in this stub, while ACadSharp
        /// reads the other header variables as well.
        /// </summary>
        static void Header(CadDocument doc, List<Group> body)
        {
            for (int i = 0; i + 1 < body.Count; i++)
            {
                if (body[i].Code != 9) continue;
                if (body[i].Value.Trim() == "$ACADVER") { ACadVersion version; doc.Header.Version = Enum.TryParse(body[i + 1].Value.Trim(), out version) ? version : ACadVersion.Unknown; }
                if (body[i].Value.Trim() == "$DIMSTYLE") doc.Header.CurrentDimensionStyleName = body[i + 1].Value.Trim();
            }
        }

        static T Entry<T>(T entry, List<Group> body, int handleCode) where T : TableEntry
        {
            entry.Name = Text(body, 2);
            string handle = Text(body, handleCode);
            if (handle != null) entry.SetHandle(Hex(handle));
            return entry;
        }

        static BlockRecord Space(CadDocument doc, string name)
        {
            if (!doc.BlockRecords.Contains(name)) doc.BlockRecords.Add(new BlockRecord { Name = name });
            return doc.BlockRecords[name];
        }

        static void ReadLayout(CadDocument doc, List<Group> body, Dictionary<Layout, ulong> blocks)
        {
            var layout = new Layout();
            string subclass = null;
            foreach (var g in body)
            {
                if (g.Code == 100) subclass = g.Value.Trim();
                else if (g.Code == 5) layout.SetHandle(Hex(g.Value));
                else if (g.Code == 44) layout.PaperWidth = Number(g.Value);
                else if (g.Code == 45) layout.PaperHeight = Number(g.Value);
                else if (g.Code == 72) layout.PaperUnits = (PlotPaperUnits)short.Parse(g.Value.Trim(), CultureInfo.InvariantCulture);
                else if (g.Code == 73) layout.PaperRotation = (PlotRotation)short.Parse(g.Value.Trim(), CultureInfo.InvariantCulture);
                else if (g.Code == 71) layout.TabOrder = int.Parse(g.Value.Trim(), CultureInfo.InvariantCulture);
                else if (g.Code == 1 && subclass == "AcDbLayout") layout.Name = g.Value.Trim();
                else if (g.Code == 330 && subclass == "AcDbLayout") blocks[layout] = Hex(g.Value);
            }
            doc.Register(layout);
            doc.LayoutList.Add(layout);
        }

        /// <summary>The X code of a coordinate group (10 to 18, 210) and its axis; axis -1 for other codes.</summary>
        static int Family(int code, out int axis)
        {
            axis = code >= 10 && code <= 18 ? 0 : code >= 20 && code <= 28 ? 1 : code >= 30 && code <= 38 ? 2 : code == 210 ? 0 : code == 220 ? 1 : code == 230 ? 2 : -1;
            return code >= 200 ? 210 : code - axis * 10;
        }

        /// <summary>Sets the point of the group's code family (10, 11, ... with 20 and 30 offsets) on the last point of that list.</summary>
        static void Coordinate(List<CSMath.XYZ> points, int axis, double value)
        {
            if (axis == 0) { points.Add(new CSMath.XYZ(value, 0, 0)); return; }
            if (points.Count == 0) throw new FormatException("Koordinate ohne X-Wert.");
            var p = points[points.Count - 1];
            if (axis == 1) p.Y = value; else p.Z = value;
            points[points.Count - 1] = p;
        }

        internal static Entity ReadEntity(string name, List<Group> body)
        {
            // Only SOLID, TRACE, SPLINE and VIEWPORT become typed entities here. Every other name
            // becomes a plain Entity that keeps its raw groups and is written back from them.
            // ACadSharp maps lines, circles, text and the other entity kinds to their own classes
            // instead.
            Entity entity = name == "SOLID" || name == "TRACE" ? new Solid() : name == "SPLINE" ? new Spline() : name == "VIEWPORT" ? new Viewport() : new Entity { Name = name };
            entity.Groups = body;
            var points = new Dictionary<int, List<CSMath.XYZ>>();
            string marker = null;
            bool extended = false;
            foreach (var g in body)
            {
                string v = g.Value.Trim();
                if (g.Code >= 1000) extended = true;
                if (extended) { entity.ExtendedGroups.Add(g); continue; }
                if (g.Code == 102) { marker = v.StartsWith("{") ? v : null; if (v == "{ACAD_XDICTIONARY") entity.XDictionary = new CadDictionary(); continue; }
                if (marker == "{ACAD_REACTORS" && g.Code == 330) { entity.Reactors.Add(Hex(v)); continue; }
                if (marker != null) continue;
                switch (g.Code)
                {
                    case 5: entity.SetHandle(Hex(v)); break;
                    case 8: entity.Layer = v; break;
                    case 6: entity.LineType = v; break;
                    case 62: entity.Color = v; break;
                    case 370: entity.LineWeight = v; break;
                    case 60: entity.IsInvisible = v == "1"; break;
                    case 48: entity.LineTypeScale = Number(v); break;
                    case 347: entity.Material = v; break;
                    case 390: entity.PlotStyle = v; break;
                    case 430: entity.BookColor = v; break;
                    case 310: entity.HasProxyGeometries = true; break;
                }
                int axis, family = Family(g.Code, out axis);
                if ((entity is Solid || entity is Spline) && axis >= 0)
                {
                    if (!points.ContainsKey(family)) points[family] = new List<CSMath.XYZ>();
                    Coordinate(points[family], axis, Number(v));
                }
                var spline = entity as Spline;
                if (spline != null)
                {
                    if (g.Code == 70) spline.Flags = (SplineFlags)ushort.Parse(v, CultureInfo.InvariantCulture);
                    else if (g.Code == 71) spline.Degree = int.Parse(v, CultureInfo.InvariantCulture);
                    else if (g.Code == 40) spline.Knots.Add(Number(v));
                    else if (g.Code == 41) spline.Weights.Add(Number(v));
                }
                if (entity is Solid && g.Code == 39) ((Solid)entity).Thickness = Number(v);
            }
            Func<int, int, CSMath.XYZ> point = (family, index) => points.ContainsKey(family) && points[family].Count > index ? points[family][index] : new CSMath.XYZ();
            if (entity is Solid)
            {
                var solid = (Solid)entity;
                solid.FirstCorner = point(10, 0); solid.SecondCorner = point(11, 0); solid.ThirdCorner = point(12, 0); solid.FourthCorner = point(13, 0);
                if (points.ContainsKey(210)) solid.Normal = point(210, 0);
            }
            if (entity is Spline)
            {
                var spline = (Spline)entity;
                if (points.ContainsKey(10)) spline.ControlPoints.AddRange(points[10]);
                if (points.ContainsKey(11)) spline.FitPoints.AddRange(points[11]);
                spline.StartTangent = point(12, 0); spline.EndTangent = point(13, 0);
                if (points.ContainsKey(210)) spline.Normal = point(210, 0);
            }
            return entity;
        }
    }

    public static class DxfWriter
    {
        /// <summary>
        /// The binary flag, the configuration and the notification handler are ignored, so this
        /// stub always writes ASCII DXF. ACadSharp writes binary DXF when binary is true.
        /// </summary>
        public static void Write(Stream stream, CadDocument document, bool binary, object configuration, NotificationEventHandler notification)
        {
            byte[] text = DxfReader.Latin.GetBytes(Text(document));
            stream.Write(text, 0, text.Length);
        }

        sealed class Output
        {
            readonly StringBuilder text = new StringBuilder();
            public Output Add(int code, object value)
            {
                string line = value is double ? ((double)value).ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
                text.Append(code.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append("\r\n").Append(line).Append("\r\n");
                return this;
            }
            public Output Point(int code, CSMath.XYZ p) { return Add(code, p.X).Add(code + 10, p.Y).Add(code + 20, p.Z); }
            public override string ToString() { return text.ToString(); }
        }

        static string H(ulong handle) { return handle.ToString("X", CultureInfo.InvariantCulture); }

        /// <summary>
        /// The layer, line type and other tables, the CLASSES section and all objects other than
        /// layouts are left out here, though ACadSharp writes them.
        /// </summary>
        internal static string Text(CadDocument doc)
        {
            var o = new Output();
            o.Add(0, "SECTION").Add(2, "TABLES");
            o.Add(0, "TABLE").Add(2, "DIMSTYLE").Add(5, H(doc.NextHandle())).Add(100, "AcDbSymbolTable").Add(70, doc.DimensionStyles.Count());
            foreach (var style in doc.DimensionStyles)
                o.Add(0, "DIMSTYLE").Add(105, H(style.Handle)).Add(100, "AcDbSymbolTableRecord").Add(100, "AcDbDimStyleTableRecord").Add(2, style.Name).Add(70, 0);
            o.Add(0, "ENDTAB");
            o.Add(0, "TABLE").Add(2, "BLOCK_RECORD").Add(5, H(doc.NextHandle())).Add(100, "AcDbSymbolTable").Add(70, doc.BlockRecords.Count());
            foreach (var block in doc.BlockRecords)
            {
                o.Add(0, "BLOCK_RECORD").Add(5, H(block.Handle)).Add(100, "AcDbSymbolTableRecord").Add(100, "AcDbBlockTableRecord").Add(2, block.Name);
                if (block.Layout != null) o.Add(340, H(block.Layout.Handle));
            }
            o.Add(0, "ENDTAB").Add(0, "ENDSEC");
            o.Add(0, "SECTION").Add(2, "BLOCKS");
            foreach (var block in doc.BlockRecords)
            {
                o.Add(0, "BLOCK").Add(5, H(doc.NextHandle())).Add(330, H(block.Handle)).Add(100, "AcDbEntity").Add(8, "0").Add(100, "AcDbBlockBegin")
                    .Add(2, block.Name).Add(70, 0).Point(10, new CSMath.XYZ()).Add(3, block.Name).Add(1, "");
                if (!block.Name.Equals(BlockRecord.ModelSpaceName, StringComparison.OrdinalIgnoreCase) && !block.Name.Equals(BlockRecord.PaperSpaceName, StringComparison.OrdinalIgnoreCase))
                    foreach (var entity in block.Entities) WriteEntity(o, entity, false);
                o.Add(0, "ENDBLK").Add(5, H(doc.NextHandle())).Add(330, H(block.Handle)).Add(100, "AcDbEntity").Add(8, "0").Add(100, "AcDbBlockEnd");
            }
            o.Add(0, "ENDSEC");
            o.Add(0, "SECTION").Add(2, "ENTITIES");
            BlockRecord space;
            if (doc.BlockRecords.TryGetValue(BlockRecord.ModelSpaceName, out space)) foreach (var entity in space.Entities) WriteEntity(o, entity, false);
            if (doc.BlockRecords.TryGetValue(BlockRecord.PaperSpaceName, out space)) foreach (var entity in space.Entities) WriteEntity(o, entity, true);
            o.Add(0, "ENDSEC");
            o.Add(0, "SECTION").Add(2, "OBJECTS");
            foreach (var layout in doc.Layouts)
            {
                o.Add(0, "LAYOUT").Add(5, H(layout.Handle)).Add(100, "AcDbPlotSettings").Add(1, "").Add(44, layout.PaperWidth).Add(45, layout.PaperHeight)
                    .Add(72, (short)layout.PaperUnits).Add(73, (short)layout.PaperRotation).Add(100, "AcDbLayout").Add(1, layout.Name).Add(70, 1).Add(71, layout.TabOrder);
                if (layout.AssociatedBlock != null) o.Add(330, H(layout.AssociatedBlock.Handle));
            }
            o.Add(0, "ENDSEC").Add(0, "EOF");
            var head = new Output().Add(0, "SECTION").Add(2, "HEADER").Add(9, "$ACADVER").Add(1, doc.Header.Version.ToString())
                .Add(9, "$DIMSTYLE").Add(2, doc.Header.CurrentDimensionStyleName).Add(9, "$HANDSEED").Add(5, H(doc.NextHandle())).Add(0, "ENDSEC");
            return head.ToString() + o.ToString();
        }

        static void WriteEntity(Output o, Entity e, bool paper)
        {
            o.Add(0, e.ObjectName);
            if (!(e is Solid) && !(e is Spline))
            {
                if (!e.Groups.Any(g => g.Code == 5)) o.Add(5, H(e.Handle));
                foreach (var g in e.Groups) o.Add(g.Code, g.Code == 5 ? H(e.Handle) : g.Value);
                return;
            }
            o.Add(5, H(e.Handle)).Add(330, H(e.Owner.Handle)).Add(100, "AcDbEntity");
            if (paper) o.Add(67, 1);
            o.Add(8, e.Layer);
            if (e.LineType != null) o.Add(6, e.LineType);
            if (e.Color != null) o.Add(62, e.Color);
            if (e.LineWeight != null) o.Add(370, e.LineWeight);
            if (e.LineTypeScale != 1) o.Add(48, e.LineTypeScale);
            if (e.IsInvisible) o.Add(60, 1);
            var solid = e as Solid;
            if (solid != null)
            {
                o.Add(100, "AcDbTrace").Point(10, solid.FirstCorner).Point(11, solid.SecondCorner).Point(12, solid.ThirdCorner).Point(13, solid.FourthCorner);
                if (solid.Thickness != 0) o.Add(39, solid.Thickness);
                o.Point(210, solid.Normal);
            }
            var spline = e as Spline;
            if (spline != null)
            {
                o.Add(100, "AcDbSpline").Point(210, spline.Normal).Add(70, (ushort)spline.Flags).Add(71, spline.Degree)
                    .Add(72, spline.Knots.Count).Add(73, spline.ControlPoints.Count).Add(74, spline.FitPoints.Count);
                if (spline.FitPoints.Count > 0) o.Point(12, spline.StartTangent).Point(13, spline.EndTangent);
                foreach (double knot in spline.Knots) o.Add(40, knot);
                foreach (double weight in spline.Weights) o.Add(41, weight);
                foreach (var p in spline.ControlPoints) o.Point(10, p);
                foreach (var p in spline.FitPoints) o.Point(11, p);
            }
            foreach (var g in e.ExtendedGroups) o.Add(g.Code, g.Value);
        }
    }
}
