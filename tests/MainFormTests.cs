/*
 * Drives MainForm.Take for each capture action and checks the result through the status bar, the
 * canvas, the clipboard and the files written. Status text is read from the first item of the
 * form's only StatusStrip. Sharing is tested against an HttpListener in the same process, started
 * on a port that was just free, and also with nothing listening at all.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Quatetra.PrtSc.Tests.CanvasTests;

namespace Quatetra.PrtSc.Tests
{
    public class MainFormTests
    {
        internal static string Status(MainForm form)
        {
            // Item 0 is the status label that the constructor added to the bar.
            return form.Controls.OfType<StatusStrip>().Single().Items[0].Text;
        }

        [Fact]
        public void SaveWritesToPicturesAndShowsTheShot()
        {
            // Mono reads HOME once per process, but the Pictures folder anew from XDG_PICTURES_DIR.
            string pictures = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Points the Pictures folder at a unique temporary path. The finally block clears the
            // variable again, so later tests are not affected.
            Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", pictures);
            try
            {
                using (var form = new MainForm())
                {
                    // Save takes the default branch, so exactly one PNG should appear. The canvas
                    // should show the 40×30 shot, and with no marks the pixel stays
                    // paper-coloured.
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
                // Copy should leave the canvas without a document.
                Assert.Null(form.Controls.OfType<Canvas>().Single().Document);
            }
        }

        static string FreeAddress()
        {
            // Port 0 lets the system pick a free port. The probe stops at once so the listener can
            // take that port. HttpListener prefixes must end with "/".
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        [Fact]
        public void SharePostsThePngAndCopiesTheLink()
        {
            string address = FreeAddress();
            // The object initializer replaces the configured ShareUrl after the constructor has
            // read it.
            using (var listener = new HttpListener { Prefixes = { address } })
            using (var form = new MainForm { ShareUrl = address })
            {
                listener.Start();
                string type = null;
                byte[] png = null;
                // Serves exactly one request. Take blocks in UploadData on the test thread until
                // this reply is closed, and Join makes the captured type and body visible
                // afterwards.
                var server = new Thread(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    var body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    type = context.Request.ContentType;
                    png = body.ToArray();
                    // The reply is a bare link, as Take expects. Take trims it and copies it.
                    byte[] link = System.Text.Encoding.UTF8.GetBytes(address + "shot.png");
                    context.Response.OutputStream.Write(link, 0, link.Length);
                    context.Response.Close();
                });
                server.Start();
                form.Take(Shot(40, 30), CaptureAction.Share);
                server.Join();
                Assert.Equal("image/png", type);
                using (var shot = new Bitmap(new MemoryStream(png)))
                {
                    Assert.Equal(new Size(40, 30), shot.Size);
                    Assert.Equal(Color.FromArgb(250, 250, 250).ToArgb(), shot.GetPixel(20, 15).ToArgb());
                }
                Assert.Equal(address + "shot.png", Clipboard.GetText());
                Assert.Contains(address + "shot.png", Status(form));
            }
        }

        [Fact]
        public void ShareWithNobodyListeningLeavesTheErrorInStatus()
        {
            // With nothing listening the connection is refused. The exception is caught in Take,
            // its message fills the status, and no link message or document appears.
            using (var form = new MainForm { ShareUrl = FreeAddress() })
            {
                form.Take(Shot(40, 30), CaptureAction.Share);
                Assert.NotEmpty(Status(form));
                Assert.DoesNotContain("Ссылка", Status(form));
                Assert.Null(form.Controls.OfType<Canvas>().Single().Document);
            }
        }
    }
}
