/*
 * A WinForms control that shows a screenshot scaled to fit and turns left-button mouse gestures
 * into marks on it. A press is mapped to image pixels. The text tool asks for text in a modal
 * dialog and applies the mark at once. Other tools record a start point and capture the mouse;
 * moves rebuild a preview, and release commits a mark if the drag is long enough. Apply and Undo
 * pass changes to the document and report the outcome through Status, which must be set before any
 * mark is applied or undone.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Quatetra.PrtSc
{
    internal sealed class Canvas : Control
    {
        internal ShotDocument Document;
        internal Tool Tool;
        internal Action<string> Status;
        /// <summary>
        /// Drag start in image pixels; non-null only while a drag is in progress.
        /// </summary>
        PointF? start;
        Mark preview;

        internal Canvas()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(243, 244, 240);
            Dock = DockStyle.Fill;
            Cursor = Cursors.Cross;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        /// <summary>
        /// Fits the image into the control with a 14-pixel margin per side and centers it; small
        /// images are scaled up too. Example: a 828x628 control and a 1600x1200 image give scale
        /// 0.5, so an 800x600 rect at (14,14).
        /// </summary>
        RectangleF Target()
        {
            Size s = Document.Image.Size;
            float scale = Math.Min((float)Math.Max(1, Width - 28) / s.Width, (float)Math.Max(1, Height - 28) / s.Height);
            float w = s.Width * scale, h = s.Height * scale;
            return new RectangleF((Width - w) / 2, (Height - h) / 2, w, h);
        }

        // Курсор над рабочей областью → координаты снимка
        PointF? ToPixel(Point p, bool clamp = false)
        {
            // Without clamp, points outside the picture give null; with clamp, they are pinned to
            // the range 0..size on each axis. Example: picture at X=14, 800 wide, image 1600 wide:
            // screen X 414 maps to (414-14)*1600/800 = 800.
            if (Document == null) return null;
            RectangleF t = Target();
            if (!clamp && !t.Contains(p)) return null;
            Size s = Document.Image.Size;
            return new PointF(Math.Min(s.Width, Math.Max(0, (p.X - t.X) * s.Width / t.Width)),
                              Math.Min(s.Height, Math.Max(0, (p.Y - t.Y) * s.Height / t.Height)));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Document == null)
            {
                TextRenderer.DrawText(e.Graphics, "Сделайте первый снимок\r\nCtrl + Shift + 2", Font, ClientRectangle, SystemColors.GrayText,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            RectangleF t = Target();
            Bitmap bmp = Document.Image;
            e.Graphics.DrawImage(bmp, t);
            // Only the in-progress preview is drawn here; clip and transform let it draw in
            // image-pixel coordinates without spilling outside the picture.
            if (preview != null)                // оверлей поверх снимка
            {
                e.Graphics.SetClip(t);
                e.Graphics.TranslateTransform(t.X, t.Y);
                e.Graphics.ScaleTransform(t.Width / bmp.Width, t.Height / bmp.Height);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                preview.Draw(e.Graphics, bmp.Size);
            }
        }

        internal void SetDocument(ShotDocument doc)
        {
            // The previous document is disposed, so the canvas owns the document it is given; any
            // unfinished drag is dropped.
            Document?.Dispose();
            Document = doc;
            start = null;
            preview = null;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            PointF? p = ToPixel(e.Location);
            if (p == null) return;
            if (Tool == Tool.Text)
            {
                string text = AskText();
                if (!string.IsNullOrWhiteSpace(text))
                    Apply(new Mark { Tool = Tool.Text, A = p.Value, B = p.Value, Text = text.Trim() });
            }
            else
            {
                start = p;
                // Capture keeps mouse events coming when the drag leaves the control; clamping in
                // move and up pins the point to the picture edge.
                Capture = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            PointF? p = ToPixel(e.Location, true);
            if (start != null && p != null)
            {
                preview = new Mark { Tool = Tool, A = start.Value, B = p.Value };
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            PointF? p = ToPixel(e.Location, true);
            // Drags under 2 image pixels on both axes count as clicks and are discarded, e.g.
            // (10,10) to (11,11.5).
            if (start != null && p != null && (Math.Abs(start.Value.X - p.Value.X) >= 2 || Math.Abs(start.Value.Y - p.Value.Y) >= 2))
                Apply(new Mark { Tool = Tool, A = start.Value, B = p.Value });
            // State is cleared on every left release, committed or not.
            start = null;
            preview = null;
            Capture = false;
            Invalidate();
        }

        string AskText()
        {
            // Returns the entered text on OK, or null on cancel or close; input is limited to 180
            // characters.
            using (var f = new Form
            {
                Text = "Текст на снимке",
                ClientSize = new Size(330, 88),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
            })
            {
                var box = new TextBox { Left = 12, Top = 12, Width = 306, MaxLength = 180 };
                var ok = new Button { Text = "Добавить", Left = 142, Top = 47, Width = 85, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Отмена", Left = 233, Top = 47, Width = 85, DialogResult = DialogResult.Cancel };
                f.Controls.AddRange(new Control[] { box, ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                return f.ShowDialog(FindForm()) == DialogResult.OK ? box.Text : null;
            }
        }

        void Apply(Mark mark)
        {
            // Failures from the document are reported as status text instead of propagating; the
            // repaint happens either way.
            try
            {
                Document.Add(mark);
                Status("Изменения сохранены на компьютере");
            }
            catch (Exception ex) { Status(ex.Message); }
            Invalidate();
        }

        internal void Undo()
        {
            // Does nothing with no document or no marks left.
            if (Document == null || Document.Count == 0) return;
            try { Document.Undo(); Status("Пометка отменена"); }
            catch (Exception ex) { Status(ex.Message); }
            Invalidate();
        }
    }
}
