/*
 * Works out which SOLID entities in a document loaded by ACadSharp were TRACE entities in the
 * source file, and marks them as TRACE again when DXF is written. For DXF input, FromDxf scans the
 * raw groups twice through Tags: the first pass collects the TRACE handles and the second rejects
 * any reference to them. It then swaps each matching Solid for a TraceShape with the same handle
 * and position. For DWG input, FromDwg reads each Solid's stored object type at its file offset.
 * WriteDxf takes the resulting handle set and renames the matching SOLID records in written text.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

/// <summary>
/// Keeps TRACE entities, which ACadSharp reads as SOLID, apart when reading
/// DXF and DWG files and writes them back as TRACE into DXF output.
/// </summary>
internal static class TraceExchange {
	/// <summary>
	/// Header that opens a binary DXF file; Tags compares the first bytes against it to choose
	/// between text and binary parsing.
	/// </summary>
	private static readonly byte[] Magic = Encoding.ASCII.GetBytes(
		"AutoCAD Binary DXF\r\n\x001A\0");

	/// <summary>
	/// Every TRACE appears as a Solid after loading, so a document with no Solid lets both readers
	/// return an empty set without opening the file.
	/// </summary>
	internal static bool HasSolids(CadDocument doc) {
		return doc.BlockRecords.Any(b => b.Entities.Any(e => e is Solid));
	}

	/// <summary>
	/// Group codes whose values are handles of other objects; Tags keeps these values, and FromDxf
	/// uses them to find links to TRACE handles.
	/// </summary>
	private static bool RefCode(int k) {
		return (k >= 320 && k <= 369) || (k >= 390 && k <= 399) ||
			k == 480 || k == 481 || k == 1005;
	}

	private static bool Between(int k, int a, int b) {
		return a <= k && k <= b;
	}

	/// <summary>
	/// Calls visit with each group code and its trimmed value. In binary files only codes 0, 5 and
	/// handle references are reported, and every other value is skipped by its size.
	/// </summary>
	private static void Tags(string file, Action<int, string> visit) {
		using (var s = File.OpenRead(file)) {
			var head = new byte[Magic.Length];
			bool binary = s.Read(head, 0, head.Length) == head.Length &&
				head.SequenceEqual(Magic);
			if (!binary) {
				s.Position = 0;
				using (var r = new StreamReader(s, Encoding.GetEncoding(28591), true)) {
					string number;
					while ((number = r.ReadLine()) != null) {
						if (string.IsNullOrWhiteSpace(number)) continue;
						var value = r.ReadLine();
						if (value == null)
							throw new InvalidDataException("Unvollständige DXF-Gruppe.");
						visit(int.Parse(number.Trim(), CultureInfo.InvariantCulture), value.Trim());
					}
				}
				return;
			}

			if (s.Length < s.Position + 2)
				throw new EndOfStreamException();
			int b0 = s.ReadByte(), b1 = s.ReadByte();
			s.Position -= 2;
			// The first group is code 0 followed by a string. With one-byte codes the second byte
			// is already a nonzero character, while two-byte codes give a zero high byte.
			bool oldCode = b0 == 0 && b1 != 0;

			using (var r = new BinaryReader(s)) {
				while (s.Position < s.Length) {
					int c = oldCode ? r.ReadByte() : r.ReadUInt16();
					if (oldCode && c == 255) c = r.ReadUInt16();
					if (Between(c, 0, 9) || Between(c, 100, 102) || c == 105 ||
						Between(c, 300, 309) || Between(c, 320, 369) || Between(c, 390, 399) ||
						Between(c, 410, 419) || Between(c, 430, 439) ||
						Between(c, 470, 481) || c == 999 || Between(c, 1000, 1003) ||
						c == 1005) {
						// Strings are always read up to their terminating zero, but only kept
						// values are collected, and at most 128 characters of each.
						bool keep = c == 0 || c == 5 || RefCode(c);
						var text = keep ? new StringBuilder() : null;
						byte ch;
						while ((ch = r.ReadByte()) != 0) {
							if (text != null && text.Length < 128) text.Append((char)ch);
						}
						if (keep) visit(c, text.ToString().Trim());
					} else {
						// Fixed sizes cover doubles, shorts, ints and bools, while binary chunks
						// carry a leading length byte. An unknown code throws because its size
						// cannot be known.
						int payload;
						if (Between(c, 10, 59) || Between(c, 110, 149) || Between(c, 160, 169) ||
							Between(c, 210, 239) || Between(c, 460, 469) || Between(c, 1010, 1059))
							payload = 8;
						else if (Between(c, 60, 79) || Between(c, 170, 179) || Between(c, 270, 289) ||
							Between(c, 370, 389) || Between(c, 400, 409) || c == 1070)
							payload = 2;
						else if (Between(c, 90, 99) || Between(c, 420, 429) || Between(c, 440, 459) ||
							c == 1071)
							payload = 4;
						else if (Between(c, 290, 299)) payload = 1;
						else if (Between(c, 310, 319) || c == 1004) payload = r.ReadByte();
						else throw new InvalidDataException("Unbekannter Binär-DXF-Code " + c);
						if (s.Position + payload > s.Length) throw new EndOfStreamException();
						s.Position += payload;
					}
				}
			}
		}
	}

	/// <summary>Parses a hexadecimal handle; 0 if it is not valid.</summary>
	private static ulong Id(string value) {
		return ulong.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture,
			out var id) ? id : 0UL;
	}

	/// <summary>
	/// Returns the handles of TRACE entities in the DXF file and replaces their Solids in doc with
	/// TraceShape objects, matched by handle.
	/// </summary>
	internal static HashSet<ulong> FromDxf(string file, CadDocument doc) {
		var traceHandles = new HashSet<ulong>();
		if (!HasSolids(doc)) return traceHandles;

		bool trace = false, hasId = false;
		Tags(file, (k, v) => {
			// A new entity begins at code 0, so a TRACE that reaches the next entity without a
			// code 5 had no handle.
			if (k == 0) {
				if (trace && !hasId)
					throw new NotSupportedException(
						"TRACE ohne Objektnummer. Als DWG 2000 mit QuariRa speichern.");
				trace = v.Equals("TRACE", StringComparison.OrdinalIgnoreCase);
				hasId = false;
			}
			if (trace && k == 5) {
				var id = Id(v);
				// A zero or repeated handle could not be matched to exactly one document entity.
				if (id == 0 || !traceHandles.Add(id))
					throw new InvalidDataException("Ungültige TRACE-Objektnummer.");
				hasId = true;
			}
		});
		if (traceHandles.Count == 0) return traceHandles;

		// Any handle-valued group naming a TRACE means another object links to it, and the import
		// then fails.
		Tags(file, (k, v) => {
			if (RefCode(k) && traceHandles.Contains(Id(v)))
				throw new NotSupportedException(
					"Verknüpfte TRACE-Fläche. Als DWG 2000 mit QuariRa speichern.");
		});

		var done = new HashSet<ulong>();
		foreach (var block in doc.BlockRecords) {
			var before = block.Entities.ToArray();
			var traces = before.OfType<Solid>().Where(s => traceHandles.Contains(s.Handle));
			foreach (var s in traces) {
				// Only plain entities are converted; reactors, extension dictionaries, extended
				// data, proxy graphics or dynamic subclass data make the import fail.
				if (s.Reactors.Any() || s.XDictionary != null ||
					s.ExtendedData.Any() || s.HasProxyGeometries || s.HasDynamicSubclass)
					throw new NotSupportedException(
						"TRACE mit Zusatzdaten. Als DWG 2000 mit QuariRa speichern.");
				ulong id = s.Handle;
				var t = new TraceShape {
					FirstCorner = s.FirstCorner, SecondCorner = s.SecondCorner,
					ThirdCorner = s.ThirdCorner, FourthCorner = s.FourthCorner,
					Normal = s.Normal, Thickness = s.Thickness
				};
				// After MatchProperties, the remaining entity settings are copied one by one.
				t.MatchProperties(s);
				t.IsInvisible = s.IsInvisible;
				t.LineTypeScale = s.LineTypeScale;
				t.Material = s.Material;
				t.PlotStyle = s.PlotStyle;
				t.BookColor = s.BookColor;
				int p = Array.IndexOf(before, s);
				block.Entities.Remove(s);
				// The Handle setter is not public, so reflection gives the new entity the Solid's
				// handle before it is added; the check after Add throws if the handle changed.
				typeof(CadObject).GetProperty("Handle").GetSetMethod(true)
					.Invoke(t, new object[] { id });
				block.Entities.Add(t);
				if (t.Handle != id)
					throw new InvalidDataException("Objektnummer der TRACE-Fläche ging verloren.");
				// before now holds each replacement at the Solid's old index, and any difference
				// from the block's actual list means the drawing order changed.
				before[p] = t;
				done.Add(id);
			}
			if (!block.Entities.SequenceEqual(before))
				throw new InvalidDataException("Die Zeichenreihenfolge der TRACE-Fläche hat sich geändert.");
		}
		// Every TRACE handle found in the file must have been matched to a Solid in some block.
		if (!done.SetEquals(traceHandles))
			throw new InvalidDataException("Nicht zugeordnete TRACE-Fläche.");
		return traceHandles;
	}

	/// <summary>
	/// A Solid that reports TRACE as its object name and type, with its geometry and properties
	/// inherited unchanged.
	/// </summary>
	private sealed class TraceShape : Solid {
		public override string ObjectName { get { return "TRACE"; } }
		public override ObjectType ObjectType { get { return ObjectType.TRACE; } }
	}

	/// <summary>
	/// Returns the handles of Solids whose stored DWG object type is TRACE. It looks up each
	/// object's offset through the reader's private handle map, reached by reflection.
	/// </summary>
	internal static HashSet<ulong> FromDwg(DwgReader reader, Stream input, CadDocument doc) {
		var traceHandles = new HashSet<ulong>();
		if (!HasSolids(doc)) return traceHandles;

		var d = typeof(DwgReader);
		var getter = d.GetMethod("readHandles", BindingFlags.Instance | BindingFlags.NonPublic);
		var handles = (Dictionary<ulong, long>)getter.Invoke(reader, null);
		// From AC1018 on, objects are read through the library's internal section stream; older
		// files are read directly from input.
		bool r2004 = doc.Header.Version >= ACadVersion.AC1018;
		object sections = null;
		Type stream = null;
		MethodInfo setPos = null, shortMeth = null, charMeth = null, typeMeth = null;
		if (r2004) {
			var start = d.GetMethod("getSectionStream",
				BindingFlags.Instance | BindingFlags.NonPublic);
			sections = start.Invoke(reader, new object[] { "AcDb:AcDbObjects" })
				?? throw new InvalidDataException("DWG-Objektbereich fehlt.");
			stream = d.Assembly.GetType("ACadSharp.IO.DWG.IDwgStreamReader", true);
			setPos = stream.GetProperty("Position").GetSetMethod();
			shortMeth = stream.GetMethod("ReadModularShort");
			charMeth = stream.GetMethod("ReadModularChar");
			typeMeth = stream.GetMethod("ReadObjectType");
		}
		try {
			foreach (var s in doc.BlockRecords.SelectMany(b => b.Entities).OfType<Solid>()) {
				if (!handles.TryGetValue(s.Handle, out long pos))
					throw new InvalidDataException("Unbekannter Flächenverweis.");
				int kind;
				if (r2004) {
					setPos.Invoke(sections, new object[] { pos });
					// Skips the object size; AC1024 and later also store a modular char before the
					// type.
					shortMeth.Invoke(sections, null);
					if (doc.Header.Version >= ACadVersion.AC1024) charMeth.Invoke(sections, null);
					kind = (int)(ACadSharp.ObjectType)typeMeth.Invoke(sections, null);
				} else {
					input.Position = pos;
					// Modular short for the object size: a set high bit in the second byte means
					// two more bytes follow.
					int f0 = input.ReadByte(), f1 = input.ReadByte();
					if (f0 < 0 || f1 < 0) throw new EndOfStreamException();
					if ((f1 & 0x80) != 0) input.Position += 2;
					int b1 = input.ReadByte(), b2 = input.ReadByte();
					if (b1 < 0 || b2 < 0) throw new EndOfStreamException();
					// The type is a bit short with a 2-bit prefix, where 1 means one byte follows,
					// 0 two bytes low first, 2 the value 0 and 3 the value 256. For example, b1 =
					// 0x40 and b2 = 0x80 give m = 1 and kind = 0*4 + 2 = 2.
					int m = b1 >> 6;
					int low = (b1 & 0x3F) * 4 + (b2 >> 6);
					if (m == 1) kind = low;
					else if (m == 0) {
						int c = input.ReadByte();
						if (c < 0) throw new EndOfStreamException();
						kind = low + 256 * ((b2 & 0x3F) * 4 + (c >> 6));
					} else kind = m == 2 ? 0 : 256;
				}
				// Any type other than TRACE or SOLID throws.
				if (kind == (int)ObjectType.TRACE) traceHandles.Add(s.Handle);
				else if (kind != (int)ObjectType.SOLID)
					throw new InvalidDataException("Unerwartete Typkennung einer DWG-Fläche.");
			}
		} finally {
			if (sections is IDisposable disposable) disposable.Dispose();
		}
		return traceHandles;
	}

	/// <summary>
	/// Copies an ASCII DXF file pair by pair, naming entities whose handle is in traces TRACE
	/// instead of SOLID. CreateNew makes it fail if output already exists.
	/// </summary>
	internal static void WriteDxf(string input, string output, HashSet<ulong> traces) {
		var latin = Encoding.GetEncoding(28591);
		using (var r = new StreamReader(input, latin, false))
		using (var s = new FileStream(output, FileMode.CreateNew, FileAccess.Write))
		using (var w = new StreamWriter(s, latin)) {
			string k, v, pendK = null;
			var written = new HashSet<ulong>();
			var perhaps = new List<string>();
			while ((k = r.ReadLine()) != null) {
				v = r.ReadLine();
				if (v == null) throw new InvalidDataException("Unvollständige DXF-Ausgabe.");
				string t = k.Trim();
				if (t == "0" && pendK != null)
					throw new InvalidDataException("Fläche in der DXF-Ausgabe ohne Objektnummer.");
				// The SOLID header is held back, because whether it becomes TRACE is known only
				// once the code 5 handle arrives.
				if (t == "0" && v.Trim() == "SOLID") {
					pendK = k;
					continue;
				}
				if (pendK == null) {
					w.WriteLine(k);
					w.WriteLine(v);
					continue;
				}
				perhaps.Add(k);
				perhaps.Add(v);
				if (t == "5") {
					ulong id = Id(v);
					bool trace = traces.Contains(id);
					// pendK is written exactly as read, so the code line keeps its original
					// padding, and the buffered groups follow the resolved name.
					w.WriteLine(pendK);
					w.WriteLine(trace ? "TRACE" : "SOLID");
					foreach (var line in perhaps) w.WriteLine(line);
					if (trace) written.Add(id);
					perhaps.Clear();
					pendK = null;
				}
			}
			// Fails if a SOLID never got a handle or if some TRACE handle never appeared in the
			// output.
			if (pendK != null || !written.SetEquals(traces))
				throw new InvalidDataException("Unvollständige TRACE-Ausgabe.");
		}
	}
}
