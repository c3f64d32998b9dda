/*
 * Builds a complete PDF file in memory from pages of positioned drawing operations whose
 * coordinates run top-down. Write reserves numbered object slots up front: catalog, page tree,
 * info, then one per page. It then fills them with shared fonts and images, a compressed content
 * stream and link annotations per page, the page tree, an optional outline, the catalog and the
 * info dictionary. Content turns each op into PDF operators, flipping every Y by subtracting it
 * from the page height. The objects are finally written out in id order, and their byte offsets
 * are recorded for the cross-reference table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace KScript.Documents.Pdf;

// Positioned drawing operations, in top-down coordinates.
internal sealed class TextOp : Op
{
  /// <summary>
  /// Bytes holds already encoded character codes that Content writes into a string literal; Moved
  /// returns a shifted copy that shares the same Bytes array.
  /// </summary>
  public string Font = null!; public double Size; public double X, Y; public byte[] Bytes = null!; public string Colour = null!;
  /// <summary>
  /// At 1, Content positions text with Td; any other value switches it to a full text matrix.
  /// </summary>
  public double StretchY = 1;
  public override Op Moved(double dx, double dy) => new TextOp { Font = Font, Size = Size, X = X + dx, Y = Y + dy, Bytes = Bytes, Colour = Colour, StretchY = StretchY };
}
internal sealed class LineOp : Op
{
  public double X1, Y1, X2, Y2, Width; public string Colour = null!;
  public override Op Moved(double dx, double dy) => new LineOp { X1 = X1 + dx, Y1 = Y1 + dy, X2 = X2 + dx, Y2 = Y2 + dy, Width = Width, Colour = Colour };
}
internal sealed class RectOp : Op
{
  public double X, Y, W, H; public string Fill = null!;
  public override Op Moved(double dx, double dy) => new RectOp { X = X + dx, Y = Y + dy, W = W, H = H, Fill = Fill };
}
internal sealed class PathOp : Op
{
  public List<(char Kind, double[] Points)> Parts = [];
  public double Width; public bool Fill; public string Colour = null!;
  /// <summary>
  /// Points are flat x,y pairs, so even indices get dx and odd ones dy: [10,20,30,40] moved by
  /// (1,2) becomes [11,22,31,42].
  /// </summary>
  public override Op Moved(double dx, double dy) => new PathOp { Parts = Parts.Select(p => (p.Kind, p.Points.Select((v,i)=> i % 2 == 0 ? v + dx : v + dy).ToArray())).ToList(), Width = Width, Fill = Fill, Colour = Colour };
}
internal sealed class ImageOp : Op
{
  public ImageData Image = null!; public double X, Y, W, H;
  public override Op Moved(double dx, double dy) => new ImageOp { Image = Image, X = X + dx, Y = Y + dy, W = W, H = H };
}
/// <summary>
/// Write uses Url when it is set; otherwise it resolves Target through the destinations map, and a
/// link with neither drops out.
/// </summary>
internal sealed class LinkArea { public double X, Y, W, H; public string? Url, Target; }

internal sealed class PdfPage
{
  public List<Op> Ops { get; } = [];
  public List<LinkArea> Links { get; } = [];
}

/// <summary>
/// Page is a zero-based index into the page list, Y is top-down, and Level is only compared with
/// other levels.
/// </summary>
internal sealed class Bookmark { public string Title = null!; public int Level; public int Page; public double Y; }

internal static class PdfFile
{
  private static string N(double v) => Units.N(v);

  public static byte[] Write(List<PdfPage> pages, double width, double height,
    Dictionary<string, (int Page, double Y)> destinations, List<Bookmark> bookmarks, Dictionary<string, string> info)
  {
    var objects = new List<byte[]>();
    // Appends a placeholder and returns the new count, so ids are 1-based and match PDF object
    // numbers; every reserved id is filled later by Set or SetStream.
    int Reserve() { objects.Add(null!); return objects.Count; }
    void Set(int id, string content) => objects[id - 1] = Encoding.Latin1.GetBytes(content);
    // Length is the byte count of data as given, after any compression the caller applied.
    void SetStream(int id, string dict, byte[] data) =>
      objects[id - 1] = Encoding.Latin1.GetBytes($"<< {dict} /Length {data.Length} >>\nstream\n").Concat(data).Concat(Encoding.Latin1.GetBytes("\nendstream")).ToArray();
    // Reserved first, so the catalog, page tree and info become objects 1, 2 and 3.
    int catalog = Reserve(), tree = Reserve(), infoId = Reserve();

    // Page ids exist before any page is written, so links and bookmarks can refer to later pages.
    var pageIds = pages.Select(_ => Reserve()).ToList();

    // Fonts and images are shared across pages.
    var fonts = new Dictionary<string, int>();
    var images = new Dictionary<ImageData, (int Id, string Name)>();
    foreach (var op in pages.SelectMany(p => p.Ops))
    {
      if (op is TextOp text && !fonts.ContainsKey(text.Font)) fonts[text.Font] = Reserve();
      // Image names follow discovery order: the first distinct image is Im1, the next Im2.
      if (op is ImageOp image && !images.ContainsKey(image.Image)) images[image.Image] = (Reserve(), "Im" + (images.Count + 1));
    }
    var fontNames = fonts.Keys.Select((f, i) => (f, "F" + (i + 1))).ToDictionary(x => x.f, x => x.Item2);
    foreach (var (name, id) in fonts)
    {
      // Symbol is symbolic, so it uses its own built-in encoding.
      string encoding = name == "Symbol" ? "" : " /Encoding /WinAnsiEncoding";
      Set(id, "<< /Type /Font /Subtype /Type1 /BaseFont /" + name + encoding + " >>");
    }
    // WriteImage may reserve a further id for an alpha mask.
    foreach (var (image, (id, _)) in images) WriteImage(image, id, Reserve, SetStream);

    // A single resource dictionary listing every font and image is reused by all pages.
    string resources = "<< /Font << " + string.Join(" ", fonts.Select(f => $"/{fontNames[f.Key]} {f.Value} 0 R")) +
      " >> /XObject << " + string.Join(" ", images.Select(i => $"/{i.Value.Name} {i.Value.Id} 0 R")) +
      " >> /ProcSet [/PDF /Text /ImageB /ImageC] >>";

    for (int i = 0; i < pages.Count; i++)
    {
      byte[] stream = Content(pages[i], height, fontNames, images.ToDictionary(p => p.Key, p => p.Value.Name));
      int content = Reserve();
      SetStream(content, "/Filter /FlateDecode", ImageData.Compress(stream));

      var annots = new List<int>();
      foreach (var link in pages[i].Links)
      {
        string action;
        // A named destination is turned into a page reference plus a flipped Y; an unknown name
        // skips the link without an annotation.
        if (link.Url != null) action = "/A << /S /URI /URI (" + Escape(link.Url) + ") >>";
        else if (link.Target != null && destinations.TryGetValue(link.Target, out var target))
          action = $"/Dest [{pageIds[target.Page]} 0 R /XYZ 0 {N(height - target.Y)} null]";
        else continue;
        int annot = Reserve();
        // Converts the top-down box to PDF's bottom-left origin: with height 842, Y 100 and H 20
        // the rectangle spans 722 to 742 vertically.
        Set(annot, $"<< /Type /Annot /Subtype /Link /Rect [{N(link.X)} {N(height - link.Y - link.H)} {N(link.X + link.W)} {N(height - link.Y)}] /Border [0 0 0] {action} >>");
        annots.Add(annot);
      }
      string annotText = annots.Count > 0 ? " /Annots [" + string.Join(" ", annots.Select(a => a + " 0 R")) + "]" : "";

      Set(pageIds[i], $"<< /Type /Page /Parent {tree} 0 R /MediaBox [0 0 {N(width)} {N(height)}] /Resources {resources} /Contents {content} 0 R{annotText} >>");
    }
    Set(tree, $"<< /Type /Pages /Kids [{string.Join(" ", pageIds.Select(id => id + " 0 R"))}] /Count {pages.Count} >>");

    string outlines = "";
    // WriteOutline reads the first top-level mark, so it runs only when there is at least one
    // bookmark.
    if (bookmarks.Count > 0)
    {
      int root = Reserve();
      WriteOutline(bookmarks, root, pageIds, height, Reserve, Set);
      outlines = $" /Outlines {root} 0 R /PageMode /UseOutlines";
    }

    Set(catalog, $"<< /Type /Catalog /Pages {tree} 0 R{outlines} >>");

    Set(infoId, "<< " + string.Join(" ", info.Where(kv => !string.IsNullOrEmpty(kv.Value)).Select(kv => "/" + kv.Key + " " + TextString(kv.Value))) + " /Producer (KScript.Document) >>");

    using var output = new MemoryStream();
    void Write(string s) => output.Write(Encoding.Latin1.GetBytes(s));
    // The second comment line carries high bytes, which marks the file as binary; Latin1 writes
    // each char as one byte.
    Write("%PDF-1.7\n%âãÏÓ\n");
    var offsets = new List<long>();
    for (int i = 0; i < objects.Count; i++)
    {
      // The offset is taken before the header, so object i+1 starts at offsets[i].
      offsets.Add(output.Position);
      Write($"{i + 1} 0 obj\n");
      output.Write(objects[i]);
      Write("\nendobj\n");
    }
    long xref = output.Position;
    // Entry 0 is the free-list head, hence a size of count+1; each entry is exactly 20 bytes: a
    // 10-digit offset, a 5-digit generation, a type letter and a space-newline pair.
    Write($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
    foreach (long offset in offsets) Write(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
    Write($"trailer\n<< /Size {objects.Count + 1} /Root {catalog} 0 R /Info {infoId} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
    return output.ToArray();
  }

  // Embed an image as an object (with an alpha mask when needed).
  private static void WriteImage(ImageData image, int id, Func<int> reserve, Action<int, string, byte[]> setStream)
  {
    string dictionary = $"/Type /XObject /Subtype /Image /Width {image.Width} /Height {image.Height} /BitsPerComponent 8";
    if (image.Format == "jpeg")
    {
      // Four-component JPEGs get a Decode array that inverts every channel.
      string colourSpace = image.Components == 1 ? "/DeviceGray" : image.Components == 4 ? "/DeviceCMYK /Decode [1 0 1 0 1 0 1 0]" : "/DeviceRGB";
      setStream(id, dictionary + " /ColorSpace " + colourSpace + " /Filter /DCTDecode", image.Bytes);
      return;
    }
    // The PNG is decoded to pixel and alpha data, both written with FlateDecode; a non-null alpha
    // becomes a separate grayscale soft mask.
    var (pixels, alpha, colours) = image.DecodePng();
    string smask = "";
    if (alpha != null)
    {
      int alphaId = reserve();
      setStream(alphaId, $"/Type /XObject /Subtype /Image /Width {image.Width} /Height {image.Height} /BitsPerComponent 8 /ColorSpace /DeviceGray /Filter /FlateDecode", alpha);
      smask = $" /SMask {alphaId} 0 R";
    }
    setStream(id, $"{dictionary} /ColorSpace {(colours == 1 ? "/DeviceGray" : "/DeviceRGB")} /Filter /FlateDecode{smask}", pixels);
  }

  // A nested outline tree built from flat, levelled headings.
  private static void WriteOutline(List<Bookmark> marks, int root, List<int> pageIds, double height, Func<int> reserve, Action<int, string> set)
  {
    // All mark ids are reserved before emitting, so Prev, Next, First and Last can refer forward.
    var ids = marks.Select(_ => reserve()).ToList();
    var parent = new int[marks.Count];
    for (int i = 0; i < marks.Count; i++)
    {
      parent[i] = -1;
      // The parent is the nearest earlier mark with a smaller level: levels 1,2,2,1,3 give parents
      // -1,0,0,-1,3.
      for (int j = i - 1; j >= 0; j--) if (marks[j].Level < marks[i].Level) { parent[i] = j; break; }
    }
    // Rescans every mark on each call, keeping the original order.
    List<int> Children(int p) => Enumerable.Range(0, marks.Count).Where(i => parent[i] == p).ToList();
    // Counts all descendants, not only direct children.
    int Count(int p) => Children(p).Sum(c => 1 + Count(c));

    void Emit(int p)
    {
      var children = Children(p);
      for (int k = 0; k < children.Count; k++)
      {
        int id = children[k];
        var mark = marks[id];
        // Top-level items (p < 0) point at the outline root as their parent.
        var dict = new StringBuilder($"<< /Title {TextString(mark.Title)} /Parent {(p < 0 ? root : ids[p])} 0 R /Dest [{pageIds[mark.Page]} 0 R /XYZ 0 {N(height - mark.Y)} null]");
        if (k > 0) dict.Append($" /Prev {ids[children[k - 1]]} 0 R");
        if (k < children.Count - 1) dict.Append($" /Next {ids[children[k + 1]]} 0 R");
        var kids = Children(id);
        // A negative Count shows the item collapsed, with its descendants hidden until expanded.
        if (kids.Count > 0) dict.Append($" /First {ids[kids[0]]} 0 R /Last {ids[kids[^1]]} 0 R /Count -{Count(id)}");
        dict.Append(" >>");
        set(ids[id], dict.ToString());
        Emit(id);
      }
    }
    Emit(-1);
    var top = Children(-1);
    set(root, $"<< /Type /Outlines /First {ids[top[0]]} 0 R /Last {ids[top[^1]]} 0 R /Count {Count(-1)} >>");
  }

  /// <summary>
  /// ASCII-only text becomes an escaped literal; anything else becomes UTF-16BE hex with an FEFF
  /// marker, e.g. "é" gives &lt;FEFF00E9&gt;.
  /// </summary>
  internal static string TextString(string s) => s.All(c => c < 128) ? "(" + Escape(s) + ")" : "<FEFF" + string.Concat(s.Select(c => ((int)c).ToString("X4", CultureInfo.InvariantCulture))) + ">";
  /// <summary>
  /// Backslashes are doubled first, so the escapes added later for parentheses and line breaks are
  /// not doubled again.
  /// </summary>
  internal static string Escape(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\r", "\\r").Replace("\n", "\\n");
  /// <summary>
  /// A null colour counts as black; fill selects the non-stroking rg operator, otherwise stroking
  /// RG.
  /// </summary>
  private static string Colour(string colour, bool fill) { var (r, g, b) = Units.Rgb(colour ?? "#000000"); return $"{N(r)} {N(g)} {N(b)} {(fill ? "rg" : "RG")}"; }

  private static byte[] Content(PdfPage page, double height, Dictionary<string, string> fonts, Dictionary<ImageData, string> images)
  {
    var s = new StringBuilder();
    foreach (var op in page.Ops)
    {
      switch (op)
      {
        case TextOp t:
          s.Append("BT ").Append(Colour(t.Colour, true)).Append(" /").Append(fonts[t.Font]).Append(' ').Append(N(t.Size)).Append(" Tf ");
          // A vertically stretched glyph uses a text matrix rather than Td.
          if (t.StretchY != 1) s.Append("1 0 0 ").Append(N(t.StretchY)).Append(' ').Append(N(t.X)).Append(' ').Append(N(height - t.Y)).Append(" Tm (");
          else s.Append(N(t.X)).Append(' ').Append(N(height - t.Y)).Append(" Td (");
          // Parentheses and backslashes are escaped, and bytes outside 32–126 become three-digit
          // octal: 233 gives \351, 7 gives \007.
          foreach (byte b in t.Bytes)
          {
            if (b == '(' || b == ')' || b == '\\') s.Append('\\').Append((char)b);
            else if (b < 32 || b > 126) s.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
            else s.Append((char)b);
          }
          s.Append(") Tj ET\n");
          break;
        case LineOp l:
          // Each endpoint is flipped separately, then the line is stroked with the given width and
          // colour.
          s.Append(Colour(l.Colour, false)).Append(' ').Append(N(l.Width)).Append(" w ").Append(N(l.X1)).Append(' ').Append(N(height - l.Y1)).Append(" m ").Append(N(l.X2)).Append(' ').Append(N(height - l.Y2)).Append(" l S\n");
          break;
        case RectOp r:
          // re takes the lower-left corner, hence height minus Y minus H.
          s.Append(Colour(r.Fill, true)).Append(' ').Append(N(r.X)).Append(' ').Append(N(height - r.Y - r.H)).Append(' ').Append(N(r.W)).Append(' ').Append(N(r.H)).Append(" re f\n");
          break;
        case PathOp p:
          s.Append(Colour(p.Colour, p.Fill)).Append(' ');
          // Only stroked paths set a width, with round caps and joins; fills ignore Width.
          if (!p.Fill) s.Append(N(p.Width)).Append(" w 1 J 1 j ");
          foreach (var (kind, points) in p.Parts)
          {
            // Operands come before the operator: M maps to m, C to c with three point pairs, and
            // any other kind to l.
            for (int i = 0; i < points.Length; i += 2) s.Append(N(points[i])).Append(' ').Append(N(height - points[i + 1])).Append(' ');
            s.Append(kind == 'M' ? "m " : kind == 'C' ? "c " : "l ");
          }
          s.Append(p.Fill ? "f\n" : "S\n");
          break;
        case ImageOp i:
          // cm scales the unit image square to W by H and places its lower-left corner; q and Q
          // keep that matrix change local to this image.
          s.Append("q ").Append(N(i.W)).Append(" 0 0 ").Append(N(i.H)).Append(' ').Append(N(i.X)).Append(' ').Append(N(height - i.Y - i.H)).Append(" cm /").Append(images[i.Image]).Append(" Do Q\n");
          break;
      }
    }
    // Latin1 maps each char to one byte, keeping the octal escapes and raw codes intact.
    return Encoding.Latin1.GetBytes(s.ToString());
  }
}
