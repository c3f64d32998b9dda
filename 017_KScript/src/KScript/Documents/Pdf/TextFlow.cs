namespace KScript.Documents.Pdf;

using System.IO.Compression;
using KScript.Documents.Maths;

/// <summary>
/// The style of a run of text.
/// </summary>
sealed class RunStyle
  {
   public Face Face;
   public double Size;
   public string Colour = "#000000";
   public string Url;
   public string Target;
   /// <summary>
   /// Rise above the baseline, in points: for super/subscripts.
   /// </summary>
   public double Rise;

   /// <summary>
   /// The change runs on a shallow copy, so the original style, which earlier fragments may still
   /// hold, is left as it was. Each call returns a new object, and Text compares styles by
   /// reference, so the result always starts a new fragment.
   /// </summary>
   public RunStyle With(Action<RunStyle> change)
     {
      var r = (RunStyle) MemberwiseClone();
      change(r);
      return r;
      }
  }

/// <summary>
/// A piece of a word in a single style: either text or a laid-out formula.
/// </summary>
sealed class Fragment
  {
   public string Text = string.Empty;
   public RunStyle Style;
   public MathBox Math;
   public double Width;
   public FootnoteInline Note;
   /// <summary>
   /// Text metrics are fixed fractions of the size, shifted by the rise. A 6.8pt mark raised 3.6pt
   /// has ascent 6.8*0.72+3.6 = 8.496 and descent 6.8*0.22-3.6 = -2.104.
   /// </summary>
   public double Ascent => Math != null ? Math.Ascent : Style.Size * 0.72 + Style.Rise;
   public double Descent => Math != null ? Math.Descent : Style.Size * 0.22 - Style.Rise;
  }

/// <summary>
/// A word: fragments with no space between them.
/// </summary>
sealed class Word
  {
   public List<Fragment> Fragments = new List<Fragment>();
   public double Width;
   /// <summary>
   /// The space after the word at its natural width.
   /// </summary>
   public double SpaceAfter;
   /// <summary>
   /// The following word does not join this one.
   /// </summary>
   public bool BreakAfter;
  }

/// <summary>
/// One line of text, after wrapping at a width.
/// </summary>
sealed class Line
  {
   public List<Word> Words = new List<Word>();
   public double Indent;
   /// <summary>
   /// The line's natural width.
   /// </summary>
   public double Natural;
   public bool Last;
   public double Ascent;
   public double Descent;
   public IEnumerable<FootnoteInline> Notes => Words.SelectMany(w => w.Fragments).Where(f => f.Note != null).Select(f => f.Note);
   }

/// <summary>
/// Inline text to be wrapped to a width.
/// </summary>
sealed class TextFlow
  {
   /// <summary>
   /// Text widths are measured only after the words are complete. Math fragments keep the width
   /// their layout gave them.
   /// </summary>
   public TextFlow(IEnumerable<Inline> inlines, RunStyle style, FontFamily mathFamily)
     {
      this.mathFamily = mathFamily;
      this.Add(inlines, style);
      this.End(0);
      foreach (var word in words)
        {
         foreach (var f in word.Fragments)
            if (f.Math == null) f.Width = StandardFonts.Measure(f.Text, f.Style.Face, f.Style.Size);
         // Their widths, summed, fractional: exactly what Draw lays the run out at.
         word.Width = word.Fragments.Sum(f => f.Width);
         }
      }

   readonly List<Word> words = new List<Word>();
   Word current;
   readonly FontFamily mathFamily;

   /*-------------------------------------------------------------- build */
   void End(double space)
     {
      // A word with no fragments is never stored. A space before any word adds nothing, so leading
      // whitespace is dropped.
      if (current != null && current.Fragments.Count > 0)
        {
         current.SpaceAfter = space;
         words.Add(current);
        }
      else if (words.Count > 0 && space > 0 && words[words.Count - 1].SpaceAfter == 0 && current?.BreakAfter != true)
        {
         // Collapse a run of spaces into one - standard HTML whitespace collapsing.
         words[words.Count - 1].SpaceAfter = space;
        }
      current = null;
      }

   Word Current => current ?? (current = new Word());

   void Text(string text, RunStyle style, FootnoteInline note = null)
     {
      // Space, tab and newline each end a word. The gap is a space measured in the style of the
      // text being read.
      foreach (var c in text)
         if (c == ' ' || c == '\t' || c == '\n') End(StandardFonts.Measure(" ", style.Face, style.Size));
         else
           {
            var w = Current;
            var f = w.Fragments.Count > 0 ? w.Fragments[w.Fragments.Count - 1] : null;
            // A new fragment starts when the style object, the footnote or a formula breaks the
            // run. Two styles with equal values but built by separate With calls still split.
            if (f == null || f.Math != null || f.Style != style || f.Note != note) w.Fragments.Add(f = new Fragment { Style = style, Note = note });
            f.Text += c;
           }
      }

   void Add(IEnumerable<Inline> inlines, RunStyle style)
     {
      // Null children count as an empty list.
      foreach (var inline in inlines ?? Enumerable.Empty<Inline>())
         switch (inline)
           {
            case TextInline t:   Text(t.Text, style); break;
            case StrongInline x: Add(x.Children, style.With(s => s.Face = s.Face.WithBold(true))); break;
            // Emphasis toggles italic, so emphasis nested inside emphasis is upright.
            case EmphasisInline x: Add(x.Children, style.With(s => s.Face = s.Face.WithItalic(!s.Face.Italic))); break;
            // Code is monospace and never italic. It keeps bold and is set at 95% of the size.
            case CodeInline x:   Text(x.Text, style.With(s => { s.Face = new Face(FontFamily.Mono, s.Face.Bold, false); s.Size *= 0.95; })); break;
            case LinkInline x:   Add(x.Children, style.With(s => s.Url = x.Url)); break;
            case MathInline x:
              var math = MathLayout.Layout(x.Node, style.Size, false, style.Colour, mathFamily);
              // The formula goes into the current word without ending it, so text touching it with
              // no space stays in the same word.
              Current.Fragments.Add(new Fragment { Math = math, Width = math.Width, Style = style });
              break;
            case CiteInline x:
              // Only the first key becomes the link target.
              Text(x.Text, style.With(s => s.Target = "ref-" + x.Keys[0])); break;
            case RefInline x:
              Text(x.Text, style.With(s => s.Target = x.Id)); break;
            case FootnoteInline x:
              Text(x.Number.ToString(), style.With(s =>
                {
                 // Size and rise come from the surrounding size. At 10pt the mark is 6.8pt and
                 // raised 3.6pt. The URL is cleared so the mark points to its footnote rather than
                 // any enclosing link.
                 s.Size = style.Size * 0.68; s.Rise = style.Size * 0.36; s.Target = "fn" + x.Number; s.Url = null;
                }), x);
              break;
            case LineBreakInline:
              Current.BreakAfter = true;
              // The empty fragment keeps End from discarding a break that has no text before it.
              if (current.Fragments.Count == 0) current.Fragments.Add(new Fragment { Style = style });
              End(0);
              break;
           }
      }

   /// <summary>
   /// Natural width - one line, in points.
   /// </summary>
   /// <returns>width</returns>
   public double NaturalWidth => words.Sum(w => w.Width) + words.Take(Math.Max(0, words.Count - 1)).Sum(w => w.SpaceAfter);

   /// <summary>
   /// The width of the widest word, so the narrowest that a line can be.
   /// </summary>
   /// <returns>width</returns>
   public double MinWidth => words.Count > 0 ? words.Max(w => w.Width) : 0;

   /*-------------------------------------------------------------- break */
   /// <summary>
   /// Break a word that is wider than the line, a letter at a time. Used for words with no space
   /// to break after.
   /// </summary>
   static IEnumerable<Word> Split(Word word, double width)
     {
      // Formula fragments are never cut. A piece can stay wider than the width if it holds one.
      var w = new Word();
      foreach (var f in word.Fragments)
         if (f.Math != null) { w.Fragments.Add(f); w.Width += f.Width; continue; }
         else
           {
            var first = new Fragment { Style = f.Style, Note = f.Note };
            foreach (var c in f.Text)
              {
               var cw = StandardFonts.Measure(c.ToString(), f.Style.Face, f.Style.Size);
               // The w.Width > 0 test puts at least one character in each piece, so a character
               // wider than the line still moves on.
               if (w.Width + cw > width && w.Width > 0)
                 {
                  if (first.Text.Length > 0) w.Fragments.Add(first);
                  yield return w;
                  w = new Word();
                  first = new Fragment { Style = f.Style, Note = f.Note };
                 }
               first.Text += c; first.Width += cw; w.Width += cw;
              }
            if (first.Text.Length > 0) w.Fragments.Add(first);
           }
      // Only the last piece keeps the original space and forced break. The earlier pieces carry no
      // space after them.
      w.SpaceAfter = word.SpaceAfter;
      w.BreakAfter = word.BreakAfter;
      yield return w;
      }

   /// <summary>
   /// Ascent and descent only grow from zero, so a raised mark's negative descent never makes a
   /// line shallower.
   /// </summary>
   static void Measure(Line line)
     {
      foreach (var f in line.Words.SelectMany(w => w.Fragments))
        {
         line.Ascent = Math.Max(line.Ascent, f.Ascent);
         line.Descent = Math.Max(line.Descent, f.Descent);
        }
      }

   /// <summary>
   /// Wrap to a width. The first line is indented by firstIndent points.
   /// </summary>
   public List<Line> Break(double width, double firstIndent = 0)
     {
      var lines = new List<Line>();
      var line = new Line { Indent = firstIndent };
      // x is the used width including the indent. pending is the previous word's space, counted
      // only once another word follows it on the line.
      var x = firstIndent;
      double pending = 0;

      // Close the current line and start a new one.
      void End(bool last)
        {
         line.Natural = x;
         line.Last = last;
         Measure(line);
         lines.Add(line);
         line = new Line();
         x = 0;
         pending = 0;
        }

      foreach (var w in words.SelectMany(w => w.Width > width ? Split(w, width) : new[] { w }))
        {
         // The 0.01 allows for rounding in the fractional widths. A word is always placed on an
         // empty line, even if it does not fit.
         if (line.Words.Count > 0 && x + pending + w.Width > width + 0.01) End(false);
         x += (line.Words.Count > 0 ? pending : 0) + w.Width;
         line.Words.Add(w);
         pending = w.SpaceAfter;
         // A forced break marks the line as last, so justification leaves it ragged.
         if (w.BreakAfter) End(true);
        }
      // Empty text still yields one empty line.
      if (line.Words.Count > 0 || lines.Count == 0) End(true);
      else lines[lines.Count - 1].Last = true;
      return lines;
      }

   /*-------------------------------------------------------------- draw */
   /// <summary>
   /// Draw one line at a baseline.
   /// </summary>
   public static void Draw(Line line, double x, double baseline, double width, PaperAlign align, PdfPage page)
     {
      // Natural includes the first line's indent, so extra is the true slack. With width 300,
      // natural 270 and 4 words, justifying adds 10 to each of the 3 gaps.
      var extra = width - line.Natural;
      var gap = 0.0;
      var start = x + line.Indent;
      switch (align)
        {
         case PaperAlign.Right: start += extra; break;
         case PaperAlign.Center: start += extra / 2; break;
         case PaperAlign.Justify:
            if (!line.Last && line.Words.Count > 1 && extra > 0) gap = extra / (line.Words.Count - 1);
            break;
        }
      var X = start;
      for (var i = 0; i < line.Words.Count; i++)
        {
         var w = line.Words[i];
         foreach (var f in w.Fragments)
           {
            if (f.Math != null)
               foreach (var op in f.Math.Ops) page.Ops.Add(op.Moved(X, baseline));
            else if (f.Text.Length > 0)
              {
               var pen = X;
               foreach (var (font, bytes, advance) in StandardFonts.Runs(f.Text, f.Style.Face, f.Style.Size))
                 {
                  page.Ops.Add(new TextOp
                               {
                                Font = font,
                                Size = f.Style.Size,
                                X = pen,
                                Y = baseline - f.Style.Rise,
                                Bytes = bytes,
                                Colour = f.Style.Colour
                               });
                  pen += advance;
                 }
              }
            if (f.Style.Url != null || f.Style.Target != null)
               page.Links.Add(new LinkArea
                              {
                               X = X, Y = baseline - f.Ascent, W = f.Width, H = f.Ascent + f.Descent,
                               Url = f.Style.Url, Target = f.Style.Target
                              });
            // The pen moves by the fragment's measured width, which the constructor keeps equal to
            // the sum of the runs' advances.
            X += f.Width;
           }
         // No space is drawn after the last word.
         if (i < line.Words.Count - 1) X += w.SpaceAfter + gap;
        }
      }
   }
