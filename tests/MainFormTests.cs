using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Quatetra.PrtSc.Tests.CanvasTests;

namespace Quatetra.PrtSc.Tests
{
    public class MainFormTests
    {
        internal static string Status(MainForm form)
        {
            return form.Controls.OfType<StatusStrip>().Single().Items[0].Text;
        }

        [Fact]
        public void SaveWritesToPicturesAndShowsTheShot()
        {
            // Mono reads HOME once per process, but the Pictures folder anew from XDG_PICTURES_DIR.
            string pictures = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", pictures);
            try
            {
                using (var form = new MainForm())
                {
                    form.Take(Shot(40, 30), CaptureAction.Save);
                    string path = Directory.GetFiles(pictures, "*.png").Single();
                    Assert.Equal(new Size(40, 30), form.Controls.OfType<Canvas>().Single().Document.Image.Size);
                    Assert.Contains(path, Status(form));
                    Assert.Equal(Color.FromArgb(250, 250, 250).ToArgb(), Pixel(path, 20, 15).ToArgb());
                }
            }
            finally { Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", null); }
        }

        [Fact]
        public void CopyPutsTheShotOnTheClipboard()
        {
            Clipboard.Clear();
            using (var form = new MainForm())
            {
                form.Take(Shot(40, 30), CaptureAction.Copy);
                Assert.True(Clipboard.ContainsImage());
                Assert.Null(form.Controls.OfType<Canvas>().Single().Document);
            }
        }
    }
}
