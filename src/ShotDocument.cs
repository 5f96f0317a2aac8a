/*
 * Keeps the untouched captured bitmap and an ordered list of marks. The constructor, Add and Undo
 * each rebuild Image from a fresh copy of the shot with every mark drawn in order. Each rebuild
 * then overwrites the PNG at path. Undo only has to drop the last mark, because the next render
 * starts again from the clean shot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace Quatetra.PrtSc
{
    /// <summary>
    /// One saved shot and its marks. Every change is written to the PNG at once; a write that fails
    /// throws, and the caller shows the message.
    /// </summary>
    internal sealed class ShotDocument : IDisposable
    {
        readonly string path;
        readonly Bitmap shot;
        readonly List<Mark> marks = new List<Mark>();
        internal Bitmap Image;

        internal ShotDocument(string path, Bitmap shot)
        {
            this.path = path;
            this.shot = shot;
            Render();
        }

        /// <summary>
        /// Lets callers check that a mark exists before calling Undo.
        /// </summary>
        internal int Count { get { return marks.Count; } }

        internal void Add(Mark mark)
        {
            marks.Add(mark);
            Render();
        }

        internal void Undo()
        {
            // Callers must make sure Count is above zero first; on an empty list RemoveAt throws.
            marks.RemoveAt(marks.Count - 1);
            Render();
        }

        void Render()
        {
            // Copying from the kept original means a removed mark never lingers in the result.
            var image = new Bitmap(shot);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Marks are sized from the shot's dimensions, so their widths match those seen
                // when they were created on the same shot.
                foreach (Mark mark in marks) mark.Draw(g, shot.Size);
            }
            // The old image is released only after the new one is complete. Image already holds
            // the new rendering before the file write below, even if that write then throws.
            Image?.Dispose();
            Image = image;
            using (var file = File.Create(path)) image.Save(file, ImageFormat.Png);
        }

        public void Dispose()
        {
            Image?.Dispose();
            shot.Dispose();
        }
    }
}
