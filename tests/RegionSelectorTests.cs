/*
 * Tests the region selector on a fake 400×300 screen: half blue and half lime, so a rendered cut
 * shows where it was taken. Each test shows the window and pumps messages. It then sends mouse and
 * key input through the selector's non-public handlers. It checks private state (selection, marks,
 * action) and DialogResult, and renders the selection through RenderSelection, all by reflection.
 * Palette buttons are found by AccessibleName, so changing those names breaks these tests.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static Quatetra.PrtSc.Tests.CanvasTests;

namespace Quatetra.PrtSc.Tests
{
    public class RegionSelectorTests
    {
        static RegionSelector Open(bool canShare = true)
        {
            // Left half blue, right half green, so the rendered selection shows where it was cut.
            var screen = new Bitmap(400, 300);
            using (Graphics g = Graphics.FromImage(screen))
            {
                g.Clear(Color.Blue);
                g.FillRectangle(Brushes.Lime, 200, 0, 200, 300);
            }
            // The bounds given match the bitmap exactly, so drag points and bitmap pixels use the
            // same coordinates.
            var selector = new RegionSelector(screen, new Rectangle(0, 0, 400, 300), canShare);
            selector.Show();
            // Pumping messages lets the window finish showing before any input is simulated.
            for (int i = 0; i < 10; i++) Application.DoEvents();
            return selector;
        }

        static void Drag(RegionSelector selector, int x1, int y1, int x2, int y2, MouseButtons button = MouseButtons.Left)
        {
            Invoke(selector, "OnMouseDown", new MouseEventArgs(button, 1, x1, y1, 0));
            // A move to the end point comes before the release, as in a real drag.
            Invoke(selector, "OnMouseMove", new MouseEventArgs(button, 1, x2, y2, 0));
            Invoke(selector, "OnMouseUp", new MouseEventArgs(button, 1, x2, y2, 0));
        }

        static void Key(RegionSelector selector, Keys keys)
        {
            var message = new Message();
            // Reflection passes an empty message, because ProcessCmdKey takes it by reference.
            Invoke(selector, "ProcessCmdKey", message, keys);
        }

        static Button PaletteButton(RegionSelector selector, string title)
        {
            // Searches only buttons inside the selector's panels. Single throws if no button, or
            // more than one, has the title.
            return selector.Controls.OfType<Panel>().SelectMany(bar => bar.Controls.OfType<Button>()).Single(button => button.AccessibleName == title);
        }

        static void Click(RegionSelector selector, string title)
        {
            PaletteButton(selector, title).PerformClick();
        }

        static T Field<T>(RegionSelector selector, string name)
        {
            return (T)typeof(RegionSelector).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(selector);
        }

        static Bitmap Render(RegionSelector selector)
        {
            return (Bitmap)typeof(RegionSelector).GetMethod("RenderSelection", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(selector, null);
        }

        [Fact]
        public void SelectionMarkedAndSavedWithEnter()
        {
            using (RegionSelector selector = Open())
            {
                // The selection from (150,50) to (250,150) straddles the colour border at x=200.
                // That is why the 100×100 render is blue on its left and lime on its right.
                Drag(selector, 150, 50, 250, 150);
                Click(selector, "Рамка");
                // In selection coordinates the box runs from 10 to 90. Pixel (10,30) lies on its
                // left edge, and (5,50) and (95,50) lie outside it.
                Drag(selector, 160, 60, 240, 140);
                Key(selector, Keys.Enter);
                Assert.Equal(DialogResult.OK, selector.DialogResult);
                Assert.Equal(CaptureAction.Save, Field<CaptureAction>(selector, "action"));
                using (Bitmap shot = Render(selector))
                {
                    Assert.Equal(new Size(100, 100), shot.Size);
                    Assert.Equal(Color.Blue.ToArgb(), shot.GetPixel(5, 50).ToArgb());
                    Assert.Equal(Color.Lime.ToArgb(), shot.GetPixel(95, 50).ToArgb());
                    Assert.Equal(Color.FromArgb(235, 44, 58).ToArgb(), shot.GetPixel(10, 30).ToArgb());
                }
            }
        }

        [Fact]
        public void EscapeAndRightClickCancel()
        {
            using (RegionSelector selector = Open())
            {
                Key(selector, Keys.Escape);
                Assert.Equal(DialogResult.Cancel, selector.DialogResult);
            }
            using (RegionSelector selector = Open())
            {
                Drag(selector, 150, 50, 250, 150);
                // A right-button drag after a selection is expected to cancel the whole selector.
                Drag(selector, 160, 60, 170, 70, MouseButtons.Right);
                Assert.Equal(DialogResult.Cancel, selector.DialogResult);
            }
        }

        [Fact]
        public void TinyDragSelectsNothing()
        {
            using (RegionSelector selector = Open())
            {
                // The drag is only one pixel wide, so no selection is expected, and Enter should
                // then leave the window open.
                Drag(selector, 150, 50, 151, 150);
                Assert.True(Field<Rectangle>(selector, "selection").IsEmpty);
                Key(selector, Keys.Enter);
                Assert.Equal(DialogResult.None, selector.DialogResult);
            }
        }

        [Fact]
        public void UndoDropsTheLastMark()
        {
            using (RegionSelector selector = Open())
            {
                Drag(selector, 150, 50, 250, 150);
                Click(selector, "Рамка");
                Drag(selector, 160, 60, 240, 140);
                Click(selector, "Закрасить");
                Drag(selector, 160, 60, 240, 140);
                Key(selector, Keys.Control | Keys.Z);
                // After the box and the cover, Ctrl+Z should leave only the box.
                Assert.Equal(Tool.Box, Assert.Single(Field<List<Mark>>(selector, "marks")).Tool);
            }
        }

        [Fact]
        public void ShareIsRefusedWhenSharingIsOff()
        {
            using (RegionSelector selector = Open(false))
            {
                Drag(selector, 150, 50, 250, 150);
                // With sharing off, the button is disabled, so PerformClick should not raise Click
                // and the selector stays open.
                Click(selector, "Поделиться ссылкой");
                Assert.Equal(DialogResult.None, selector.DialogResult);
                Assert.False(PaletteButton(selector, "Поделиться ссылкой").Enabled);
            }
        }
    }
}
