using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Quatetra.PrtSc {
  /// <summary>
  /// A full-screen borderless dialog over a frozen screenshot. The user first drags out a region,
  /// then annotates it with marks, then picks an action. The flag `editing` separates the two
  /// phases.
  /// </summary>
  internal sealed class RegionSelector : Form {
    /// <summary>
    /// The caller owns this bitmap: SelectRegion disposes it after the dialog closes. Dispose here
    /// deliberately leaves it alone.
    /// </summary>
    private readonly Bitmap screen;
    private readonly bool canShare;
    private readonly Panel tools = new Panel();
    private readonly Panel actions = new Panel();
    private readonly ToolTip tips = new ToolTip();
    /// <summary>
    /// Committed marks in drawing order, in coordinates relative to the selection's top-left
    /// corner. Undo removes only the last one.
    /// </summary>
    private readonly List<Mark> marks = new List<Mark>();
    /// <summary>
    /// Maps each drawing tool to its palette button so SetTool can highlight the active one.
    /// </summary>
    private readonly Dictionary<Tool, Button> choices = new Dictionary<Tool, Button>();
    private readonly Color panelColor = Color.FromArgb(28, 32, 43);
    private readonly Color lime = Color.FromArgb(189, 247, 105);
    private readonly ContextMenuStrip colors = new ContextMenuStrip();
    private readonly ContextMenuStrip weights = new ContextMenuStrip();
    /// <summary>
    /// These buttons are created in BuildPalette, which runs on Shown, so they are null until the
    /// form is first displayed.
    /// </summary>
    private Button undo, colorButton, weightButton;
    private TextBox textInput;
    /// <summary>
    /// The text anchor, in selection-relative coordinates, captured by BeginText and used by
    /// EndText.
    /// </summary>
    private PointF textOrigin;
    /// <summary>
    /// The client point where the current left-button drag began; null when no drag is in progress.
    /// </summary>
    private Point? start;
    /// <summary>
    /// The mark being dragged. It is drawn as a preview but only joins `marks` on mouse-up if it
    /// passes the size test.
    /// </summary>
    private Mark pending;
    private Rectangle selection;
    /// <summary>
    /// False while the region is being chosen; true once a selection of at least 2×2 pixels exists
    /// and the palette is shown.
    /// </summary>
    private bool editing;
    private Tool tool;
    private CaptureAction action;
    /// <summary>
    /// The highlighter keeps its own colour in markerInk; every other tool, including text, uses
    /// ink.
    /// </summary>
    private Color ink = Color.FromArgb(235, 44, 58);
    private Color markerInk = Color.FromArgb(255, 219, 50);
    private StrokeWeight weight = StrokeWeight.Regular;

    private Color CurrentInk { get { return tool == Tool.Highlighter ? markerInk : ink; } }

    /// <summary>
    /// The form's bounds equal the captured virtual-screen rectangle, so client coordinates map
    /// one-to-one onto pixels of `pixels`.
    /// </summary>
    internal RegionSelector(Bitmap pixels, Rectangle bounds, bool canShare = true) {
      screen = pixels;
      this.canShare = canShare;
      AutoScaleMode = AutoScaleMode.None;
      FormBorderStyle = FormBorderStyle.None;
      StartPosition = FormStartPosition.Manual;
      Bounds = bounds; TopMost = true; DoubleBuffered = true; ShowInTaskbar = false; Cursor = Cursors.Cross; KeyPreview = true;
      // Building the palette waits for Shown because Px reads the DPI through CreateGraphics,
      // which needs a live window.
      Shown += delegate {
        // The bounds are applied again once the window has a real handle.
        Bounds = bounds;
        BuildPalette(); Activate();
      };
    }

    /// <summary>
    /// Returns the annotated crop, or null if the user cancels. The action defaults to Save on the
    /// cancel path. The caller owns the returned bitmap.
    /// </summary>
    internal static Bitmap SelectRegion(out CaptureAction action, bool canShare = true) {
      action = CaptureAction.Save;
      Rectangle virtualBounds = SystemInformation.VirtualScreen;
      // All monitors are captured at once. The capture is disposed only after RenderSelection has
      // cloned the selected part out of it.
      using (var pixels = new Bitmap(virtualBounds.Width, virtualBounds.Height, PixelFormat.Format32bppRgb)) {
        using (var graphics = Graphics.FromImage(pixels))
          graphics.CopyFromScreen(virtualBounds.Location, Point.Empty, virtualBounds.Size, CopyPixelOperation.SourceCopy);
        using (var selector = new RegionSelector(pixels, virtualBounds, canShare)) {
          if (selector.ShowDialog() != DialogResult.OK) return null;
          action = selector.action;
          return selector.RenderSelection();
        }
      }
    }

    /// <summary>
    /// Expects a Graphics whose origin is already at the selection's top-left. Marks are drawn in
    /// list order, so later marks cover earlier ones.
    /// </summary>
    private void DrawMarks(Graphics graphics, bool withPreview) {
      graphics.SmoothingMode = SmoothingMode.AntiAlias;
      foreach (Mark mark in marks) mark.Draw(graphics, selection.Size);
      if (withPreview && pending != null) pending.Draw(graphics, selection.Size);
    }

    private Bitmap RenderSelection() {
      // Cloning the selection rectangle yields a bitmap whose origin matches the marks' relative
      // coordinates, so no transform is needed. The pending preview is excluded.
      Bitmap result = screen.Clone(selection, PixelFormat.Format32bppRgb);
      using (Graphics graphics = Graphics.FromImage(result)) DrawMarks(graphics, false);
      return result;
    }

    /// <summary>
    /// Scales a 96-DPI layout value to device pixels. For example, at 144 DPI, Px(30) = round(30 ×
    /// 144 / 96) = 45.
    /// </summary>
    private int Px(int value) { return (int)Math.Round(value * DeviceDpi / 96.0); }
    /// <summary>
    /// Hides Form.DeviceDpi with `new`. Each call creates and disposes a Graphics just to read
    /// DpiX, so every Px call pays that cost.
    /// </summary>
    private new int DeviceDpi { get { using (Graphics graphics = CreateGraphics()) return (int)graphics.DpiX; } }

    /// <summary>
    /// Appends a button at the bar's current end, then grows the bar by the button's size. Bars
    /// start as bare padding, so buttons stack. At 96 DPI a vertical bar of height 6 places the
    /// first button at Top 3, grows to 36, and places the next at 33.
    /// </summary>
    private Button PaletteButton(Panel bar, string title, string glyph, bool vertical, Action click, bool primary = false) {
      var button = new Button {
        AccessibleName = title, Text = primary ? "Сохранить" : glyph,
        Font = new Font(primary ? "Segoe UI" : "Segoe UI Symbol", primary ? 9 : 12), BackColor = primary ? lime : panelColor,
        ForeColor = primary ? Color.FromArgb(16, 25, 14) : Color.White, FlatStyle = FlatStyle.Flat,
        TabStop = true, Cursor = Cursors.Hand, UseMnemonic = false,
        Width = Px(primary ? 87 : 32), Height = Px(30),
        Left = vertical ? Px(3) : bar.Width - Px(3),
        Top = vertical ? bar.Height - Px(3) : Px(3)
      };
      button.FlatAppearance.BorderSize = 0;
      button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(207, 251, 152) : Color.FromArgb(64, 70, 84);
      // Adapts the parameterless Action to the Click event signature.
      button.Click += delegate { click(); };
      tips.SetToolTip(button, title);
      bar.Controls.Add(button);
      if (vertical) bar.Height += button.Height; else bar.Width += button.Width;
      return button;
    }

    /// <summary>
    /// Builds both bars hidden; PositionPalette later lays them out and shows them. The order of
    /// additions matters, because SetSystemIcon below reaches the copy and share buttons by index
    /// in actions.Controls.
    /// </summary>
    private void BuildPalette() {
      foreach (var bar in new[] { tools, actions }) {
        bar.BackColor = panelColor; bar.Cursor = Cursors.Default; bar.Visible = false;
        Controls.Add(bar);
      }
      // Each size is only padding (Px(6) across the stacking direction's end); PaletteButton grows
      // it, leaving a 3-pixel margin on each side.
      tools.Size = new Size(Px(38), Px(6)); actions.Size = new Size(Px(6), Px(36));
      PaletteButton(tools, "Выделить заново", "\u26F6", true, ResetSelection);
      foreach (var entry in new[] { Tuple.Create(Tool.Pencil, "Карандаш", "\u270E"), Tuple.Create(Tool.Line, "Линия", "╱"),
        Tuple.Create(Tool.Arrow, "Стрелка", "↗"), Tuple.Create(Tool.Box, "Рамка", "▭"), Tuple.Create(Tool.Highlighter, "Маркер", "▰"),
        Tuple.Create(Tool.Text, "Текст", "T"), Tuple.Create(Tool.Cover, "Закрасить", "■") }) {
        // Each click delegate captures its own tool value.
        Tool target = entry.Item1;
        choices[target] = PaletteButton(tools, entry.Item2, entry.Item3, true, delegate { SetTool(target); });
      }
      colorButton = PaletteButton(tools, "Цвет", "", true, delegate { colors.Show(colorButton, new Point(0, colorButton.Height)); });
      // Attaching the menu also lets a right-click on the button open the colour list.
      colorButton.ContextMenuStrip = colors;
      // The swatch is painted onto the button.
      colorButton.Paint += delegate(object s, PaintEventArgs e) { int size = Px(15); var rect = new Rectangle((colorButton.Width - size) / 2, (colorButton.Height - size) / 2, size, size); using (var dot = new SolidBrush(tool == Tool.Cover ? Color.Black : CurrentInk)) e.Graphics.FillRectangle(dot, rect); e.Graphics.DrawRectangle(Pens.Silver, rect); };
      // The first and third entries reuse the initial ink and markerInk, so the default colours
      // appear checked.
      foreach (var entry in new[] {
        Tuple.Create("Красный", ink), Tuple.Create("Оранжевый", Color.FromArgb(255, 133, 27)),
        Tuple.Create("Жёлтый", markerInk), Tuple.Create("Зелёный", Color.FromArgb(53, 174, 87)),
        Tuple.Create("Синий", Color.FromArgb(41, 128, 237)), Tuple.Create("Белый", Color.White),
        Tuple.Create("Чёрный", Color.Black) }) {
        var item = new ToolStripMenuItem(entry.Item1) { Tag = entry.Item2, AccessibleName = entry.Item1 };
        // Each 16×16 swatch image stays attached to its menu item and is disposed in Dispose.
        var swatch = new Bitmap(16, 16); using (Graphics g = Graphics.FromImage(swatch)) { g.Clear(entry.Item2); g.DrawRectangle(Pens.Gray, 0, 0, 15, 15); }
        item.Image = swatch;
        // The chosen colour goes to markerInk only while the highlighter is active; otherwise it
        // replaces the shared ink.
        item.Click += delegate { if (tool == Tool.Highlighter) markerInk = entry.Item2; else ink = entry.Item2; UpdateSwatch(); };
        colors.Items.Add(item);
      }
      weightButton = PaletteButton(tools, "Толщина линии", "", true, delegate { weights.Show(weightButton, new Point(0, weightButton.Height)); });
      weightButton.ContextMenuStrip = weights;
      // Draws three bars of increasing thickness: 1, 2 and 3 pixels at 96 DPI, at offsets −6, 0
      // and +6 from the centre. The bar at index (int)weight is drawn lime while the button is
      // enabled.
      weightButton.Paint += delegate(object s, PaintEventArgs e) {
        int cx = weightButton.Width / 2, cy = weightButton.Height / 2; Color off = weightButton.Enabled ? Color.White : SystemColors.GrayText;
        for (int i = -1; i <= 1; i++) { int thickness = Math.Max(1, Px(i + 2)); using (var line = new SolidBrush((int)weight == i + 1 && weightButton.Enabled ? lime : off)) e.Graphics.FillRectangle(line, cx - Px(8), cy + i * Px(6) - thickness / 2, Px(16), thickness); }
      };
      foreach (var entry in new[] { Tuple.Create(StrokeWeight.Thin, "Тонкая"), Tuple.Create(StrokeWeight.Regular, "Средняя"), Tuple.Create(StrokeWeight.Thick, "Толстая") }) {
        var item = new ToolStripMenuItem(entry.Item2) { Tag = entry.Item1 };
        // The preview line thickness is 3 pixels scaled by Mark.WeightScale for that weight,
        // centred vertically at y = 8.
        var preview = new Bitmap(16, 16); int thickness = (int)Math.Round(3 * Mark.WeightScale(entry.Item1));
        using (Graphics g = Graphics.FromImage(preview)) g.FillRectangle(Brushes.Black, 1, 8 - thickness / 2, 14, thickness);
        item.Image = preview; item.Click += delegate { weight = entry.Item1; UpdateWeight(); }; weights.Items.Add(item);
      }
      // Undo is the last of the eleven buttons added to the tools bar.
      undo = PaletteButton(tools, "Отменить пометку (Ctrl+Z)", "\u21B6", true, Undo);
      // A primary button ignores the glyph and shows its fixed caption in lime, at a wider size.
      PaletteButton(actions, "Сохранить (Enter или Ctrl+S)", "", false, delegate { Finish(CaptureAction.Save); }, true);
      PaletteButton(actions, "Скопировать изображение (Ctrl+C)", "▣", false, delegate { Finish(CaptureAction.Copy); });
      // Share is disabled when sharing is unavailable; Finish repeats the check for the keyboard
      // path.
      PaletteButton(actions, "Поделиться ссылкой", "↗", false, delegate { Finish(CaptureAction.Share); }).Enabled = canShare;
      // Setting DialogResult on a modal form closes it, so SelectRegion returns null.
      PaletteButton(actions, "Отменить захват (Esc)", "×", false, delegate { DialogResult = DialogResult.Cancel; });
      // Index 1 is the copy button and index 2 is share, following the order in which they were
      // added above.
      SetSystemIcon(actions.Controls[1], "\uE8C8"); SetSystemIcon(actions.Controls[2], "\uE71B");
      SetTool(tool);
    }

    private static void SetSystemIcon(Control button, string glyph) { button.Font = new Font("Segoe MDL2 Assets", 11); button.Text = glyph; }
    /// <summary>
    /// Clamps a value to a range; when minimum exceeds maximum, minimum wins. For example, Fit(500,
    /// 0, 300) = 300, and Fit(10, 20, 5) = 20.
    /// </summary>
    private static int Fit(int value, int minimum, int maximum) { return Math.Max(minimum, Math.Min(value, maximum)); }

    /// <summary>
    /// Runs once each time a new selection is confirmed. It arranges the tools into a grid, then
    /// searches candidate spots for both bars that cover the least of the selection.
    /// </summary>
    private void PositionPalette() {
      // The usable area is the working area of the monitor under the selection's bottom-right
      // pixel, clipped to this form.
      Rectangle usable = Rectangle.Intersect(ClientRectangle, RectangleToClient(Screen.FromPoint(PointToScreen(new Point(selection.Right - 1, selection.Bottom - 1))).WorkingArea));
      int gap = Px(5); usable.Inflate(-gap, -gap);
      // Rows that fit after leaving room for the actions bar, clamped to between 1 and the button
      // count. At 96 DPI with a usable height of 300: (300 − 36 − 5 − 6) / 30 = 8 rows, so the 11
      // buttons need (11 + 7) / 8 = 2 columns.
      int visible = Fit((usable.Height - actions.Height - gap - Px(6)) / Px(30), 1, tools.Controls.Count);
      int columns = (tools.Controls.Count + visible - 1) / visible;
      tools.Size = new Size(Px(6) + columns * Px(32), Px(6) + visible * Px(30));
      // Column-major order: button i goes to column i / visible and row i % visible.
      for (int i = 0; i < tools.Controls.Count; i++) tools.Controls[i].Location = new Point(Px(3) + i / visible * Px(32), Px(3) + i % visible * Px(30));
      // The bars go where they cover the least of the selection.
      int right = selection.Right + gap, left = selection.Left - gap - tools.Width;
      int below = selection.Bottom + gap, above = selection.Top - gap - actions.Height;
      // The tools bar moves to the left side only when the right side overflows and the left side
      // fits; the actions bar goes above by the same rule.
      bool flipTools = right + tools.Width > usable.Right && left >= usable.Left;
      bool flipActions = below + actions.Height > usable.Bottom && above >= usable.Top;
      int rightAlignedX = selection.Right - actions.Width;
      var preferredSide = new Point(rightAlignedX, flipActions ? above : below);
      var otherSide = new Point(rightAlignedX, flipActions ? below : above);
      // These fallback positions, at the bottom and top-right of the usable area, are kept if no
      // candidate pair avoids overlap.
      var bestActions = new Rectangle(Fit(rightAlignedX, usable.Left, usable.Right - actions.Width), usable.Bottom - actions.Height, actions.Width, actions.Height);
      var bestTools = new Rectangle(usable.Right - tools.Width, usable.Top, tools.Width, tools.Height);
      long bestCovered = long.MaxValue;
      // For a fixed actions rectangle, tries 4 × 3 clamped tool positions. It skips any that
      // overlap the actions bar and scores the rest by the total selection area both bars hide.
      // The strict < keeps the earliest of equal scores, and a score of zero ends the search.
      bool TryTools(Rectangle bar) {
        foreach (int x in new[] { flipTools ? left : right, flipTools ? right : left, bar.Left - gap - tools.Width, bar.Right + gap }) foreach (int y in new[] { selection.Bottom - tools.Height, bar.Top - gap - tools.Height, bar.Bottom + gap }) {
          var candidate = new Rectangle(Fit(x, usable.Left, usable.Right - tools.Width), Fit(y, usable.Top, usable.Bottom - tools.Height), tools.Width, tools.Height);
          if (candidate.IntersectsWith(bar)) continue;
          Rectangle onImage = Rectangle.Intersect(candidate, selection), onBar = Rectangle.Intersect(bar, selection);
          // The areas are widened to long so that large multiplied sizes cannot overflow int.
          long covered = (long)onImage.Width * onImage.Height + (long)onBar.Width * onBar.Height;
          if (covered < bestCovered) { bestCovered = covered; bestActions = bar; bestTools = candidate; }
          if (covered == 0) return true;
        }
        return false;
      }
      // Actions positions in order of preference: below or above, right-aligned to the selection,
      // then beside the selection, then the current best.
      foreach (var point in new[] { preferredSide, otherSide,
        new Point(right, selection.Bottom - actions.Height), new Point(selection.Left - gap - actions.Width, selection.Bottom - actions.Height),
        bestActions.Location }) {
        var bar = new Rectangle(Fit(point.X, usable.Left, usable.Right - actions.Width), Fit(point.Y, usable.Top, usable.Bottom - actions.Height), actions.Width, actions.Height);
        if (TryTools(bar)) break;
      }
      actions.Location = bestActions.Location; tools.Location = bestTools.Location;
      tools.Visible = actions.Visible = true;
    }

    /// <summary>
    /// Any open text box is committed first, so typed text survives a tool switch.
    /// </summary>
    private void SetTool(Tool value) {
      EndText(true); tool = value;
      foreach (var pair in choices) { bool selected = pair.Key == tool; pair.Value.ForeColor = selected ? lime : Color.White; pair.Value.BackColor = selected ? Color.FromArgb(51, 68, 47) : panelColor; }
      UpdateSwatch(); UpdateWeight();
    }

    private void UpdateWeight() {
      // Text and cover marks take no stroke weight, so the weight button is disabled for them.
      weightButton.Enabled = tool != Tool.Text && tool != Tool.Cover;
      foreach (ToolStripMenuItem item in weights.Items) { item.Checked = (StrokeWeight)item.Tag == weight; if (item.Checked) { weightButton.AccessibleDescription = item.Text; tips.SetToolTip(weightButton, "Толщина линии · " + item.Text); } }
      weightButton.Invalidate();
    }

    private void UpdateSwatch() {
      colorButton.Enabled = tool != Tool.Cover;
      // Colours are compared by ToArgb because Color equality also compares names, so a named
      // colour would not match an equal ARGB value.
      foreach (ToolStripMenuItem item in colors.Items) { item.Checked = ((Color)item.Tag).ToArgb() == CurrentInk.ToArgb(); if (item.Checked) { colorButton.AccessibleDescription = item.Text; tips.SetToolTip(colorButton, "Цвет: " + item.Text); } }
      colorButton.Invalidate();
    }

    /// <summary>
    /// Discards the text box, all marks and the selection, returning to region-selection mode with
    /// both bars hidden.
    /// </summary>
    private void ResetSelection() {
      EndText(false); editing = false; selection = Rectangle.Empty; start = null; pending = null; marks.Clear();
      tools.Hide(); actions.Hide(); undo.Enabled = false; Invalidate();
    }
    /// <summary>
    /// An open text box is committed as a mark before the last mark is removed.
    /// </summary>
    private void Undo() { EndText(true); if (marks.Count > 0) marks.RemoveAt(marks.Count - 1); undo.Enabled = marks.Count > 0; Invalidate(); }
    /// <summary>
    /// Ignored until a selection exists. Setting DialogResult to OK closes the dialog, after which
    /// SelectRegion reads `action`.
    /// </summary>
    private void Finish(CaptureAction value) { if (!editing || (value == CaptureAction.Share && !canShare)) return; EndText(true); action = value; DialogResult = DialogResult.OK; }

    /// <summary>
    /// The box sits at the click point, clamped to fit in the client area, while the anchor is
    /// stored relative to the selection.
    /// </summary>
    private void BeginText(Point point) {
      EndText(true);
      textOrigin = Relative(point);
      textInput = new TextBox {
        MaxLength = 180, Width = Px(185), AccessibleName = "Текст на снимке"
      };
      textInput.Location = new Point(Fit(point.X, 0, ClientSize.Width - textInput.Width), Fit(point.Y, 0, ClientSize.Height - textInput.Height));
      Controls.Add(textInput); textInput.BringToFront(); textInput.Focus();
    }

    /// <summary>
    /// The field is cleared before disposing, so nested calls return at once. Whitespace-only input
    /// adds no mark, and text marks always use ink.
    /// </summary>
    private void EndText(bool accept) {
      if (textInput == null) return;
      TextBox box = textInput; textInput = null; string value = box.Text.Trim(); box.Dispose();
      if (accept && value.Length > 0) {
        marks.Add(new Mark {
          Tool = Tool.Text, A = textOrigin, B = textOrigin, Text = value, Ink = ink
        });
        undo.Enabled = true; Invalidate();
      }
    }

    /// <summary>
    /// Runs before the text box sees keys. Escape closes an open box first and only cancels the
    /// capture on a second press. The shortcuts apply only while no box is open, so Ctrl+C and
    /// Ctrl+Z keep their editing meaning inside it.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
      if (keyData == Keys.Escape) { if (textInput != null) EndText(false); else DialogResult = DialogResult.Cancel; return true; }
      if (textInput != null) {
        if (keyData == Keys.Enter) { EndText(true); return true; }
      } else if (editing) {
        if (keyData == (Keys.Control | Keys.C)) { Finish(CaptureAction.Copy); return true; }
        if (keyData == Keys.Enter || keyData == (Keys.Control | Keys.S)) { Finish(CaptureAction.Save); return true; }
        if (keyData == (Keys.Control | Keys.Z)) { Undo(); return true; }
      }
      return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Applies the same Escape rule when the key arrives as a KeyDown.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) {
      if (e.KeyCode == Keys.Escape) { if (textInput != null) EndText(false); else DialogResult = DialogResult.Cancel; e.Handled = true; }
      base.OnKeyDown(e);
    }

    /// <summary>
    /// Draws the screenshot, then dims everything outside the selection with black at alpha 102 out
    /// of 255.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
      e.Graphics.DrawImageUnscaled(screen, 0, 0);
      using (var shadow = new Region(ClientRectangle)) {
        using (var brush = new SolidBrush(Color.FromArgb(102, 0, 0, 0))) {
          if (!selection.IsEmpty) shadow.Exclude(selection);
          e.Graphics.FillRegion(brush, shadow);
        }
      }
      if (selection.IsEmpty) return;
      // Marks are stored relative to selection; clip every edit, including in-progress pencil/highlighter drags.
      var state = e.Graphics.Save();
      e.Graphics.SetClip(selection);
      e.Graphics.TranslateTransform(selection.Left, selection.Top);
      DrawMarks(e.Graphics, true); e.Graphics.Restore(state); e.Graphics.DrawRectangle(Pens.White, selection);
    }

    /// <summary>
    /// Converts a client point to selection coordinates, clamped to the selection. For example, a
    /// selection at (100,50) of size 200×100 maps the point (350,40) to (200,0).
    /// </summary>
    private PointF Relative(Point p) { return new PointF(Fit(p.X - selection.X, 0, selection.Width), Fit(p.Y - selection.Y, 0, selection.Height)); }

    /// <summary>
    /// A right click cancels the whole capture. While editing, a click outside the selection only
    /// commits text and starts no drag.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) {
      if (e.Button == MouseButtons.Right) { DialogResult = DialogResult.Cancel; return; }
      if (e.Button != MouseButtons.Left) return;
      if (editing) {
        EndText(true);
        if (!selection.Contains(e.Location)) return;
        if (tool == Tool.Text) { BeginText(e.Location); return; }
        PointF origin = Relative(e.Location);
        pending = new Mark {
          Tool = tool, A = origin, B = origin, Ink = CurrentInk, Weight = weight
        };
        // Only the freehand tools record a point list. Other marks are defined by A and B alone.
        if (tool == Tool.Pencil || tool == Tool.Highlighter) pending.Stroke = new List<PointF> { origin };
        Invalidate();
      }
      // Capturing the mouse keeps move and up events arriving even if the pointer leaves the form
      // mid-drag.
      start = e.Location; Capture = true;
    }

    /// <summary>
    /// While editing, `start` is set only after `pending` has been created, so `pending` is
    /// non-null here. A point is appended only when it differs from the last one.
    /// </summary>
    private void UpdateDrag(Point p) {
      if (start == null) return;
      if (editing) {
        pending.B = Relative(p);
        List<PointF> stroke = pending.Stroke;
        if (stroke != null && stroke[stroke.Count - 1] != pending.B) stroke.Add(pending.B);
      } else {
        // Before editing, the drag rectangle is rounded and clipped to the client area.
        selection = Rectangle.Intersect(ClientRectangle, Rectangle.Round(Mark.Bounds(start.Value, p)));
      }
      Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e) { UpdateDrag(e.Location); }

    /// <summary>
    /// A region smaller than 2 pixels in either direction is discarded. A shape mark is dropped
    /// when its ends differ by under 2 pixels on both axes, while freehand strokes are always kept.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e) {
      if (start == null || e.Button != MouseButtons.Left) return;
      UpdateDrag(e.Location); start = null; Capture = false;
      if (!editing) {
        if (selection.Width < 2 || selection.Height < 2) { selection = Rectangle.Empty; Invalidate(); return; }
        editing = true; undo.Enabled = false; PositionPalette();
      } else if (pending != null) {
        if (pending.Stroke != null || Math.Abs(pending.A.X - pending.B.X) >= 2 || Math.Abs(pending.A.Y - pending.B.Y) >= 2) marks.Add(pending);
        pending = null; undo.Enabled = marks.Count > 0; Invalidate();
      }
    }

    /// <summary>
    /// Disposes the tooltip, the swatch and preview images created for the menus, and the menus
    /// themselves; the captured screen is left to SelectRegion.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        tips.Dispose();
        foreach (var menu in new[] { colors, weights }) {
          foreach (ToolStripItem item in menu.Items) if (item.Image != null) item.Image.Dispose();
          menu.Dispose();
        }
      }
      base.Dispose(disposing);
    }
  }
}
