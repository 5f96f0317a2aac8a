/*
 * Tests for the canvas and for Mark.Draw. The canvas tests fake mouse input by calling its
 * non-public handlers through reflection. They then read the PNG that the ShotDocument wrote, to
 * check what was saved and what undo removed. The drawing tests render one mark on a small bitmap
 * of a known colour and check chosen pixels against the arithmetic in Mark.Draw. The assembly
 * attribute runs every test in the assembly one at a time, because the tests share the clipboard,
 * an environment variable and files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quatetra.PrtSc.Tests
{
    public class CanvasTests
    {
        /// <summary>
        /// An opaque near-white, so any mark changes the pixel, and an untouched pixel compares
        /// exactly equal.
        /// </summary>
        static readonly Color Paper = Color.FromArgb(255, 250, 250, 250);

        internal static Bitmap Shot(int width, int height)
        {
            var shot = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(shot)) g.Clear(Paper);
            return shot;
        }

        internal static Color Pixel(string path, int x, int y)
        {
            // The bytes are read first, so the Bitmap does not hold the file open while a later
            // render overwrites it.
            using (var image = new Bitmap(new MemoryStream(File.ReadAllBytes(path)))) return image.GetPixel(x, y);
        }

        internal static void Invoke(object target, string name, params object[] args)
        {
            // Reaches protected and other non-public instance methods by name. A wrong name gives
            // a null method and a NullReferenceException.
            target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        static void Drag(Canvas canvas, Point from, Point to)
        {
            // Only the press and the release are sent, with no move events in between.
            Invoke(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0));
            Invoke(canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, to.X, to.Y, 0));
        }

        static Canvas Open(string path, List<string> status)
        {
            // An 800x600 shot in a 428x328 canvas is drawn at half size from (14, 14).
            var canvas = new Canvas { Size = new Size(428, 328), Tool = Tool.Box, Status = status.Add };
            // The document writes the plain shot to path at once, before any mark is drawn.
            canvas.SetDocument(new ShotDocument(path, Shot(800, 600)));
            return canvas;
        }

        [Fact]
        public void BoxDrawnOnTheCanvasIsSavedAndUndone()
        {
            string path = Path.GetTempFileName();
            var status = new List<string>();
            using (Canvas canvas = Open(path, status))
            {
                // With the half-scale mapping from (14,14), canvas points 64 and 164 map to shot
                // points 100 and 300. The box therefore runs from (100,100) to (300,300). Pixel
                // (100,200) lies on its left edge, and (200,200) is inside it.
                Drag(canvas, new Point(64, 64), new Point(164, 164));
                Assert.Equal(1, canvas.Document.Count);
                // The expected first status message after a mark is saved.
                Assert.Equal("Изменения сохранены на компьютере", status[0]);
                Assert.NotEqual(Paper, Pixel(path, 100, 200));
                Assert.Equal(Paper, Pixel(path, 200, 200));
                canvas.Undo();
                Assert.Equal(0, canvas.Document.Count);
                // Undo re-renders and overwrites the file, so the edge pixel is back to paper.
                Assert.Equal(Paper, Pixel(path, 100, 200));
            }
        }

        [Fact]
        public void FailedSaveLeavesItsMessageInStatus()
        {
            // A fresh, unique folder holds the file, so deleting it makes the next save fail
            // without affecting other files.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var status = new List<string>();
            using (Canvas canvas = Open(Path.Combine(folder, "shot.png"), status))
            {
                Directory.Delete(folder, true);
                Drag(canvas, new Point(64, 64), new Point(164, 164));
                // Exactly one status message is expected, and it must name the file. Assert.Single
                // returns that message for the Contains check.
                Assert.Contains("shot.png", Assert.Single(status));
            }
        }

        static Bitmap Draw(Mark mark, int size = 100)
        {
            // At the default size of 100 the drawing unit is 2, so a Regular line is 2 px wide.
            Bitmap image = Shot(size, size);
            using (Graphics g = Graphics.FromImage(image)) mark.Draw(g, image.Size);
            return image;
        }

        [Fact]
        public void EachToolDrawsByItsRule()
        {
            var red = Color.FromArgb(235, 44, 58);
            // The corners are given in reverse. Bounds still yields 20..80, and the 2 px edge
            // covers column 20.
            using (Bitmap box = Draw(new Mark { Tool = Tool.Box, A = new PointF(80, 80), B = new PointF(20, 20) }))
            {
                Assert.Equal(red, box.GetPixel(20, 50));
                Assert.Equal(Paper, box.GetPixel(50, 50));
            }
            // Ink is set to white to show that Cover ignores it.
            using (Bitmap cover = Draw(new Mark { Tool = Tool.Cover, A = new PointF(20, 20), B = new PointF(80, 80), Ink = Color.White }))
                Assert.Equal(Color.FromArgb(255, 0, 0, 0), cover.GetPixel(50, 50));
            using (Bitmap arrow = Draw(new Mark { Tool = Tool.Arrow, A = new PointF(10, 50), B = new PointF(90, 50) }))
            using (Bitmap line = Draw(new Mark { Tool = Tool.Line, A = new PointF(10, 50), B = new PointF(90, 50) }))
            {
                Assert.Equal(red, line.GetPixel(50, 50));
                // (84,46) lies near the upper barb, which runs from about (81.3,45) to (90,50).
                // The plain line leaves that pixel untouched.
                Assert.NotEqual(Paper, arrow.GetPixel(84, 46));
                Assert.Equal(Paper, line.GetPixel(84, 46));
            }
            using (Bitmap marker = Draw(new Mark { Tool = Tool.Highlighter, A = new PointF(10, 50), B = new PointF(90, 50) }))
            {
                // The 10 px translucent stroke blends red with the paper, so the pixel is neither
                // of the two.
                Color mixed = marker.GetPixel(50, 50);
                Assert.NotEqual(Paper, mixed);
                Assert.NotEqual(red, mixed);
            }
            // A one-point stroke takes the dot branch: a 2 px disc centred on (50,50).
            using (Bitmap dot = Draw(new Mark { Tool = Tool.Pencil, A = new PointF(50, 50), B = new PointF(50, 50), Stroke = new List<PointF> { new PointF(50, 50) } }))
                Assert.Equal(red, dot.GetPixel(50, 50));
            using (Bitmap text = Draw(new Mark { Tool = Tool.Text, A = new PointF(10, 10), B = new PointF(10, 10), Text = "ЖЖЖ" }))
            {
                bool inked = false;
                // The text is 16 px high from (10,10), so a 30×16 window is scanned for at least
                // one fully red pixel.
                for (int x = 10; x < 40; x++) for (int y = 10; y < 26; y++) inked |= text.GetPixel(x, y) == red;
                Assert.True(inked);
                Assert.Equal(Paper, text.GetPixel(5, 5));
            }
        }

        [Fact]
        public void WeightWidensTheStroke()
        {
            Assert.True(Mark.WeightScale(StrokeWeight.Thin) < Mark.WeightScale(StrokeWeight.Regular));
            Assert.True(Mark.WeightScale(StrokeWeight.Regular) < Mark.WeightScale(StrokeWeight.Thick));
            // At size 1000 the unit is 4, so Thin is 2 px wide and covers about rows 499 to 501.
            // Thick is 8 px wide and covers about rows 496 to 504. Row 503 separates the two.
            using (Bitmap thin = Draw(new Mark { Tool = Tool.Line, A = new PointF(100, 500), B = new PointF(900, 500), Weight = StrokeWeight.Thin }, 1000))
            using (Bitmap thick = Draw(new Mark { Tool = Tool.Line, A = new PointF(100, 500), B = new PointF(900, 500), Weight = StrokeWeight.Thick }, 1000))
            {
                Assert.Equal(Paper, thin.GetPixel(500, 503));
                Assert.NotEqual(Paper, thick.GetPixel(500, 503));
            }
        }
    }
}
