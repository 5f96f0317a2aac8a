/*
 * Main window that puts a marking canvas between a tool strip and a status bar, and turns a
 * finished capture into one of three outcomes. Ctrl+Shift+2 calls RegionSelector.SelectRegion,
 * which returns the bitmap and the chosen CaptureAction, and a non-null bitmap goes to Take. Take
 * either copies the image to the clipboard, or posts it as PNG to ShareUrl and copies the text
 * reply, or gives the canvas a new ShotDocument saved in the Pictures folder. The canvas, Take and
 * the selector's outcome all report through the one status label. Any exception inside Take ends
 * up as that label's text.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace Quatetra.PrtSc
{
    internal sealed class MainForm : Form
    {
        readonly Canvas canvas = new Canvas();
        readonly ToolStrip tools = new ToolStrip();
        readonly ToolStripStatusLabel status = new ToolStripStatusLabel();
        /// <summary>
        /// Read once from the app settings key "ShareUrl". When it is null or empty, the selector
        /// is told that sharing is off. The field is internal and writable, so a test can point it
        /// at its own listener after construction.
        /// </summary>
        internal string ShareUrl = ConfigurationManager.AppSettings["ShareUrl"];

        internal MainForm()
        {
            Text = "Quatetra.PrtSc";
            ClientSize = new Size(800, 560);
            KeyPreview = true;
            // The canvas reports its own messages through this callback, so they land in the same
            // label that Take writes.
            canvas.Status = text => status.Text = text;
            // Each pair is a tool and its button caption. The order of the pairs is the order of
            // the buttons on the strip.
            foreach (var entry in new[] { Tuple.Create(Tool.Pencil, "Карандаш"), Tuple.Create(Tool.Line, "Линия"), Tuple.Create(Tool.Arrow, "Стрелка"),
                Tuple.Create(Tool.Box, "Рамка"), Tuple.Create(Tool.Highlighter, "Маркер"), Tuple.Create(Tool.Text, "Текст"), Tuple.Create(Tool.Cover, "Закрасить") })
            {
                // Tag holds the Tool, which marks this as a tool button for the click loop below.
                // The button starts checked only if it matches the canvas's current tool.
                var button = new ToolStripButton(entry.Item2) { Tag = entry.Item1, Checked = entry.Item1 == canvas.Tool };
                // Each iteration captures its own entry and button. After the canvas tool changes,
                // the loop checks only the clicked button, so the tool buttons act as a radio
                // group.
                button.Click += delegate
                {
                    canvas.Tool = entry.Item1;
                    foreach (ToolStripItem item in tools.Items)
                        if (item.Tag is Tool) ((ToolStripButton)item).Checked = item == button;
                };
                tools.Items.Add(button);
            }
            // The undo button has no Tag, so the check loop in the tool handlers never touches it.
            tools.Items.Add(new ToolStripSeparator());
            tools.Items.Add(new ToolStripButton("Отменить пометку (Ctrl+Z)", null, delegate { canvas.Undo(); }));
            var bar = new StatusStrip();
            bar.Items.Add(status);
            Controls.AddRange(new Control[] { canvas, tools, bar });
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true consumes the key, so Ctrl+Z undoes the last mark wherever the focus
            // is.
            if (keyData == (Keys.Control | Keys.Z)) { canvas.Undo(); return true; }
            // Keys.D2 is the digit 2 on the main row, so the shortcut is Ctrl+Shift+2.
            if (keyData == (Keys.Control | Keys.Shift | Keys.D2))
            {
                // A null bitmap means the selection ended without a shot, and nothing else
                // happens.
                Bitmap shot = RegionSelector.SelectRegion(out CaptureAction action, !string.IsNullOrEmpty(ShareUrl));
                if (shot != null) Take(shot, action);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Dispatches on the action: Copy and Share return early, and every other value falls
        /// through to the save branch.
        /// </summary>
        internal void Take(Bitmap shot, CaptureAction action)
        {
            try
            {
                if (action == CaptureAction.Copy)
                {
                    // Copy leaves the canvas document as it was; the Copy test expects it to stay
                    // null.
                    Clipboard.SetImage(shot);
                    status.Text = "Снимок скопирован в буфер обмена";
                    return;
                }
                if (action == CaptureAction.Share)
                {
                    using (var png = new MemoryStream())
                    using (var web = new WebClient())
                    {
                        shot.Save(png, ImageFormat.Png);
                        web.Headers[HttpRequestHeader.ContentType] = "image/png";
                        string link = Encoding.UTF8.GetString(web.UploadData(ShareUrl, png.ToArray())).Trim();
                        Clipboard.SetText(link);
                        status.Text = "Ссылка скопирована: " + link;
                    }
                    return;
                }
                // CreateDirectory creates the Pictures folder if it is missing, and returns it as
                // it is otherwise.
                string folder = Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)).FullName;
                // Time parts use dots instead of colons, because a colon is not allowed in a
                // Windows file name.
                string path = Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + ".png");
                // The ShotDocument constructor renders the image and writes the PNG straight away.
                // If that write fails, the exception reaches the catch below, and the status shows
                // the error instead of this message.
                canvas.SetDocument(new ShotDocument(path, shot));
                status.Text = "Снимок сохранён: " + path;
            }
            catch (Exception ex) { status.Text = ex.Message; }
        }
    }
}
