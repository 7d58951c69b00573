/*
 * Stand-in for the ACadSharp library (not served by the NuGet registry): the document model that
 * Exchange.cs and TraceExchange.cs use, and nothing more. Solid, Spline and Viewport carry the
 * properties their callers read; every other entity keeps its DXF groups and is written back as read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;

namespace CSMath
{
    public struct XYZ
    {
        public double X, Y, Z;
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static XYZ operator +(XYZ a, XYZ b) { return new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static XYZ operator -(XYZ a, XYZ b) { return new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static XYZ operator *(XYZ a, double f) { return new XYZ(a.X * f, a.Y * f, a.Z * f); }
        public static XYZ operator /(XYZ a, double f) { return new XYZ(a.X / f, a.Y / f, a.Z / f); }
    }
}

namespace ACadSharp
{
    public enum ACadVersion { Unknown = 0, AC1009 = 1, AC1012 = 2, AC1014 = 3, AC1015 = 4, AC1018 = 5, AC1021 = 6, AC1024 = 7, AC1027 = 8, AC1032 = 9 }

    public enum ObjectType { UNLISTED = 0, TEXT = 1, INSERT = 7, ARC = 17, CIRCLE = 18, LINE = 19, POINT = 27, SOLID = 31, TRACE = 32, VIEWPORT = 34, ELLIPSE = 35, SPLINE = 36, MTEXT = 44, LWPOLYLINE = 77, HATCH = 78 }

    public enum NotificationType { None, NotImplemented, Warning, Error }

    public class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(string message, NotificationType type) { Message = message; NotificationType = type; }
        public string Message { get; }
        public NotificationType NotificationType { get; }
    }

    public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

    public abstract class CadObject
    {
        public ulong Handle { get; private set; }
        internal void SetHandle(ulong handle) { Handle = handle; }
    }

    public sealed class CadHeader
    {
        public ACadVersion Version { get; set; } = ACadVersion.AC1015;
        public string CurrentDimensionStyleName { get; set; } = "Standard";
    }

    public sealed class CadDocument
    {
        ulong seed = 0x20;
        public CadHeader Header { get; } = new CadHeader();
        public Table<DimensionStyle> DimensionStyles { get; }
        public Table<BlockRecord> BlockRecords { get; }
        internal readonly List<Layout> LayoutList = new List<Layout>();
        public IEnumerable<Layout> Layouts { get { return LayoutList; } }
        /// <summary>The model space entities.</summary>
        public IEnumerable<Entity> Entities { get { BlockRecord model; return BlockRecords.TryGetValue(BlockRecord.ModelSpaceName, out model) ? (IEnumerable<Entity>)model.Entities : new Entity[0]; } }

        /// <summary>
        /// This constructor only creates the two tables. ACadSharp's parameterless CadDocument
        /// constructor also fills in default entries, which this stub leaves to CreateDefaults.
        /// </summary>
        public CadDocument()
        {
            DimensionStyles = new Table<DimensionStyle>(this);
            BlockRecords = new Table<BlockRecord>(this);
        }

        /// <summary>Keeps a handle already set, gives a new one to handle 0, and keeps the seed above both.</summary>
        internal void Register(CadObject item)
        {
            if (item.Handle == 0) item.SetHandle(seed++);
            else if (item.Handle >= seed) seed = item.Handle + 1;
        }

        internal ulong NextHandle() { return seed++; }

        internal Layout AddLayout(string name, BlockRecord block)
        {
            var layout = new Layout { Name = name, TabOrder = LayoutList.Count };
            Register(layout);
            layout.Link(block);
            LayoutList.Add(layout);
            return layout;
        }

        /// <summary>The Standard dimension style, both space blocks and the Model and Layout1 layouts, where missing.</summary>
        internal void CreateDefaults()
        {
            if (!DimensionStyles.Any()) DimensionStyles.Add(new DimensionStyle { Name = "Standard" });
            foreach (string name in new[] { BlockRecord.ModelSpaceName, BlockRecord.PaperSpaceName })
                if (!BlockRecords.Contains(name)) BlockRecords.Add(new BlockRecord { Name = name });
            if (BlockRecords[BlockRecord.ModelSpaceName].Layout == null) AddLayout("Model", BlockRecords[BlockRecord.ModelSpaceName]);
            if (BlockRecords[BlockRecord.PaperSpaceName].Layout == null) AddLayout("Layout1", BlockRecords[BlockRecord.PaperSpaceName]);
        }
    }
}

namespace ACadSharp.Tables
{
    public abstract class TableEntry : CadObject
    {
        public string Name { get; set; }
    }

    public sealed class DimensionStyle : TableEntry { }

    public sealed class BlockRecord : TableEntry
    {
        public const string ModelSpaceName = "*Model_Space", PaperSpaceName = "*Paper_Space";
        internal CadDocument Document;
        public Layout Layout { get; internal set; }
        public EntityCollection Entities { get; }
        public BlockRecord() { Entities = new EntityCollection(this); }
    }

    /// <summary>Entries by name, ignoring case, in the order they were added.</summary>
    public sealed class Table<T> : IEnumerable<T> where T : TableEntry
    {
        readonly CadDocument document;
        readonly List<T> entries = new List<T>();
        internal Table(CadDocument owner) { document = owner; }
        public bool TryGetValue(string name, out T entry)
        {
            entry = entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            return entry != null;
        }
        internal bool Contains(string name) { T entry; return TryGetValue(name, out entry); }
        internal T this[string name] { get { T entry; TryGetValue(name, out entry); return entry; } }
        internal void Add(T entry)
        {
            document.Register(entry);
            if (entry is BlockRecord) ((BlockRecord)(object)entry).Document = document;
            entries.Add(entry);
        }
        public IEnumerator<T> GetEnumerator() { return entries.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>
    /// Entities keyed by handle. A dictionary enumerates in slot order, and the next Add takes the
    /// slot that the last Remove freed, so a removed entity's replacement keeps its place.
    /// </summary>
    public sealed class EntityCollection : IEnumerable<Entity>
    {
        readonly BlockRecord owner;
        readonly Dictionary<ulong, Entity> items = new Dictionary<ulong, Entity>();
        internal EntityCollection(BlockRecord block) { owner = block; }
        public void Add(Entity entity)
        {
            owner.Document.Register(entity);
            entity.Owner = owner;
            items.Add(entity.Handle, entity);
        }
        public bool Remove(Entity entity) { return items.Remove(entity.Handle); }
        public IEnumerator<Entity> GetEnumerator() { return items.Values.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace ACadSharp.Objects
{
    public enum PlotPaperUnits : short { Inches = 0, Millimeters = 1, Pixels = 2 }
    public enum PlotRotation : short { NoRotation = 0, Degrees90 = 1, Degrees180 = 2, Degrees270 = 3 }

    public sealed class Layout : CadObject
    {
        public string Name { get; set; }
        public bool IsPaperSpace { get { return !string.Equals(Name, "Model", StringComparison.OrdinalIgnoreCase); } }
        public BlockRecord AssociatedBlock { get; private set; }
        public double PaperWidth { get; set; }
        public double PaperHeight { get; set; }
        public PlotPaperUnits PaperUnits { get; set; }
        public PlotRotation PaperRotation { get; set; }
        public int TabOrder { get; set; }
        internal void Link(BlockRecord block) { AssociatedBlock = block; block.Layout = this; }
    }

    public sealed class CadDictionary : CadObject { }
}

namespace ACadSharp.Entities
{
    /// <summary>A DXF group: code and value text.</summary>
    internal struct Group
    {
        public int Code; public string Value;
        public Group(int code, string value) { Code = code; Value = value; }
    }

    /// <summary>
    /// Entity is concrete in this stub and keeps any kind it does not model as raw groups, with
    /// ObjectType falling back to UNLISTED. In ACadSharp, Entity is abstract and each entity kind
    /// has its own subclass.
    /// </summary>
    public class Entity : CadObject
    {
        internal string Name = "";
        /// <summary>The groups after the entity's name, as read; written back unchanged for unmodelled kinds.</summary>
        internal List<Group> Groups = new List<Group>();
        internal string Layer = "0", LineType, LineWeight, Color;
        public BlockRecord Owner { get; internal set; }
        public virtual string ObjectName { get { return Name; } }
        public virtual ObjectType ObjectType { get { ObjectType type; return Enum.TryParse(Name, false, out type) ? type : ObjectType.UNLISTED; } }
        public List<ulong> Reactors { get; } = new List<ulong>();
        public CadDictionary XDictionary { get; internal set; }
        internal readonly List<Group> ExtendedGroups = new List<Group>();
        public IEnumerable<string> ExtendedData { get { return ExtendedGroups.Where(g => g.Code == 1001).Select(g => g.Value); } }
        public bool HasProxyGeometries { get; internal set; }
        public bool HasDynamicSubclass { get; internal set; }
        public bool IsInvisible { get; set; }
        public double LineTypeScale { get; set; } = 1;
        public string Material { get; set; }
        public string PlotStyle { get; set; }
        public string BookColor { get; set; }

        public void MatchProperties(Entity other)
        {
            Layer = other.Layer; LineType = other.LineType; LineWeight = other.LineWeight; Color = other.Color;
        }
    }

    public class Solid : Entity
    {
        public Solid() { Name = "SOLID"; }
        public override string ObjectName { get { return "SOLID"; } }
        public override ObjectType ObjectType { get { return ObjectType.SOLID; } }
        public CSMath.XYZ FirstCorner { get; set; }
        public CSMath.XYZ SecondCorner { get; set; }
        public CSMath.XYZ ThirdCorner { get; set; }
        public CSMath.XYZ FourthCorner { get; set; }
        public CSMath.XYZ Normal { get; set; } = new CSMath.XYZ(0, 0, 1);
        public double Thickness { get; set; }
    }

    [Flags]
    public enum SplineFlags : ushort { None = 0, Closed = 1, Periodic = 2, Rational = 4, Planar = 8, Linear = 16 }

    public enum KnotParametrization { Chord = 0, SquareRoot = 1, Uniform = 2, Custom = 15 }

    public class Spline : Entity
    {
        public Spline() { Name = "SPLINE"; }
        public override ObjectType ObjectType { get { return ObjectType.SPLINE; } }
        public CSMath.XYZ Normal { get; set; } = new CSMath.XYZ(0, 0, 1);
        public SplineFlags Flags { get; set; }
        public int Degree { get; set; } = 3;
        public bool IsClosed { get { return (Flags & SplineFlags.Closed) != 0; } }
        public bool IsPeriodic { get { return (Flags & SplineFlags.Periodic) != 0; } }
        public KnotParametrization KnotParametrization { get; set; }
        public CSMath.XYZ StartTangent { get; set; }
        public CSMath.XYZ EndTangent { get; set; }
        public List<double> Knots { get; } = new List<double>();
        public List<double> Weights { get; } = new List<double>();
        public List<CSMath.XYZ> ControlPoints { get; } = new List<CSMath.XYZ>();
        public List<CSMath.XYZ> FitPoints { get; } = new List<CSMath.XYZ>();
    }

    /// <summary>Kept as its groups; the viewport with id 1 (group 69) is the paper itself.</summary>
    public class Viewport : Entity
    {
        public Viewport() { Name = "VIEWPORT"; }
        public bool RepresentsPaper { get { return Groups.Any(g => g.Code == 69 && g.Value.Trim() == "1"); } }
    }
}
