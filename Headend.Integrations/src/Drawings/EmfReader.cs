using System.Buffers.Binary;
using Headend.Core.Plans;

namespace Headend.Integrations.Drawings;

/// <summary>
/// Reads a Windows enhanced metafile (EMF) as vectors rather than as a picture.
///
/// Enough of GDI to draw a drawing: the pen and brush and font under each select, arcs down
/// to a polyline, beziers flattened, text. Fills are solid colours only; a world transform
/// rotates and scales. Bitmaps are set aside as pictures.
///
/// The GDI+ records a program can put in the metafile's comments are read too: the pens,
/// brushes, paths, fonts and string formats they define, their transforms and clips, and
/// the metafiles they draw as images. When the header says the GDI+ records are the only
/// drawing, their lines, fills and text are drawn; otherwise the GDI records draw it.
/// </summary>
public static class EmfReader
{
	public sealed record Result(
		List<CadEntity> Shapes,
		double Width,
		double Height,
		Dictionary<string, byte[]> Pictures,
		int SkippedPictures);

	public static Result Read(byte[] data)
	{
		// Checks the header record: type 1 at offset 0, at least 88 bytes, and the EMF signature
		// at offset 40. Anything else is refused before a record is read.
		if (data.Length < 88 || I32(data, 0) != 1 || BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(40)) != 0x464D4520)
			throw new InvalidDataException("That isn't a Windows drawing (EMF).");
		var reader = new Reader(data);
		reader.Run();
		if (reader.Shapes.Count == 0)
			throw new InvalidDataException(reader.SkippedPictures > 0
				? "That copy only had pictures in it, no lines or text Headend can edit."
				: "Nothing Headend can draw was found in that copy.");
		var (shapes, w, h) = DetailOps.Normalize(reader.Shapes);
		return new Result(shapes, w, h, reader.Pictures, reader.SkippedPictures);
	}

	static int I32(byte[] b, int o) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(o));
	static uint U32(byte[] b, int o) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o));
	static short I16(byte[] b, int o) => BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(o));
	static float F32(byte[] b, int o) => BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(o));

	readonly record struct Xform(double M11, double M12, double M21, double M22, double Dx, double Dy)
	{
		public static readonly Xform Identity = new(1, 0, 0, 1, 0, 0);
		public (double X, double Y) Apply(double x, double y)
			=> (x * M11 + y * M21 + Dx, x * M12 + y * M22 + Dy);
		public (double, double) ApplyVector(double x, double y)
			=> (x * M11 + y * M21, x * M12 + y * M22);
		public static Xform Multiply(Xform a, Xform b) => new(
			a.M11 * b.M11 + a.M12 * b.M21, a.M11 * b.M12 + a.M12 * b.M22,
			a.M21 * b.M11 + a.M22 * b.M21, a.M21 * b.M12 + a.M22 * b.M22,
			a.Dx * b.M11 + a.Dy * b.M21 + b.Dx, a.Dx * b.M12 + a.Dy * b.M22 + b.Dy);
	}

	sealed record Pen(bool Null, double Width, uint Color, LineType Type);
	sealed record Brush(bool Null, uint Color);
	sealed record Font(double Height, double Escapement, bool Bold);

	sealed class State
	{
		public Xform World = Xform.Identity;
		public int MapMode = 1;
		public (double X, double Y) WinOrg = default, VpOrg = default;
		public (double X, double Y) WinExt = (1, 1), VpExt = (1, 1);
		public Pen Pen = new(false, 0, 0, LineType.Continuous);
		public Brush Brush = new(false, 0xFFFFFF);
		public Font Font = new(12, 0, false);
		public uint TextColor, TextAlign;
		public (double X, double Y) Current;
		public State Copy() => (State)MemberwiseClone();
	}

	sealed class Reader(byte[] data)
	{
		byte[] d = data;
		public readonly List<CadEntity> Shapes = new();
		public readonly Dictionary<string, byte[]> Pictures = new();
		public int SkippedPictures;

		State _s = new();
		readonly Stack<State> _saved = new();
		readonly Dictionary<uint, object> _objects = new();
		double _inchPerDevice = 1.0 / 96;                   // until the header gives the device size
		List<List<Pt>>? _path;
		List<List<Pt>>? _donePath;
		List<bool> _figureClosed = new();
		public (double Left, double Top, double Right, double Bottom) Frame;

		Xform _plusWorld = Xform.Identity;
		double _plusUnit = 1.0;         // what one page unit comes to, in device units
		double _plusDpi = 96;
		readonly Dictionary<uint, (Xform World, double Unit, Box? Clip)> _plusSaved = new();
		Box? _plusClip;
		readonly Dictionary<int, byte[]> _plusMetafiles = new(); // image objects that hold a metafile
		readonly Dictionary<int, (List<byte> Data, uint Total)> _plusChunks = new();
		// The shapes of the last embedded metafile, and how many shapes there were when it came.
		(List<CadEntity> Kept, int Before)? _pendingEmbedded;
		bool _plusOnly;
		readonly Dictionary<int, object> _plusObjects = new();
		// How many metafiles this one is drawn inside of; embedded metafiles deeper than
		// MaxNesting are not read.
		int _depth;
		const int MaxNesting = 16;

		/// <summary>
		/// An axis-aligned box of finished points. A GDI+ clip is kept as the bounds of the
		/// shape it was given.
		/// </summary>
		readonly record struct Box(double X0, double Y0, double X1, double Y1)
		{
			public static Box Of(IEnumerable<Pt> pts)
			{
				var all = pts.ToList();
				return new(all.Min(p => p.X), all.Min(p => p.Y), all.Max(p => p.X), all.Max(p => p.Y));
			}
			public Box Intersect(Box o) => new(Math.Max(X0, o.X0), Math.Max(Y0, o.Y0), Math.Min(X1, o.X1), Math.Min(Y1, o.Y1));
			public Box Union(Box o) => new(Math.Min(X0, o.X0), Math.Min(Y0, o.Y0), Math.Max(X1, o.X1), Math.Max(Y1, o.Y1));
			public bool Touches(Box o, double tol) => o.X1 >= X0 - tol && o.X0 <= X1 + tol && o.Y1 >= Y0 - tol && o.Y0 <= Y1 + tol;
		}

		sealed record PlusPen(double Width, uint Argb, LineType Type);
		sealed record PlusPath(List<List<(double X, double Y)>> Figures, List<bool> Closed);
		sealed record PlusFont(double EmSize, int Unit, bool Bold);
		sealed record PlusFormat(int Align, int LineAlign);

		public void Run()
		{
			int off = 0;
			while (off + 8 <= d.Length)
			{
				uint type = U32(d, off);
				int size = (int)U32(d, off + 4);
				// A size under 8 could never move the offset forward, and a size past the end
				// cannot be read. Either one ends the scan and keeps what was read so far.
				if (size < 8 || off + size > d.Length) break;
				// A record whose fields run past the buffer throws while it is read. Only that
				// record is dropped and the scan goes on.
				try { Record(type, off, size); }
				catch (ArgumentOutOfRangeException) { }
				// EOF: nothing after it is drawing.
				if (type == 14) break;
				off += size;
			}
			// The last embedded metafile's shapes wait for a later record. At the end nothing else
			// was drawn, so they go in.
			FlushEmbedded();
		}

		void Record(uint type, int o, int size)
		{
			switch (type)
			{
				case 1: // EMR.HEADER
					int pxW = I32(d, o + 72), mmW = I32(d, o + 80);
					// Device inches per device unit from the header's device size in millimetres
					// and pixels: 1920 px over 508 mm gives 508 / 25.4 / 1920 = 1/96 inch.
					if (pxW > 0 && mmW > 0) _inchPerDevice = mmW / 25.4 / pxW;
					// Only a header of 108 bytes or more carries the device size in micrometres.
					if (size >= 108 && pxW > 0)
					{
						int umW = I32(d, o + 100); // MicrometersX
						// The micrometre width is finer than the millimetre one, so it replaces
						// the estimate above: 508000 µm over 1920 px gives 508000 / 25400 / 1920 =
						// 1/96.
						if (umW > 0) _inchPerDevice = umW / 25400.0 / pxW;
					}
					// The frame is in hundredths of a millimetre, and 2540 of them make an inch.
					// It maps an embedded metafile onto its corners.
					Frame = (I32(d, o + 24) / 2540.0, I32(d, o + 28) / 2540.0, I32(d, o + 32) / 2540.0, I32(d, o + 36) / 2540.0);
					break;

				case 70: // EMR.COMMENT: a GDI+ metafile tags itself with "EMF+" and the drawing goes behind that tag
					if (size >= 16 && U32(d, o + 12) == 0x2B464D45)
						PlusRecords(o + 16, o + 12 + (int)U32(d, o + 8));
					break;

				case 9: _s.WinExt = (I32(d, o + 8), I32(d, o + 12)); break;
				case 10: _s.WinOrg = (I32(d, o + 8), I32(d, o + 12)); break;
				case 11: _s.VpExt = (I32(d, o + 8), I32(d, o + 12)); break;
				case 12: _s.VpOrg = (I32(d, o + 8), I32(d, o + 12)); break;
				case 17: _s.MapMode = I32(d, o + 8); break;
				case 22: _s.TextAlign = U32(d, o + 8); break;
				case 24: _s.TextColor = U32(d, o + 8); break;

				case 33: _saved.Push(_s.Copy()); break;
				case 34:
					// Relative restores count back.
					int count = -I32(d, o + 8);
					// A restore of -3 pops two extra states and then takes the third, so -1 is the
					// last save. The loop keeps one state back, so a count deeper than the stack
					// still restores the oldest save.
					for (int i = 1; i < count && _saved.Count > 1; i++) _saved.Pop();
					if (_saved.Count > 0) _s = _saved.Pop();
					break;
				case 35: _s.World = ReadXform(o + 8); break;
				case 36:
					var m = ReadXform(o + 8);
					_s.World = U32(d, o + 32) switch
					{
						1 => Xform.Identity,
						2 => Xform.Multiply(m, _s.World),     // left-multiply: applied first
						3 => Xform.Multiply(_s.World, m),     // right-multiply: applied last
						4 => m,                               // replace
						_ => _s.World
					};
					break;

				case 37: Select(U32(d, o + 8)); break;
				case 38:
					_objects[U32(d, o + 8)] = MakePen(U32(d, o + 12), I32(d, o + 16), U32(d, o + 24));
					break;
				case 95:
					_objects[U32(d, o + 8)] = MakePen(U32(d, o + 28), I32(d, o + 32), U32(d, o + 40), U32(d, o + 36));
					break;
				case 39:
					_objects[U32(d, o + 8)] = new Brush(U32(d, o + 12) == 1, U32(d, o + 16));
					break;
				case 93: case 94: // hatched and pattern brushes are not filled
					_objects[U32(d, o + 8)] = new Brush(true, 0);
					break;
				case 82: // EMR.EXTCREATEFONTINDIRECTW
					int fh = I32(d, o + 12);
					// Negative is the font's own em; a positive height is the whole cell, ascent
					// and descent together, and roughly 0.87 of it is the em.
					double em = fh < 0 ? -fh : fh * 0.87;
					_objects[U32(d, o + 8)] = new Font(em == 0 ? 12 : em, I32(d, o + 20) / 10.0,
						I32(d, o + 28) >= 600);
					break;
				case 40: _objects.Remove(U32(d, o + 8)); break;

				case 27: // moveto
					_s.Current = (I32(d, o + 8), I32(d, o + 12));
					if (_path != null) StartFigure(_s.Current);
					break;
				case 54: // lineto
					LineTo([((double)I32(d, o + 8), (double)I32(d, o + 12))]);
					break;

				case 59: _path = new(); _figureClosed = new(); break; // beginpath
				case 60: _donePath = _path; _path = null; break;
				case 61: // close the figure the next line or curve starts
					if (_path is { Count: > 0 }) _figureClosed[^1] = true;
					break;
				case 68: _path = null; _donePath = null; break; // abortpath
				case 62: OutputPath(stroke: false, fill: true); break;
				case 63: OutputPath(stroke: true, fill: true); break;
				case 64: OutputPath(stroke: true, fill: false); break;

				case 85: Bezier(Points16(o + 28, I32(d, o + 24)), false); break;
				case 86: Poly(Points16(o + 28, I32(d, o + 24)), true); break;
				case 87: Poly(Points16(o + 28, I32(d, o + 24)), false); break;
				case 88: Bezier(Points16(o + 28, I32(d, o + 24)), true); break;
				case 89: LineTo(Points16(o + 28, I32(d, o + 24))); break;
				case 90: case 91: PolyPoly(o, closed: type == 91, wide: false); break;

				case 2: Bezier(Points32(o + 28, I32(d, o + 24)), false); break;
				case 3: Poly(Points32(o + 28, I32(d, o + 24)), true); break;
				case 4: Poly(Points32(o + 28, I32(d, o + 24)), false); break;
				case 5: Bezier(Points32(o + 28, I32(d, o + 24)), true); break;
				case 6: LineTo(Points32(o + 28, I32(d, o + 24))); break;
				case 7: case 8: PolyPoly(o, closed: type == 8, wide: true); break;

				case 42: Ellipse(I32(d, o + 8), I32(d, o + 12), I32(d, o + 16), I32(d, o + 20)); break;
				case 43: // rectangle
				{
					int l = I32(d, o + 8), t = I32(d, o + 12), r = I32(d, o + 16), bo = I32(d, o + 20);
					Poly([((double)l, (double)t), (r, t), (r, bo), (l, bo)], true);
					break;
				}
				case 44: // roundrect: corners ignored
				{
					int l = I32(d, o + 8), t = I32(d, o + 12), r = I32(d, o + 16), bo = I32(d, o + 20);
					Poly([((double)l, (double)t), (r, t), (r, bo), (l, bo)], true);
					break;
				}
				case 45: case 46: case 47: case 55: Arc(o, type); break;
				case 84: Text(o, wide: true); break;
				case 83: Text(o, wide: false); break;

				case 76: // BITBLT
					Picture(o, I32(d, o + 24), I32(d, o + 28), I32(d, o + 32), I32(d, o + 36),
						U32(d, o + 84), U32(d, o + 88), U32(d, o + 92), U32(d, o + 96), size);
					break;
				case 77: // STRETCHBLT
					Picture(o, I32(d, o + 24), I32(d, o + 28), I32(d, o + 32), I32(d, o + 36),
						U32(d, o + 84), U32(d, o + 88), U32(d, o + 92), U32(d, o + 96), size);
					break;
				case 81: // STRETCHDIBITS
					Picture(o, I32(d, o + 24), I32(d, o + 28), I32(d, o + 72), I32(d, o + 76),
						U32(d, o + 48), U32(d, o + 52), U32(d, o + 56), U32(d, o + 60), size);
					break;
				case 79: case 80: case 114: case 116: // PLGBLT, SETDIBITSTODEVICE, ALPHABLEND, TRANSPARENTBLT
					SkippedPictures++;
					break;

				case 14: break; // EOF
			}
		}

		void PlusRecords(int start, int end)
		{
			// A new batch of GDI+ records may draw over the last embedded metafile. Its shapes are
			// settled first, by the shape count they were queued with.
			FlushEmbedded();
			int o = start;
			while (o + 12 <= Math.Min(end, d.Length))
			{
				ushort type = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o));
				ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o + 2));
				int rec = (int)U32(d, o + 4), dataSize = (int)U32(d, o + 8);
				// The record size must cover its own 12-byte header, or the loop would not move
				// forward.
				if (rec < 12 || o + rec > d.Length) break;
				try { PlusRecord(type, flags, o + 12, dataSize); }
				catch (ArgumentOutOfRangeException) { }
				catch (ArgumentException) { }
				o += rec;
			}
		}

		Xform Combine(ushort flags, Xform m) => (flags & 0x2000) == 0
			? Xform.Multiply(m, _plusWorld)
			: Xform.Multiply(_plusWorld, m); // append bit: the new transform goes on the right

		void PlusRecord(ushort type, ushort flags, int d, int dataSize)
		{
			switch (type)
			{
				case 0x4001: // Header: the logical DPI, and whether the GDI records draw the same picture
					if (dataSize >= 16 && U32(this.d, d + 8) > 0) _plusDpi = U32(this.d, d + 8);
					// Flag bit 0 set means the GDI records also draw the picture. Only when it is
					// clear are the GDI+ drawing records turned into shapes, so nothing is drawn
					// twice.
					_plusOnly = (flags & 1) == 0;
					break;

				case 0x402A: _plusWorld = ReadXform(d); break;       // SetWorldTransform
				case 0x402B: _plusWorld = Xform.Identity; break;     // ResetWorldTransform
				case 0x402C: _plusWorld = Combine(flags, ReadXform(d)); break; // MultiplyWorldTransform
				case 0x402D: _plusWorld = Combine(flags, new(1, 0, 0, 1, F32(this.d, d), F32(this.d, d + 4))); break; // TranslateWorldTransform
				case 0x402E: _plusWorld = Combine(flags, new(F32(this.d, d), 0, 0, F32(this.d, d + 4), 0, 0)); break; // ScaleWorldTransform
				case 0x402F: // RotateWorldTransform, degrees
				{
					double rad = F32(this.d, d) * Math.PI / 180.0;
					_plusWorld = Combine(flags, new(Math.Cos(rad), Math.Sin(rad), -Math.Sin(rad), Math.Cos(rad), 0, 0));
					break;
				}
				case 0x4030: // SetPageTransform: the unit, which DPI scales by how it was spelled
				{
					// Units 3 to 6 are point, inch, document and millimetre. At 96 DPI one point
					// is 96 / 72 = 1.333 device units. Other units pass through as one.
					double perInch = (flags & 255) switch { 3 => _plusDpi / 72, 4 => _plusDpi, 5 => _plusDpi / 300, 6 => _plusDpi / 25.4, _ => 1 };
					_plusUnit = perInch * F32(this.d, d);
					break;
				}

				case 0x4025: case 0x4028:
					// Save, BeginContainerNoParams: the transform and the clip go back when
					// the matching record comes.
					_plusSaved[U32(this.d, d)] = (_plusWorld, _plusUnit, _plusClip);
					break;
				// BeginContainer keeps its state id after two rectangles, 32 bytes in; the unit is in the flags.
				case 0x4027: _plusSaved[U32(this.d, d + 32)] = (_plusWorld, _plusUnit, _plusClip); break; // BeginContainer
				case 0x4026: case 0x4029: // Restore, EndContainer
					// An id with no matching save leaves the transform and clip as they are.
					if (_plusSaved.Remove(U32(this.d, d), out var back))
						(_plusWorld, _plusUnit, _plusClip) = back;
					break;

				case 0x4031: _plusClip = null; break; // ResetClip
				case 0x4032: // SetClipRect
				{
					float l = F32(this.d, d), t = F32(this.d, d + 4), w = F32(this.d, d + 8), h = F32(this.d, d + 12);
					Clip(flags, Box.Of(new[]
					{
						PlusMap(l, t), PlusMap(l + w, t), PlusMap(l + w, t + h), PlusMap(l, t + h)
					}));
					break;
				}
				case 0x4033: // SetClipPath: the bounds of the path, not the path
				{
					if (_plusObjects.GetValueOrDefault(flags & 0xFF) is PlusPath clipPath && clipPath.Figures.Any(f => f.Count > 0))
						Clip(flags, Box.Of(clipPath.Figures.SelectMany(f => f).Select(q => PlusMap(q.X, q.Y))));
					break;
				}

				case 0x4008: PlusObject(flags, d, dataSize); break;

				case 0x401A: // DrawImage: a metafile object into a rectangle
				{
					if (!_plusMetafiles.TryGetValue(flags & 0xFF, out var image)) break;
					// The 24 bytes are a 4-byte attributes id, a 4-byte source unit and a 16-byte
					// float source rectangle.
					int r = d + 24; // past the attributes, the source unit and the source rectangle
					double x, y, w, h;
					if ((flags & 0x4000) != 0)
					{
						x = I16(this.d, r); y = I16(this.d, r + 2);
						w = I16(this.d, r + 4); h = I16(this.d, r + 6);
					}
					else
					{
						x = F32(this.d, r); y = F32(this.d, r + 4);
						w = F32(this.d, r + 8); h = F32(this.d, r + 12);
					}
					Embed(image, PlusMap(x, y), PlusMap(x + w, y), PlusMap(x, y + h));
					break;
				}
				case 0x401B: // DrawImagePoints: a metafile object onto three corners
				{
					// Relative points (flag 0x0800) are not read, so such a draw is skipped.
					if (_plusMetafiles.TryGetValue(flags & 0xFF, out var metafile) && (flags & 0x0800) == 0)
					{
						// After the 24 bytes of DrawImage comes a 4-byte point count; the three
						// corners follow.
						int o = d + 28; // past the attributes, the source unit, the source rectangle and the count
						var p = new (double X, double Y)[3];
						for (int i = 0; i < 3; i++)
						{
							var (px, py) = (flags & 0x4000) != 0
								? (I16(this.d, o + i * 4), I16(this.d, o + i * 4 + 2))
								: (F32(this.d, o + i * 8), F32(this.d, o + i * 8 + 4));
							p[i] = (px, py);
						}
						Embed(metafile, PlusMap(p[0].X, p[0].Y), PlusMap(p[1].X, p[1].Y), PlusMap(p[2].X, p[2].Y));
					}
					break;
				}

				case 0x400D: // DrawLines
				{
					if (!_plusOnly) break;
					var pts = PlusPoints(flags, d + 4, (int)U32(this.d, d));
					PlusStroke(flags & 0xFF, pts, closed: (flags & 0x2000) != 0);
					break;
				}
				case 0x4019: // DrawBeziers
				{
					if (!_plusOnly) break;
					var pts = PlusPoints(flags, d + 4, (int)U32(this.d, d));
					PlusStroke(flags & 0xFF, Flatten(pts), closed: false);
					break;
				}
				case 0x400C: // FillPolygon
				{
					if (!_plusOnly) break;
					PlusFill(flags, U32(this.d, d), PlusPoints(flags, d + 8, (int)U32(this.d, d + 4)));
					break;
				}
				case 0x4015: // DrawPath: each figure, stroked by the pen
				{
					if (!_plusOnly) break;
					if (_plusObjects.GetValueOrDefault(flags & 0xFF) is not PlusPath pp) break;
					for (int i = 0; i < pp.Figures.Count; i++)
						PlusStroke((int)U32(this.d, d), pp.Figures[i], pp.Closed[i]);
					break;
				}
				case 0x4014: // FillPath: the figures one by one
				{
					if (!_plusOnly) break;
					if (_plusObjects.GetValueOrDefault(flags & 0xFF) is not PlusPath fp) break;
					foreach (var fig in fp.Figures)
						PlusFill((ushort)(flags & 0x8000), U32(this.d, d), fig);
					break;
				}
				case 0x400B: // DrawRects: one pen for all of them
				{
					if (!_plusOnly) break;
					foreach (var rect in PlusRects(flags, d + 4, (int)U32(this.d, d)))
						PlusStroke(flags & 0xFF, rect, closed: true);
					break;
				}
				case 0x400A: // FillRects: the same, with the brush before them
				{
					if (!_plusOnly) break;
					foreach (var rect in PlusRects(flags, d + 8, (int)U32(this.d, d + 4)))
						PlusFill(flags, U32(this.d, d), rect);
					break;
				}
				case 0x400F: // DrawEllipse
				{
					if (!_plusOnly) break;
					foreach (var rect in PlusRects(flags, d, 1))
						PlusStroke(flags & 0xFF, EllipseIn(rect), closed: true);
					break;
				}
				case 0x400E: // FillEllipse
				{
					if (!_plusOnly) break;
					foreach (var rect in PlusRects(flags, d + 4, 1))
						PlusFill(flags, U32(this.d, d), EllipseIn(rect));
					break;
				}

				case 0x401C: // DrawString
				{
					if (!_plusOnly) break;
					PlusString(flags, d);
					break;
				}
				case 0x4036: // DrawDriverString
				{
					if (!_plusOnly) break;
					PlusDriverString(flags, d);
					break;
				}
			}
		}

		void Clip(ushort flags, Box box)
		{
			int combine = (flags >> 8) & 15;
			// Replace, intersect and union are kept as boxes; the other combines leave
			// the clip as it was.
			_plusClip = combine switch
			{
				1 => _plusClip is { } c1 ? c1.Intersect(box) : box,
				2 => _plusClip is { } c2 ? c2.Union(box) : box,
				3 or 4 or 5 => _plusClip,
				_ => box, // REPLACE
			};
		}

		Pt PlusMap(double x, double y)
		{
			var (wx, wy) = _plusWorld.Apply(x, y);
			// Device units go to inches, and y is negated so the plan's y points up.
			return new(wx * _plusUnit * _inchPerDevice, -wy * _plusUnit * _inchPerDevice);
		}

		void PlusObject(ushort flags, int d, int dataSize)
		{
			int id = flags & 0xFF, type = (flags >> 8) & 0x7F;
			byte[] object_;
			if ((flags & 0x8000) != 0)
			{
				// An object spread over several records: the total size comes first in
				// each, and the object is made once all of it is in.
				uint total = U32(this.d, d);
				// The total is fixed by the first chunk. Each chunk after the first carries it
				// too, and it is only read again for the next object with this id.
				if (!_plusChunks.TryGetValue(id, out var c)) c = (new(), total);
				c.Data.AddRange(this.d.AsSpan(d + 4, dataSize - 4).ToArray());
				// The object is built only once all its bytes are in. Until then the partial data
				// stays under its id.
				if (c.Data.Count < total) { _plusChunks[id] = c; return; }
				_plusChunks.Remove(id);
				object_ = c.Data.ToArray();
			}
			else if (_plusChunks.Remove(id, out var c))
			{
				c.Data.AddRange(this.d.AsSpan(d, dataSize).ToArray());
				object_ = c.Data.ToArray();
			}
			else object_ = this.d.AsSpan(d, dataSize).ToArray();
			// A new object under an id replaces whatever that id held before, whatever its kind.
			_plusMetafiles.Remove(id);
			_plusObjects.Remove(id);
			try
			{
				switch (type)
				{
					case 1: // brush, kept as one colour
						_plusObjects[id] = ReadPlusBrushColor(object_, 0);
						break;
					case 2: _plusObjects[id] = ReadPlusPen(object_); break;
					case 3:
						_plusObjects[id] = ReadPlusPath(object_);
						break;
					case 6: // EMPLUSFONT
						float em = BinaryPrimitives.ReadSingleLittleEndian(object_.AsSpan(4));
						int unit = BinaryPrimitives.ReadInt32LittleEndian(object_.AsSpan(8));
						int fs = BinaryPrimitives.ReadInt32LittleEndian(object_.AsSpan(12));
						_plusObjects[id] = new PlusFont(em, unit, (fs & 1) != 0);
						break;
					case 7: // EMPLUSSTRINGFORMAT
						_plusObjects[id] = new PlusFormat(
							BinaryPrimitives.ReadInt32LittleEndian(object_.AsSpan(12)),
							BinaryPrimitives.ReadInt32LittleEndian(object_.AsSpan(16)));
						break;
					default:
						// An image that holds a metafile: its type and size, then the
						// metafile itself, kept for the image records that draw it.
						if (type != 5 || object_.Length < 16) break;
						if (BinaryPrimitives.ReadUInt32LittleEndian(object_.AsSpan(4)) != 2) break;
						uint mfType = BinaryPrimitives.ReadUInt32LittleEndian(object_.AsSpan(8));
						int mfSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(object_.AsSpan(12));
						// Types 3 to 5 are EMF kinds; the declared size must fit inside the
						// object.
						if (mfType is < 3 or > 5 || 16 + mfSize > object_.Length) break;
						_plusMetafiles[id] = object_.AsSpan(16, mfSize).ToArray();
						break;
				}
			}
			catch (ArgumentException) { } // a truncated object
		}

		static uint ReadPlusBrushColor(byte[] data, int o)
		{
			return BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(o + 4)) switch
			{
				0 => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(o + 8)),  // solid: one ARGB
				1 => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(o + 12)), // hatch: the foreground
				_ => 0xFF808080u // texture and gradients: a mid grey
			};
		}

		/// <summary>
		/// EMPLUSPEN: the pen's flags and width, then the optional fields the flags gate, in
		/// order, and the brush after them. Only the dash style is kept of the options.
		/// </summary>
		static PlusPen ReadPlusPen(byte[] data)
		{
			int o = 8;
			uint optional = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(o));
			float width = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(o + 8));
			o += 12;
			if ((optional & 1) != 0) o += 24; // transform
			for (uint bit = 2; bit <= 128; bit <<= 1)
				if ((optional & bit) != 0) o += 4; // caps, join, miter, dash style, dash cap

			var type = LineType.Continuous;
			if ((optional & 32) != 0)
			{
				// The dash style is the field before any dash cap (128) and dash offset (64), so
				// it is found by stepping back from the end of the gated fields.
				int dash = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(o - ((optional & 128) != 0 ? 4 : 0) - ((optional & 64) != 0 ? 4 : 0) - 4));
				type = dash switch { 1 => LineType.Dashed, 2 => LineType.Dotted, 3 => LineType.Center, 4 => LineType.Phantom, 5 => LineType.Dashed, _ => LineType.Continuous };
			}
			if ((optional & 256) != 0)
			{
				// A custom dash pattern is drawn as a dash.
				int cnt = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(o));
				// A custom pattern of 3 lengths takes 4 + 3 × 4 = 16 bytes.
				o += 4 + cnt * 4;
				if (type == LineType.Continuous) type = LineType.Dashed;
			}
			if ((optional & 512) != 0) o += 4;
			if ((optional & 1024) != 0) { int n = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(o)); o += 4 + n * 4; }
			if ((optional & 2048) != 0) { int n = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(o)); o += 4 + n; }
			if ((optional & 4096) != 0) { int n = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(o)); o += 4 + n; }
			return new(width, ReadPlusBrushColor(data, o), type);
		}

		/// <summary>
		/// EMPLUSPATH: the points, then one type byte for each; beziers are flattened and
		/// each figure remembers whether it closes.
		/// </summary>
		static PlusPath ReadPlusPath(byte[] data)
		{
			int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4));
			uint flags = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8));
			// Relative points are refused. The thrown ArgumentException drops the object in
			// PlusObject's catch.
			if ((flags & 0x1000) != 0) throw new ArgumentException("relative path points");
			// Each point takes 4 or 8 bytes plus one type byte, so count × 5 or count × 9 bytes
			// must fit after the 12-byte header.
			if (count < 0 || (long)count * ((flags & 0x4000) != 0 ? 5 : 9) > data.Length - 12)
				throw new ArgumentException("truncated path");
			int p = 12;
			// The points and then the type bytes are two tables, one after the other.
			var pts = new (double X, double Y)[count];
			for (int i = 0; i < count; i++)
			{
				if ((flags & 0x4000) != 0)
				{
					pts[i] = (BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(p)),
						BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(p + 2)));
					p += 4;
				}
				else
				{
					pts[i] = (BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(p)),
						BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(p + 4)));
					p += 8;
				}
			}
			var figures = new List<List<(double X, double Y)>>();
			var closed = new List<bool>();
			List<(double X, double Y)>? cur = null;
			for (int i = 0; i < count; i++)
			{
				byte t = data[p + i];
				switch (t & 0x07)
				{
					// Type 0 starts a figure. Lines and curves before any start have no figure to
					// join and are dropped.
					case 0x00: cur = new() { pts[i] }; figures.Add(cur); closed.Add(false); break;
					case 0x03: // bezier: two controls and an end
						if (cur is not null && i + 2 < count)
						{
							var a = cur[^1];
							var b = pts[i]; var c = pts[i + 1]; var dd = pts[i + 2];
							for (int s = 1; s <= 8; s++)
							{
								double f = s / 8.0, q = 1 - f;
								cur.Add((q * q * q * a.X + 3 * q * q * f * b.X + 3 * q * f * f * c.X + f * f * f * dd.X,
										 q * q * q * a.Y + 3 * q * q * f * b.Y + 3 * q * f * f * c.Y + f * f * f * dd.Y));
							}
							// The close flag of a bezier sits on its end point, two type bytes on.
							t = data[p + i + 2]; i += 2;
						}
						break;
					default: cur?.Add(pts[i]); break; // 0x01 line
				}
				// Bit 0x80 closes the figure that is open now.
				if ((t & 0x80) != 0 && closed.Count > 0) closed[^1] = true;
			}
			return new(figures, closed);
		}

		List<(double X, double Y)> PlusPoints(ushort flags, int o, int count)
		{
			// An empty list has under two points, so the draw is ignored.
			if ((flags & 0x0800) != 0) return new(); // relative points are not read
			// Sizes are compared in long so a huge count cannot overflow past the check.
			if (count < 0 || (long)count * ((flags & 0x4000) != 0 ? 4 : 8) > d.Length - (long)o)
				throw new ArgumentOutOfRangeException(nameof(count));
			var pts = new List<(double X, double Y)>(count);
			for (int i = 0; i < count; i++)
				pts.Add((flags & 0x4000) != 0
					? (I16(d, o + i * 4), I16(d, o + i * 4 + 2))
					: (F32(d, o + i * 8), F32(d, o + i * 8 + 4)));
			return pts;
		}

		List<List<(double X, double Y)>> PlusRects(ushort flags, int o, int count)
		{
			var list = new List<List<(double X, double Y)>>();
			for (int i = 0; i < count; i++)
			{
				double x, y, w, h;
				if ((flags & 0x4000) != 0)
				{
					x = I16(d, o + i * 8); y = I16(d, o + i * 8 + 2);
					w = I16(d, o + i * 8 + 4); h = I16(d, o + i * 8 + 6);
				}
				else
				{
					x = F32(d, o + i * 16); y = F32(d, o + i * 16 + 4);
					w = F32(d, o + i * 16 + 8); h = F32(d, o + i * 16 + 12);
				}
				list.Add(new() { (x, y), (x + w, y), (x + w, y + h), (x, y + h) });
			}
			return list;
		}

		static List<(double X, double Y)> EllipseIn(List<(double X, double Y)> rect)
		{
			var (l, t) = rect[0];
			var (r, bo) = rect[2];
			double cx = (l + r) / 2, cy = (t + bo) / 2, rx = Math.Abs(r - l) / 2, ry = Math.Abs(bo - t) / 2;
			// 48 points, 7.5 degrees apart, round the ellipse.
			return Enumerable.Range(0, 48).Select(i => (cx + rx * Math.Cos(i * Math.PI / 24),
				cy + ry * Math.Sin(i * Math.PI / 24))).ToList();
		}

		/// <summary>
		/// A run of cubic beziers, the start and then two controls and an end for each,
		/// flattened to short segments.
		/// </summary>
		static List<(double X, double Y)> Flatten(List<(double X, double Y)> pts)
		{
			// Under four points there is no whole cubic, so the points are kept as they are.
			if (pts.Count < 4) return pts;
			var outL = new List<(double X, double Y)> { pts[0] };
			for (int i = 1; i + 2 < pts.Count; i += 3)
			{
				var cur = outL[^1];
				var b = pts[i]; var c = pts[i + 1]; var dd = pts[i + 2];
				for (int s = 1; s <= 8; s++)
				{
					double f = s / 8.0, q = 1 - f;
					outL.Add((q * q * q * cur.X + 3 * q * q * f * b.X + 3 * q * f * f * c.X + f * f * f * dd.X,
							  q * q * q * cur.Y + 3 * q * q * f * b.Y + 3 * q * f * f * c.Y + f * f * f * dd.Y));
				}
			}
			return outL;
		}

		/// <summary>GDI+ colours are ARGB, with red in the third byte.</summary>
		static string ArgbHex(uint argb) => $"#{(argb >> 16) & 255:X2}{(argb >> 8) & 255:X2}{argb & 255:X2}";

		double PlusScale()
		{
			var p0 = PlusMap(0, 0);
			// The mean length a unit vector maps to, so a pen width follows the transform's scale.
			return (Pt.Distance(p0, PlusMap(1, 0)) + Pt.Distance(p0, PlusMap(0, 1))) / 2;
		}

		void PlusStroke(int penId, List<(double X, double Y)> pts, bool closed)
		{
			if (pts.Count < 2
				|| _plusObjects.GetValueOrDefault(penId) is not PlusPen pen
				|| pen.Argb >> 24 == 0) return;
			var mapped = Clean(pts.Select(p => PlusMap(p.X, p.Y)), closed);
			if (mapped.Count < 2) return;
			string hex = ArgbHex(pen.Argb);
			double lw = pen.Width * PlusScale();
			Shapes.Add(new CadEntity
			{
				Kind = mapped.Count == 2 && !closed ? CadKind.Line : CadKind.Polyline,
				Layer = "E-SEC-ANNO",
				Points = mapped,
				Closed = closed && mapped.Count > 2,
				Color = hex == "#000000" ? "" : hex,
				LineType = pen.Type,
				LineWeight = lw < 0.004 ? 0.005 : Math.Round(lw, 4)
			});
		}

		void PlusFill(ushort flags, uint brush, List<(double X, double Y)> pts)
		{
			uint color = (flags & 0x8000) == 0
				? (_plusObjects.GetValueOrDefault((int)brush) is uint b ? b : 0) // a brush object
				: brush;                                                         // a solid by value
			// Transparent and pure white fills are dropped, the same rule as for GDI fills.
			if (color >> 24 == 0 || (color & 0xFFFFFF) == 0xFFFFFF || pts.Count < 3) return;
			var mapped = Clean(pts.Select(p => PlusMap(p.X, p.Y)), closed: true);
			if (mapped.Count < 3) return;
			string hex = ArgbHex(color);
			Shapes.Add(new CadEntity
			{
				Kind = CadKind.Polyline,
				Layer = "E-SEC-ANNO",
				Points = mapped,
				Closed = true,
				Color = hex == "#000000" ? "" : hex,
				Filled = true,
				FillColor = hex,
				LineWeight = 0.003
			});
		}

		static List<Pt> Clean(IEnumerable<Pt> pts, bool closed)
		{
			var kept = new List<Pt>();
			foreach (var p in pts)
			{
				// Points within 1e-5 of the one before are merged, so zero-length segments do not
				// reach the plan.
				if (kept.Count == 0 || Pt.Distance(kept[^1], p) > 1e-5) kept.Add(p);
			}
			// A closing point equal to the first is dropped, since Closed already joins them.
			if (closed && kept.Count > 2 && Pt.Distance(kept[0], kept[^1]) < 1e-5) kept.RemoveAt(kept.Count - 1);
			return kept;
		}

		/// <summary>A font's em size in page units, from the unit the font was given in.</summary>
		double PlusEm(PlusFont f) => f.Unit switch
		{
			3 => f.EmSize * _plusDpi / 72 / _plusUnit, // point
			4 => f.EmSize * _plusDpi / _plusUnit,      // inch
			5 => f.EmSize * _plusDpi / 300 / _plusUnit, // document
			6 => f.EmSize * _plusDpi / 25.4 / _plusUnit, // millimetre
			_ => f.EmSize // world, pixel
		};

		void PlusText(string text, double x, double y, PlusFont font, uint argb, TextAnchor anchor)
		{
			if (text.Trim().Length == 0 || argb >> 24 == 0) return;
			double em = PlusEm(font);
			var origin = PlusMap(x, y);
			// The reading direction and the height, both through the world transform.
			var along = PlusMap(x + 100, y) - origin;
			// The em is measured upward, against page y, which runs down.
			var up = PlusMap(x, y - em) - origin;
			if (up.Length <= 0 || along.Length <= 0) return;
			double angle = Math.Atan2(along.Y, along.X) * 180 / Math.PI;
			if (Math.Abs(angle) < 0.01) angle = 0;
			string hex = ArgbHex(argb);
			Shapes.Add(new CadEntity
			{
				Kind = CadKind.Text,
				Layer = "E-SEC-ANNO",
				Points = new() { origin },
				Text = text,
				TextHeight = Math.Round(up.Length / 1.38, 4),
				Rotation = Math.Round((angle + 360) % 360, 2),
				Anchor = anchor,
				Bold = font.Bold,
				Color = hex == "#000000" ? "" : hex
			});
		}

		void PlusString(ushort flags, int d)
		{
			if (_plusObjects.GetValueOrDefault(flags & 0xFF) is not PlusFont font) return;
			uint brush = BinaryPrimitives.ReadUInt32LittleEndian(this.d.AsSpan(d));
			uint argb = (flags & 0x8000) == 0
				? (_plusObjects.GetValueOrDefault((int)brush) is uint b ? b : 0xFF000000)
				: brush;
			var format = _plusObjects.GetValueOrDefault((int)U32(this.d, d + 4)) as PlusFormat;
			int length = (int)U32(this.d, d + 8);
			float rx = fl(d + 12), ry = fl(d + 16), rw = fl(d + 20), rh = fl(d + 24);
			var lines = System.Text.Encoding.Unicode.GetString(this.d, d + 28, length * 2)
				.ReplaceLineEndings("\n").Split('\n');
			double em = PlusEm(font), step = em * 1.15;
			int align = format?.Align ?? 0; // 0 near, 1 center, 2 far
			// The x is the left edge, the middle or the right edge of the layout rectangle, to
			// match the anchor.
			double x = align == 1 ? rx + rw / 2 : align == 2 ? rx + rw : rx;
			var anchor = align switch { 1 => TextAnchor.BottomCenter, 2 => TextAnchor.BottomRight, _ => TextAnchor.BottomLeft };
			// Each line steps down 1.15 em, so three lines at em 10 fill 34.5 units.
			double block = lines.Length * step;
			double top = (format?.LineAlign ?? 0) switch
			{
				1 => ry + (rh - block) / 2, // center
				2 => ry + rh - block,       // far
				_ => ry
			};
			for (int i = 0; i < lines.Length; i++)
				PlusText(lines[i], x, top + i * step + em * 0.905, font, argb, anchor); // 0.905: ascent share of the cell

			float fl(int q) => BinaryPrimitives.ReadSingleLittleEndian(this.d.AsSpan(q));
		}

		void PlusDriverString(ushort flags, int d)
		{
			if (_plusObjects.GetValueOrDefault(flags & 0xFF) is not PlusFont font) return;
			uint brush = BinaryPrimitives.ReadUInt32LittleEndian(this.d.AsSpan(d));
			uint argb = (flags & 0x8000) == 0
				? (_plusObjects.GetValueOrDefault((int)brush) is uint b ? b : 0xFF000000)
				: brush;
			uint opts = U32(this.d, d + 4);
			int n = (int)U32(this.d, d + 12);
			// Option bit 1 marks the glyphs as character codes. Without it they are glyph indices
			// and cannot be read as text.
			if ((opts & 1) == 0 || n == 0) return; // glyph indices rather than characters: no text to read
			string s = System.Text.Encoding.Unicode.GetString(this.d, d + 16, n * 2);
			int posAt = d + 16 + n * 2;
			// Only the first glyph's position is read; the whole string is placed there.
			PlusText(s, fl(this.d, posAt), fl(this.d, posAt + 4), font, argb, TextAnchor.BottomLeft);

			static float fl(byte[] b, int p) => BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(p));
		}

		/// <summary>
		/// Reads a metafile held in a GDI+ image object and places its shapes on the three
		/// corners the image was drawn to, keeping only what touches the current clip. The
		/// shapes wait in <see cref="_pendingEmbedded"/> until <see cref="FlushEmbedded"/>.
		/// </summary>
		void Embed(byte[] metafile, Pt ul, Pt ur, Pt ll)
		{
			// Stops metafiles that embed each other from nesting without end.
			if (_depth >= MaxNesting) return;
			if (metafile.Length < 88 || BinaryPrimitives.ReadUInt32LittleEndian(metafile.AsSpan(40)) != 0x464D4520) return;
			var sub = new Reader(metafile) { _depth = _depth + 1 };
			sub.Run();
			if (sub.Shapes.Count == 0) return;
			var (gl, gt, gr, gb) = sub.Frame;
			// An empty frame would divide by zero in Place.
			if (gr - gl < 1e-6 || gb - gt < 1e-6) return;
			var ux = ur - ul;
			var uy = ll - ul;
			// The area of the target parallelogram over the frame's area, square-rooted, gives one
			// length scale for text heights and pen widths.
			double scale = Math.Sqrt(Math.Abs(ux.X * uy.Y - ux.Y * uy.X) / ((gr - gl) * (gb - gt)));
			double rot = Math.Atan2(ux.Y, ux.X) * 180 / Math.PI;
			var kept = new List<CadEntity>();
			var clip = _plusClip;
			foreach (var shape in sub.Shapes)
			{
				shape.Points = shape.Points.Select(Place).ToList();
				// Shapes wholly outside the clip bounds, by more than 0.01, are dropped. The clip
				// is a box, so shapes outside the clip shape but inside its bounds stay.
				if (clip is { } box && shape.Points.Count > 0 && !box.Touches(Box.Of(shape.Points), 0.01)) continue;
				shape.TextHeight = Math.Round(shape.TextHeight * scale, 4);
				if (shape.LineWeight > 0) shape.LineWeight = Math.Max(0.003, Math.Round(shape.LineWeight * scale, 4));
				if (shape.Kind == CadKind.Text) shape.Rotation = Math.Round((shape.Rotation + rot + 360) % 360, 2);
				if (shape.Kind == CadKind.Image)
				{
					// The picture key is renumbered in the outer dictionary so it does not clash
					// with this metafile's own keys.
					string key = $"pic{Pictures.Count + 1}";
					Pictures[key] = sub.Pictures[shape.Text];
					shape.Text = key;
					shape.Points = new()
					{
						new(shape.Points.Min(q => q.X), shape.Points.Min(q => q.Y)),
						new(shape.Points.Max(q => q.X), shape.Points.Max(q => q.Y))
					};
				}
				kept.Add(shape);
			}
			SkippedPictures += sub.SkippedPictures;
			FlushEmbedded();
			// The count at queue time lets FlushEmbedded tell whether anything was drawn since.
			_pendingEmbedded = (kept, Shapes.Count);

			// From the embedded metafile's frame to the corners it was drawn on.
			Pt Place(Pt p) => ul + (ur - ul) * ((p.X - gl) / (gr - gl)) + (ll - ul) * ((-gt - p.Y) / (gb - gt));
		}

		/// <summary>
		/// Adds the shapes of the last embedded metafile, unless something else was drawn
		/// after it.
		/// </summary>
		void FlushEmbedded()
		{
			if (_pendingEmbedded is not { } pending) return;
			_pendingEmbedded = null;
			// Shapes drawn after the image mean the GDI+ records drew it again in their own right,
			// so the queued copy is thrown away.
			if (Shapes.Count == pending.Before) Shapes.AddRange(pending.Kept);
		}

		Xform ReadXform(int o) => new(F32(d, o), F32(d, o + 4), F32(d, o + 8), F32(d, o + 12), F32(d, o + 16), F32(d, o + 20));

		void Select(uint handle)
		{
			// The high bit marks a stock object. Its low bits pick a built-in brush or pen.
			if ((handle & 0x80000000) != 0)
			{
				switch (handle & 0x7FFFFFFF)
				{
					case 0: _s.Brush = new(false, 0xFFFFFF); break; // white brush
					case 1: _s.Brush = new(false, 0xC0C0C0); break;
					case 2: _s.Brush = new(false, 0x808080); break;
					case 3: _s.Brush = new(false, 0x404040); break;
					case 4: _s.Brush = new(false, 0x000000); break;
					case 5: _s.Brush = new(true, 0); break;        // null brush
					case 6: _s.Pen = new(false, 0, 0xFFFFFF, LineType.Continuous); break;
					case 7: _s.Pen = new(false, 0, 0x000000, LineType.Continuous); break;
					case 8: _s.Pen = new(true, 0, 0, LineType.Continuous); break; // null pen
				}
				return;
			}
			// A handle deleted or never made selects nothing and leaves the state as it was.
			var obj = _objects.GetValueOrDefault(handle);
			switch (obj)
			{
				case Pen p: _s.Pen = p; break;
				case Brush b: _s.Brush = b; break;
				case Font f: _s.Font = f; break;
			}
		}

		static Pen MakePen(uint style, int width, uint color, uint brushStyle = 0)
		{
			var lt = (style & 0xF) switch { 1 => LineType.Dashed, 2 => LineType.Dotted, 3 => LineType.Center, 4 => LineType.Phantom, _ => LineType.Continuous };
			// Pen style 5 is PS_NULL, and brush style 1 on an extended pen is a hollow brush. Both
			// draw no line.
			return new((style & 0xF) == 5 || brushStyle == 1, Math.Abs(width), color, lt);
		}

		Pt Map(double x, double y)
		{
			var (wx, wy) = _s.World.Apply(x, y);
			var (dx, dy) = PageToDevice(wx, wy);
			return new(dx * _inchPerDevice, -dy * _inchPerDevice);
		}

		(double X, double Y) PageToDevice(double x, double y)
		{
			double sx, sy;
			switch (_s.MapMode)
			{
				case 7: case 8:
					sx = _s.WinExt.X == 0 ? 1 : _s.VpExt.X / _s.WinExt.X;
					sy = _s.WinExt.Y == 0 ? 1 : _s.VpExt.Y / _s.WinExt.Y;
					// Isotropic mode keeps both axes at the smaller scale so circles stay round,
					// while each axis keeps its sign.
					if (_s.MapMode == 7) { double k = Math.Min(Math.Abs(sx), Math.Abs(sy)); sx = Math.Sign(sx) * k; sy = Math.Sign(sy) * k; }
					break;
				case 2: sx = 0.1 / 25.4 / _inchPerDevice; sy = -sx; break;  // LOMETRIC: tenths of a mm, y up
				case 3: sx = 0.01 / 25.4 / _inchPerDevice; sy = -sx; break; // HIMETRIC
				case 4: sx = 0.01 / _inchPerDevice; sy = -sx; break;        // LOENGLISH
				case 5: sx = 0.001 / _inchPerDevice; sy = -sx; break;       // HIENGLISH
				case 6: sx = 1.0 / 1440 / _inchPerDevice; sy = -sx; break;  // TWIPS
				default: sx = 1; sy = 1; break;
			}
			// Logical coordinates lose the window origin, scale, then gain the viewport origin.
			return ((x - _s.WinOrg.X) * sx + _s.VpOrg.X, (y - _s.WinOrg.Y) * sy + _s.VpOrg.Y);
		}

		double MapLength(double len)
		{
			// Average of the two axes: under a world transform the pen's round nib becomes
			// an ellipse, and one width has to stand for both.
			var a = Map(0, 0);
			var b = Map(len, 0);
			var c = Map(0, len);
			return (Pt.Distance(a, b) + Pt.Distance(a, c)) / 2;
		}

		List<(double X, double Y)> Points16(int o, int count)
		{
			if (count < 0 || (long)count * 4 > d.Length - (long)o)
				throw new ArgumentOutOfRangeException(nameof(count));
			var pts = new List<(double, double)>(count);
			for (int i = 0; i < count; i++) pts.Add((I16(d, o + i * 4), I16(d, o + i * 4 + 2)));
			return pts;
		}

		List<(double X, double Y)> Points32(int o, int count)
		{
			if (count < 0 || (long)count * 8 > d.Length - (long)o)
				throw new ArgumentOutOfRangeException(nameof(count));
			var pts = new List<(double, double)>(count);
			for (int i = 0; i < count; i++) pts.Add((I32(d, o + i * 8), I32(d, o + i * 8 + 4)));
			return pts;
		}

		void StartFigure((double X, double Y) at)
		{
			_path!.Add(new() { Map(at.X, at.Y) });
			_figureClosed.Add(false);
		}

		void LineTo(List<(double X, double Y)> pts)
		{
			if (pts.Count == 0) return;
			if (_path != null)
			{
				// After a close, the next line starts a new figure at the current point.
				if (_path.Count == 0 || _figureClosed[^1]) StartFigure(_s.Current);
				_path[^1].AddRange(pts.Select(p => Map(p.X, p.Y)));
			}
			else
			{
				var kept = new List<Pt> { Map(_s.Current.X, _s.Current.Y) };
				kept.AddRange(pts.Select(p => Map(p.X, p.Y)));
				Emit(kept, false, true, false);
			}
			_s.Current = pts[^1];
		}

		void Poly(List<(double X, double Y)> pts, bool closed)
		{
			if (pts.Count < 2) return;
			var mapped = pts.Select(p => Map(p.X, p.Y)).ToList();
			if (_path != null)
			{
				_path.Add(mapped);
				_figureClosed.Add(closed);
				return;
			}
			Emit(mapped, closed, true, closed);
		}

		void PolyPoly(int o, bool closed, bool wide)
		{
			int n = I32(d, o + 24);
			// The counts table starts at 32; the points follow all n counts.
			int p = o + 32 + n * 4;
			for (int i = 0; i < n; i++)
			{
				int k = I32(d, o + 32 + i * 4);
				Poly(wide ? Points32(p, k) : Points16(p, k), closed);
				p += k * (wide ? 8 : 4);
			}
		}

		/// <summary>
		/// Cubic runs where every group of three points after the current one is two
		/// controls and an end. Connected means the segment starts where we are; the
		/// standalone records start a figure instead.
		/// </summary>
		void Bezier(List<(double X, double Y)> pts, bool connected)
		{
			// The standalone form's first point is its start and counts as no control.
			var cur = connected ? _s.Current : (pts.Count > 0 ? pts[0] : default);
			var curve = connected ? pts : pts.Skip(1).ToList();
			var flat = new List<(double X, double Y)>();
			var from = cur;
			for (int i = 0; i + 2 < curve.Count; i += 3)
			{
				var b = curve[i]; var c = curve[i + 1]; var end = curve[i + 2];
				for (int s = 1; s <= 8; s++)
				{
					double f = s / 8.0, q = 1 - f;
					flat.Add((q * q * q * from.X + 3 * q * q * f * b.X + 3 * q * f * f * c.X + f * f * f * end.X,
							  q * q * q * from.Y + 3 * q * q * f * b.Y + 3 * q * f * f * c.Y + f * f * f * end.Y));
				}
				from = end;
			}
			if (connected)
			{
				LineTo(flat);
				return;
			}
			if (_path != null)
			{
				StartFigure(cur);
				_path[^1].AddRange(flat.Select(p => Map(p.X, p.Y)));
				_s.Current = from;
				return;
			}
			var kept = new List<(double X, double Y)>(1 + flat.Count) { cur };
			kept.AddRange(flat);
			Poly(kept, false);
		}

		void Ellipse(int l, int t, int r, int bo)
		{
			var pts = Enumerable.Range(0, 48).Select(i =>
			{
				double a = i * Math.PI / 24;
				return ((l + r) / 2.0 + Math.Abs(r - l) / 2.0 * Math.Cos(a),
					(t + bo) / 2.0 + Math.Abs(bo - t) / 2.0 * Math.Sin(a));
			}).ToList();
			Poly(pts, true);
		}

		void Arc(int o, uint type)
		{
			int l = I32(d, o + 8), t = I32(d, o + 12), r = I32(d, o + 16), bo = I32(d, o + 20);
			int sx = I32(d, o + 24), sy = I32(d, o + 28), ex = I32(d, o + 32), ey = I32(d, o + 36);
			double cx = (l + r) / 2.0, cy = (t + bo) / 2.0, rx = Math.Abs(r - l) / 2.0, ry = Math.Abs(bo - t) / 2.0;
			double a0 = Math.Atan2(sy - cy, sx - cx), a1 = Math.Atan2(ey - cy, ex - cx);
			// Counter-clockwise on the screen is decreasing angle in these coordinates.
			while (a1 >= a0) a1 -= 2 * Math.PI;
			// About one step per 7.5 degrees, never fewer than 4.
			int steps = Math.Max(4, (int)((a0 - a1) / (Math.PI / 24)));
			var pts = Enumerable.Range(0, steps + 1).Select(i =>
			{
				double a = a0 + (a1 - a0) * i / steps;
				return (cx + rx * Math.Cos(a), cy + ry * Math.Sin(a));
			}).ToList();
			if (type == 55) { LineTo(pts); return; }
			// Type 47, the pie, closes through the centre.
			if (type == 47) pts.Add((cx, cy));
			Poly(pts, type != 45);
		}

		void OutputPath(bool stroke, bool fill)
		{
			var figures = _donePath ?? new();
			for (int i = 0; i < figures.Count; i++)
				if (figures[i].Count >= 2) // a lone moveto means nothing
					Emit(figures[i], _figureClosed.ElementAtOrDefault(i) || fill, stroke, fill);
			_donePath = null;
		}

		void Emit(List<Pt> pts, bool closed, bool stroke, bool fill)
		{
			// White fills are left out: a page or a background is not a material.
			bool stroked = stroke && !_s.Pen.Null;
			uint? fillc = fill && !_s.Brush.Null ? _s.Brush.Color & 0xFFFFFF : null;
			if (fillc == 0xFFFFFF) fillc = null;
			if (!stroked && fillc is null) return;
			var kept = new List<Pt>();
			foreach (var p in pts)
			{
				if (kept.Count == 0 || Pt.Distance(kept[^1], p) > 1e-5) kept.Add(p);
			}
			if (closed && kept.Count > 2 && Pt.Distance(kept[0], kept[^1]) < 1e-5) kept.RemoveAt(kept.Count - 1);
			if (kept.Count < 2) return;
			// The stroke colour wins when there is one; a fill with no stroke is drawn in its fill
			// colour.
			string hex = stroked ? Hex(_s.Pen.Color) : Hex(fillc!.Value);
			var line = new CadEntity
			{
				Kind = kept.Count == 2 && !closed ? CadKind.Line : CadKind.Polyline,
				Layer = "E-SEC-ANNO",
				Points = kept,
				Closed = closed && kept.Count > 2,
				Color = hex == "#000000" ? "" : hex,
				LineType = stroked ? _s.Pen.Type : LineType.Continuous
			};
			if (stroked)
			{
				double lw = MapLength(_s.Pen.Width);
				line.LineWeight = lw < 0.004 ? 0.005 : Math.Round(lw, 4);
			}
			// Only a closed shape can take a fill.
			if (fillc is uint fc && line.Closed) { line.Filled = true; line.FillColor = Hex(fc); }
			Shapes.Add(line);
		}

		/// <summary>
		/// Keeps a bitmap record's DIB as a BMP file in <see cref="Pictures"/> and adds a
		/// raster shape over the rectangle it was drawn to.
		/// </summary>
		void Picture(int o, int x, int y, int w, int h, uint offBmi, uint cbBmi, uint offBits, uint cbBits, int size)
		{
			if (cbBmi < 40 || cbBits == 0 || (long)offBmi + cbBmi > size || (long)offBits + cbBits > size) return;
			// A bit count of 1, at offset 14 in the info header, is monochrome.
			if (BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o + (int)offBmi + 14)) == 1)
			{
				// Monochrome bitmaps are left out.
				return;
			}
			if (_path != null) return; // a bitmap goes where a line would, never into one
			var bmp = new byte[14 + cbBmi + cbBits];
			bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
			// The file header holds the file size, then the offset to the pixels: header plus
			// info.
			BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(2), bmp.Length);
			BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(10), 14 + (int)cbBmi);
			Array.Copy(d, o + offBmi, bmp, 14, cbBmi);
			Array.Copy(d, o + offBits, bmp, 14 + cbBmi, cbBits);
			var a = Map(x, y);
			var b = Map(x + w, y + h);
			// With y up, a top above the bottom means rows were flipped in the drawing.
			if (a.Y < b.Y)
			{
				// Drawn upside down: negating the height turns the bitmap's row order.
				int heightAt = 22;
				// The BMP header is 14 bytes and the height sits 8 bytes into the 40-byte info
				// header, so 14 + 8 = 22. A positive height means rows run bottom-up; negating it
				// flips them.
				BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(heightAt), -BinaryPrimitives.ReadInt32LittleEndian(bmp.AsSpan(heightAt)));
			}
			string key = $"pic{Pictures.Count + 1}";
			Pictures[key] = bmp;
			Shapes.Add(new CadEntity
			{
				Kind = CadKind.Image,
				Layer = "E-SEC-ANNO",
				Points = new()
				{
					new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)),
					new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y))
				},
				Text = key
			});
		}

		void Text(int o, bool wide)
		{
			int x = I32(d, o + 36), y = I32(d, o + 40);
			int n = (int)U32(d, o + 44), off = (int)U32(d, o + 48);
			// The count and offset are taken as read, and text running past the buffer is dropped.
			if (n <= 0 || off <= 0 || off + n * (wide ? 2 : 1) > d.Length) return;
			string s = wide ? System.Text.Encoding.Unicode.GetString(d, o + off, n * 2)
							: System.Text.Encoding.Latin1.GetString(d, o + off, n);
			// Trailing nulls and line breaks are padding, not text.
			s = s.TrimEnd('\0', '\r', '\n');
			if (s.Trim().Length == 0) return;
			// TA_UPDATECP makes the reference point wherever the pen last was.
			if ((_s.TextAlign & 1) != 0) { x = (int)_s.Current.X; y = (int)_s.Current.Y; }
			var f = _s.Font;
			double ang = f.Escapement * Math.PI / 180;
			var along = (Math.Cos(ang), -Math.Sin(ang));
			var up = (-Math.Sin(ang), -Math.Cos(ang));
			var origin = Map(x, y);
			var alongP = Map(x + along.Item1 * 100, y + along.Item2 * 100) - origin;
			var upP = Map(x + up.Item1 * f.Height, y + up.Item2 * f.Height) - origin;
			// The em's height after mapping, so rotation and scale carry into the text height.
			double cap = upP.Length; // device height of the whole em
			if (cap <= 0 || alongP.Length <= 0) return;
			var dir = upP * (1 / cap);
			uint align = _s.TextAlign & (6 | 24);
			var p = (align & 24) switch
			{
				0 => origin - dir * (cap * 0.905), // top: the baseline is an ascent below
				8 => origin + dir * (cap * 0.212), // bottom: the baseline is a descent above
				_ => origin                         // baseline
			};
			var anchor = (align & 6) switch { 2 => TextAnchor.BottomRight, 6 => TextAnchor.BottomCenter, _ => TextAnchor.BottomLeft };
			double angle = Math.Atan2(alongP.Y, alongP.X) * 180 / Math.PI;
			if (Math.Abs(angle) < 0.01) angle = 0;
			string hex = Hex(_s.TextColor);
			Shapes.Add(new CadEntity
			{
				Kind = CadKind.Text,
				Layer = "E-SEC-ANNO",
				Points = new() { p },
				Text = s,
				TextHeight = Math.Round(cap / 1.38, 4),
				Rotation = Math.Round((angle + 360) % 360, 2),
				Anchor = anchor,
				Bold = f.Bold,
				Color = hex == "#000000" ? "" : hex
			});
		}

		/// <summary>
		/// A COLORREF holds red in the low byte, the reverse of GDI+ ARGB.
		/// </summary>
		static string Hex(uint colorRef) => $"#{(colorRef & 0xFF):X2}{((colorRef >> 8) & 0xFF):X2}{((colorRef >> 16) & 0xFF):X2}";
	}
}
