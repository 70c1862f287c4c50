/*
 * Owner-drawn WinForms controls that all switch on user painting and double buffering, then paint
 * themselves through Theme helpers for colours, rounded shapes, glyphs and DPI scaling with
 * Theme.S. The button types keep hover and pressed flags from mouse events and call Invalidate so
 * OnPaint redraws with the matching colours. Most controls first clear to the parent's background
 * from Theme.BackOf(Parent); NavButton clears to the sidebar colour instead. Sizes come from
 * TextRenderer measurements plus scaled padding, either through GetPreferredSize or, for FactGrid,
 * through HeightFor, which must step through rows exactly as its OnPaint does.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace BmcKit {
  // Flat rounded button; colour carries action weight.
  public class FlatButton : Button {
    /// <summary>
    /// Mutable through Kind; Colors switches on it to choose fill, text and outline.
    /// </summary>
    ButtonKind kind;
    readonly ButtonSize size;
    string glyph;
    /// <summary>
    /// Down is set only for the left mouse button; leaving the control or a change in Enabled
    /// clears both flags, so a disabled button never keeps a hovered or pressed look.
    /// </summary>
    bool hover, down;
    /// <summary>
    /// Lower bound on the preferred width, applied both with text and to the square box used when
    /// Text is empty.
    /// </summary>
    public int MinWidth;

    public FlatButton(string text, ButtonKind kind, string glyph = null, ButtonSize size = ButtonSize.Normal) {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
        | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      this.kind = kind;
      // A null glyph is stored as an empty string, so ShowIcon can read Length without a null
      // check.
      this.glyph = glyph ?? "";
      this.size = size;
      Text = text;
      // Big uses 12pt bold, Small 9pt, and Normal 9.5pt.
      Font = size == ButtonSize.Big ? Theme.Ui(12f, FontStyle.Bold) : Theme.Ui(size == ButtonSize.Small ? 9f : 9.5f);
      FlatStyle = FlatStyle.Flat;
      FlatAppearance.BorderSize = 0;
      UseVisualStyleBackColor = false;
      Cursor = Cursors.Hand;
      // With GrowAndShrink, layout sizes the button from GetPreferredSize, so the width follows
      // the text while the height stays at BoxHeight.
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;
      Margin = Theme.Pad(0, 0, 8, 0);
      Height = BoxHeight;
    }

    int BoxHeight { get { return Theme.S(size == ButtonSize.Big ? 50 : size == ButtonSize.Small ? 30 : 34); } }
    int IconPixels { get { return Theme.S(size == ButtonSize.Big ? 18 : size == ButtonSize.Small ? 13 : 14); } }
    /// <summary>
    /// GetPreferredSize and OnPaint both read this, so the measured width and the drawn layout
    /// agree on whether room is left for an icon.
    /// </summary>
    bool ShowIcon { get { return glyph.Length > 0 && Theme.HasIcons; } }

    public ButtonKind Kind { get { return kind; } set { kind = value; Invalidate(); } }
    public string Glyph { get { return glyph; } set { glyph = value ?? ""; Invalidate(); } }

    public override Size GetPreferredSize(Size proposed) {
      // With no text the button is a square BoxHeight wide, unless MinWidth asks for more.
      if (Text.Length == 0) return new Size(Math.Max(BoxHeight, MinWidth), BoxHeight);
      int textW = TextRenderer.MeasureText(Text, Font, new Size(int.MaxValue, int.MaxValue),
        TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
      int gap = ShowIcon ? IconPixels + Theme.S(8) : 0;
      // Taking Theme.S as identity, a Normal button with an icon and 60 px of text gets a gap of
      // 14 + 8 = 22 and a padding of 15 on each side, so its width is 60 + 22 + 30 = 112 and its
      // height 34.
      int pad = Theme.S(size == ButtonSize.Big ? 28 : size == ButtonSize.Small ? 11 : 15);
      return new Size(Math.Max(MinWidth, textW + gap + pad * 2), BoxHeight);
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Clearing down here means that dragging off a pressed button drops its pressed look before
    /// the mouse is released.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) {
      if (e.Button == MouseButtons.Left) { down = true; Invalidate(); }
      base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { hover = down = false; base.OnEnabledChanged(e); Invalidate(); }

    /// <summary>
    /// Color.Empty has zero alpha, so OnPaint skips that fill or outline. Primary has no outline,
    /// Ghost stays unfilled until hovered, and only Primary and the default kind show a pressed
    /// shade; Danger ignores down.
    /// </summary>
    void Colors(out Color back, out Color fore, out Color line) {
      bool enabled = Enabled;
      switch (kind) {
        case ButtonKind.Primary:
          back = !enabled ? Theme.AccentDisabled : down ? Theme.AccentDown : hover ? Theme.AccentHover : Theme.Accent;
          fore = enabled ? Theme.OnAccent : Theme.OnAccentDisabled;
          line = Color.Empty;
          break;
        case ButtonKind.Danger:
          back = enabled && hover ? Theme.DangerHover : Theme.Surface;
          fore = enabled ? Theme.Danger : Theme.Disabled;
          line = enabled ? (hover ? Theme.DangerHoverLine : Theme.DangerLine) : Theme.DisabledLine;
          break;
        case ButtonKind.Ghost:
          back = enabled && hover ? Theme.Back(Tone.Neutral) : Color.Empty;
          fore = enabled ? Theme.Secondary : Theme.Disabled;
          line = Color.Empty;
          break;
        default:
          back = enabled && down ? Theme.SecondaryDown : enabled && hover ? Theme.SecondaryHover : Theme.Surface;
          fore = enabled ? Theme.Text : Theme.Disabled;
          line = enabled ? (hover ? Theme.ControlHover : Theme.ControlLine) : Theme.DisabledLine;
          break;
      }
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      // Clearing to the parent's colour makes the corners outside the rounded box blend into the
      // surroundings.
      g.Clear(Theme.BackOf(Parent));
      g.SmoothingMode = SmoothingMode.AntiAlias;
      Color back, fore, line;
      Colors(out back, out fore, out line);

      // The half-pixel offset and the one-pixel reduction keep the anti-aliased 1 px outline
      // inside the control's bounds.
      RectangleF box = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
      float radius = Theme.S(size == ButtonSize.Big ? 10 : 8);
      if (back.A > 0) Theme.FillRound(g, back, box, radius);
      if (line.A > 0) Theme.DrawRound(g, line, box, radius, 1f);
      // The focus ring sits 2 px inside the edge with a radius 2 smaller; on Primary it uses
      // OnAccent so that it stays visible against the accent fill.
      if (Focused && ShowFocusCues)
        Theme.DrawRound(g, kind == ButtonKind.Primary ? Theme.OnAccent : Theme.AccentText,
          new RectangleF(2.5f, 2.5f, Width - 5, Height - 5), radius - 2f, 1.5f);

      int iconPx = ShowIcon ? IconPixels : 0;
      int gap = iconPx > 0 && Text.Length > 0 ? Theme.S(8) : 0;
      int textW = Text.Length == 0 ? 0 : TextRenderer.MeasureText(g, Text, Font,
        new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
      // Centres icon, gap and text as one group, but never starts closer than S(6) to the left
      // edge; for a width of 112 with 14 + 8 + 60 of content, left is (112 - 82) / 2 = 15.
      int left = Math.Max(Theme.S(6), (Width - iconPx - gap - textW) / 2);
      if (iconPx > 0)
        Theme.Glyph(g, glyph, iconPx, fore, new Rectangle(left, 0, iconPx, Height));
      // The text rectangle is capped at the width that remains, so EndEllipsis truncates the label
      // when the button is narrower than its content; the extra 2 px is slack for the measurement.
      if (textW > 0)
        TextRenderer.DrawText(g, Text, Font, new Rectangle(left + iconPx + gap, 0,
            Math.Min(textW + 2, Width - left - iconPx - gap), Height),
          fore, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
  }

  // Sidebar destination.
  public class NavButton : Button {
    readonly string glyph;
    bool hover, selected;

    public NavButton(string text, string glyph) {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
        | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      Text = text;
      this.glyph = glyph;
      Font = Theme.Ui(10f);
      FlatStyle = FlatStyle.Flat;
      FlatAppearance.BorderSize = 0;
      Cursor = Cursors.Hand;
      // Filling its container cell, the button takes its size from the layout and has no
      // preferred-size logic of its own.
      Dock = DockStyle.Fill;
      Margin = Theme.Pad(0, 2, 0, 2);
    }

    /// <summary>
    /// Nothing in this class sets selected; the setter only stores the value and repaints.
    /// </summary>
    public bool Selected { get { return selected; } set { selected = value; Invalidate(); } }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      // The control clears to the sidebar colour rather than to its parent's background.
      g.Clear(Theme.Side);
      g.SmoothingMode = SmoothingMode.AntiAlias;

      if (selected || hover)
        Theme.FillRound(g, selected ? Theme.Accent : Theme.SideHover, new RectangleF(0, 0, Width, Height), Theme.S(8));
      if (Focused && ShowFocusCues)
        Theme.DrawRound(g, Theme.SideText, new RectangleF(1.5f, 1.5f, Width - 3, Height - 3), Theme.S(7), 1f);
      // Glyph and text sit in fixed columns: a 20 px glyph slot at x = 12, and text from x = 44
      // with 4 px left free on the right, since Width - 48 = Width - 44 - 4.
      Color fore = selected || hover ? Theme.OnAccent : Theme.SideText;
      Theme.Glyph(g, glyph, Theme.S(16), fore, new Rectangle(Theme.S(12), 0, Theme.S(20), Height));
      TextRenderer.DrawText(g, Text, Font, new Rectangle(Theme.S(44), 0, Width - Theme.S(48), Height),
        fore, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
  }

  // Quiet icon button.
  public class SideButton : Button {
    string glyph;
    bool hover, down;

    public SideButton(string glyph) {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
        | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      this.glyph = glyph;
      // A fixed 40 by 36 size, scaled; there is no auto-sizing here.
      Size = Theme.S(40, 36);
      Margin = Padding.Empty;
      FlatStyle = FlatStyle.Flat;
      FlatAppearance.BorderSize = 0;
      Cursor = Cursors.Hand;
    }

    public string Glyph { get { return glyph; } set { glyph = value; Invalidate(); } }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) {
      if (e.Button == MouseButtons.Left) { down = true; Invalidate(); }
      base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      g.Clear(Theme.BackOf(Parent));
      g.SmoothingMode = SmoothingMode.AntiAlias;
      // A pressed button fills with SideDivider and a hovered one with SideHover; otherwise only
      // the cleared background shows.
      if (hover || down)
        Theme.FillRound(g, down ? Theme.SideDivider : Theme.SideHover, new RectangleF(0, 0, Width, Height), Theme.S(8));
      if (Focused && ShowFocusCues)
        Theme.DrawRound(g, Theme.SideText, new RectangleF(1.5f, 1.5f, Width - 3, Height - 3), Theme.S(7), 1f);
      // Without icons the first character of Text is drawn in place of the glyph, or nothing when
      // Text is empty.
      if (Theme.HasIcons) {
        // Only hover switches the glyph to OnAccent; a press keeps it at SideText.
        Theme.Glyph(g, glyph, Theme.S(16), hover ? Theme.OnAccent : Theme.SideText, ClientRectangle);
      } else {
        // Text fallback replaces the (absent) icon on its own button.
        TextRenderer.DrawText(g, Text.Length > 0 ? Text.Substring(0, 1) : "",
          Font, ClientRectangle, Theme.SideText,
          TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
      }
    }
  }

  // Soft status pill.
  public class Chip : Control {
    Tone tone;
    /// <summary>
    /// Fixed at construction; it chooses both the font size and the pill height.
    /// </summary>
    readonly bool big;

    public Chip(string text, Tone tone, bool big = false) {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
        | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      this.tone = tone;
      this.big = big;
      Text = text;
      Font = Theme.Ui(big ? 9.5f : 8.5f);
      AutoSize = true;
      Margin = Theme.Pad(0, 0, 6, 0);
      // Size is assigned straight away so the chip already has its measured size before any layout
      // pass runs.
      Size = GetPreferredSize(Size.Empty);
    }

    public Tone Tone { get { return tone; } }

    /// <summary>
    /// Only a change of text resizes the chip and asks the parent to relayout; a call that changes
    /// only the tone just repaints.
    /// </summary>
    public void Set(string text, Tone value) {
      bool resize = text != Text;
      tone = value;
      Text = text;
      Invalidate();
      if (resize) { Size = GetPreferredSize(Size.Empty); if (Parent != null) Parent.PerformLayout(); }
    }

    public override Size GetPreferredSize(Size proposed) {
      // Empty text gives zero width but keeps the height, and OnPaint then draws only the
      // background.
      if (Text.Length == 0) return new Size(0, Theme.S(big ? 28 : 24));
      int w = TextRenderer.MeasureText(Text, Font, new Size(int.MaxValue, int.MaxValue),
        TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
      // Adds 26 or 20 scaled pixels to the text width, that is 13 or 10 on each side.
      return new Size(w + Theme.S(big ? 26 : 20), Theme.S(big ? 28 : 24));
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      g.Clear(Theme.BackOf(Parent));
      if (Text.Length == 0) return;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      // A radius of half the height turns the ends into semicircles, which gives the capsule
      // shape.
      Theme.FillRound(g, Theme.Back(tone), new RectangleF(0, 0, Width, Height), Height / 2f);
      TextRenderer.DrawText(g, Text, Font, ClientRectangle, Theme.Fore(tone),
        TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
  }

  // Quiet "icon + label" line used for secondary actions.
  public class IconLabel : Control {
    /// <summary>
    /// A public field; setting it triggers no repaint by itself.
    /// </summary>
    public string Glyph;

    public IconLabel(string glyph, string text, Font font, Color color) {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
        | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      Glyph = glyph;
      Text = text;
      Font = font;
      ForeColor = color;
      AutoSize = true;
      Margin = Padding.Empty;
      Size = GetPreferredSize(Size.Empty);
    }

    public override Size GetPreferredSize(Size proposed) {
      Size t = TextRenderer.MeasureText(Text, Font, new Size(int.MaxValue, int.MaxValue),
        TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
      // Reserves 22 px on the left, a 16 px glyph slot plus a 6 px gap, and keeps the height at no
      // less than S(20).
      return new Size(t.Width + Theme.S(22), Math.Max(t.Height, Theme.S(20)));
    }

    protected override void OnTextChanged(EventArgs e) {
      base.OnTextChanged(e);
      // Re-measures on every text change so the control keeps fitting its label.
      Size = GetPreferredSize(Size.Empty);
      Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) {
      e.Graphics.Clear(Theme.BackOf(Parent));
      Theme.Glyph(e.Graphics, Glyph, Theme.S(14), ForeColor, new Rectangle(0, 0, Theme.S(16), Height));
      TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(Theme.S(22), 0, Width - Theme.S(22), Height),
        ForeColor, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
  }

  // Tidy label/value grid with generous column gaps.
  public class FactGrid : Control, IFlexible, IRetext {
    /// <summary>
    /// When set, the cells are inset 16 px, the grid sits on a rounded Ground fill and Lead is
    /// added below the last row; when unset, a top rule is drawn instead.
    /// </summary>
    public bool Boxed;
    /// <summary>
    /// Passes every key and value through text; MonoKeys gains the mapped keys and keeps the old
    /// ones, so FontFor still finds the monospace font after the labels have been rewritten.
    /// </summary>
    void IRetext.Retext(Func<string, string> text) {
      var added = new HashSet<string>(MonoKeys.Select(text));
      MonoKeys.UnionWith(added);
      for (int i = 0; i < items.Count; i++)
        items[i] = new KeyValuePair<string, string>(text(items[i].Key), text(items[i].Value));
      Invalidate();
      if (Parent != null) Parent.PerformLayout();
    }
    /// <summary>
    /// Ordered pairs of label and value; duplicate keys are allowed, and Value returns the first
    /// match.
    /// </summary>
    readonly List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();
    Font labelFont = Theme.Ui(8.5f);
    Font valueFont = Theme.Ui(10f);
    Font monoFont = Theme.Mono(10f);
    /// <summary>
    /// Keys whose values are drawn in the monospace font rather than the normal value font.
    /// </summary>
    public readonly HashSet<string> MonoKeys = new HashSet<string>();

    public FactGrid() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
        | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      Margin = Padding.Empty;
    }

    public string Value(string key) {
      // A key that is missing, or a value that is null, yields an empty string.
      return items.Where(x => x.Key == key).Select(x => x.Value).FirstOrDefault() ?? "";
    }

    public int Count { get { return items.Count; } }

    /// <summary>
    /// Replaces every item, then relayouts so the parent can query HeightFor again.
    /// </summary>
    public void Set(IEnumerable<KeyValuePair<string, string>> values) {
      items.Clear();
      items.AddRange(values);
      Invalidate();
      if (Parent != null) Parent.PerformLayout();
    }

    /// <summary>
    /// Below 620 scaled pixels the grid uses 2 columns; otherwise it uses 3.
    /// </summary>
    int Columns(int width) { return width < Theme.S(620) ? 2 : 3; }
    int Inset { get { return Boxed ? Theme.S(16) : 0; } }
    // Space above the first row; a boxed grid repeats it below the last.
    int Lead { get { return Theme.S(14); } }
    int CellWidth(int width) {
      int cols = Columns(width);
      // Taking Theme.S as identity, an unboxed width of 700 gives 3 columns and (700 - 0 - 48) / 3
      // = 217 per cell, with 24 px gutters; the result is never below S(60).
      return Math.Max(Theme.S(60), (width - 2 * Inset - Theme.S(24) * (cols - 1)) / cols);
    }

    Font FontFor(string key) { return MonoKeys.Contains(key) ? monoFont : valueFont; }

    /// <summary>
    /// The label is measured as a single line, while the value wraps inside the cell width the way
    /// a text box would.
    /// </summary>
    int CellHeight(KeyValuePair<string, string> item, int width) {
      int labelH = TextRenderer.MeasureText(item.Key, labelFont, new Size(width, int.MaxValue),
        TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
      // An empty or null value is measured as a single space, so its cell still keeps one line of
      // height under the label.
      int valueH = TextRenderer.MeasureText(string.IsNullOrEmpty(item.Value) ? " " : item.Value, FontFor(item.Key),
        new Size(width, int.MaxValue),
        TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
      return labelH + Theme.S(3) + valueH;
    }

    /// <summary>
    /// Mirrors the loop in OnPaint: rows of cols items, 12 px between rows, and each row as tall as
    /// its tallest cell. Five items in 3 columns give Lead + row1 + 12 + row2, plus a second Lead
    /// when Boxed. An empty grid has a height of 0.
    /// </summary>
    public int HeightFor(int width) {
      if (items.Count == 0) return 0;
      int cols = Columns(width);
      int cellW = CellWidth(width);
      int y = Lead;
      for (int row = 0; row * cols < items.Count; row++) {
        if (row > 0) y += Theme.S(12);
        int tallest = 0;
        for (int c = 0; c < cols && row * cols + c < items.Count; c++)
          tallest = Math.Max(tallest, CellHeight(items[row * cols + c], cellW));
        y += tallest;
      }
      return y + (Boxed ? Lead : 0);
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      g.Clear(Theme.BackOf(Parent));
      // An empty grid paints only its cleared background, with no box and no rule.
      if (items.Count == 0) return;

      if (Boxed) {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Theme.FillRound(g, Theme.Ground, new RectangleF(0, 0, Width, Height), Theme.S(10));
      } else {
        // A single rule marks where a detail ends and the next begins.
        using (Pen line = new Pen(Theme.Divider)) g.DrawLine(line, 0, 0, Width, 0);
      }

      int cols = Columns(Width);
      int cellW = CellWidth(Width);
      int y = Lead;
      for (int row = 0; row * cols < items.Count; row++) {
        if (row > 0) y += Theme.S(12);
        int tallest = 0;
        for (int c = 0; c < cols && row * cols + c < items.Count; c++) {
          KeyValuePair<string, string> item = items[row * cols + c];
          // Each column is offset by the cell width plus a 24 px gutter, starting from the inset.
          int x = Inset + c * (cellW + Theme.S(24));
          int labelH = TextRenderer.MeasureText(g, item.Key, labelFont, new Size(cellW, int.MaxValue),
            TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
          TextRenderer.DrawText(g, item.Key, labelFont,
            new Rectangle(x, y, cellW, labelH), Theme.Muted,
            TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
          int valueTop = y + labelH + Theme.S(3);
          // The value rectangle reaches down to the bottom of the control, clamped at zero, so the
          // height of a wrapped value is limited only by the control itself.
          TextRenderer.DrawText(g, item.Value, FontFor(item.Key),
            new Rectangle(x, valueTop, cellW, Math.Max(0, Height - valueTop)), Theme.Text,
            TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
          // Advancing by the same CellHeight that HeightFor uses keeps the painted rows in line
          // with the measured height.
          tallest = Math.Max(tallest, CellHeight(item, cellW));
        }
        y += tallest;
      }
    }
  }

  // Thin capsule bar.
  public class SlimProgress : Control {
    /// <summary>
    /// The setter keeps maximum at 1 or more, so the division in OnPaint never divides by zero.
    /// </summary>
    int value, maximum = 100;

    public SlimProgress() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
        | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      Height = Theme.S(6);
      Margin = Padding.Empty;
    }

    /// <summary>
    /// Raises any value below 1 to 1 and lowers value to the new maximum when it is larger; for
    /// example, value 80 with Maximum set to 50 becomes 50.
    /// </summary>
    public int Maximum { get { return maximum; } set { maximum = Math.Max(1, value); this.value = Math.Min(this.value, maximum); Invalidate(); } }
    /// <summary>
    /// Clamped into 0..Maximum when it is set, and lowered with Maximum.
    /// </summary>
    public int Value { get { return value; } set { this.value = Math.Max(0, Math.Min(maximum, value)); Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      g.Clear(Theme.BackOf(Parent));
      g.SmoothingMode = SmoothingMode.AntiAlias;
      float radius = Height / 2f;
      Theme.FillRound(g, Theme.Track, new RectangleF(0, 0, Width, Height), radius);
      // The fill width is proportional to value; a width of 200 at 25 of 100 gives 50 px.
      float fill = Width * (float)value / maximum;
      // The fill is drawn once it reaches 1 px and is widened to at least Height, so both ends
      // stay round; with a height of 6 and a fill of 3, it is drawn 6 px wide.
      if (fill >= 1)
        Theme.FillRound(g, Theme.AccentText, new RectangleF(0, 0, Math.Max(fill, Height), Height), radius);
    }
  }
}
