/*
 * Tests the Images conversion API end to end against real files and a local HTTP server. The
 * WebServer fixture is created once for the class. It unpacks the native library, makes a
 * temporary root folder and serves that folder over loopback from a background thread until it is
 * disposed. Each test instance writes a PNG, a JPEG and a WebP of the same two-colour picture into
 * its own subfolder. Path-based tests read those files directly, and URL-based tests fetch the
 * same files through the server. Results are checked by magic bytes, exact size and tolerant
 * colour samples.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lanrevo.Image.Webp;
using Xunit;

namespace Lanrevo.Image.Webp.Tests
{
    /// <summary>
    /// Unpacks the native library once and serves the folder Root on loopback for the URL calls.
    /// </summary>
    public sealed class WebServer : IDisposable
    {
        /// <summary>
        /// A GUID-named folder under the temp path, so separate fixture instances never share
        /// files; Dispose deletes it with all of its contents.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "webp-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Ends with a slash, so tests only append a subfolder and a file name.
        /// </summary>
        public readonly string Url;
        private readonly HttpListener listener = new HttpListener();

        public WebServer()
        {
            Images.Initialization();
            Directory.CreateDirectory(Root);
            // Port 0 lets the OS pick a free port. The probe is stopped again so that HttpListener
            // can bind to that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // A background thread, so a blocked GetContext cannot keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, and returning here ends the
                // thread.
                try { context = listener.GetContext(); } catch (Exception) { return; }
                // The URL path maps onto Root, for example /abc/src.webp to Root/abc/src.webp.
                string file = Path.Combine(Root, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(file))
                {
                    byte[] body = File.ReadAllBytes(file);
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    // MissingFileOrUrl_ThrowsToCaller relies on this 404 to see a WebException
                    // with NotFound.
                    context.Response.StatusCode = 404;
                }
                // Closing the response sends it, including the empty 404 body.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // Closes the listener before deleting the folder, so the serving thread stops before
            // its files go away.
            listener.Close();
            Directory.Delete(Root, true);
        }
    }

    public class ImagesTests : IClassFixture<WebServer>
    {
        /// <summary>
        /// 64x48 keeps halves and quarters whole: red covers x 0–31, blue covers x 32–63, and the
        /// transparent corner is 16x12.
        /// </summary>
        private const int W = 64, H = 48;
        private readonly string dir, url, png, jpg, webp, missing;

        // Sources: left half red, right half blue; the PNG and the WebP have a transparent top-left corner.
        public ImagesTests(WebServer server)
        {
            // xUnit builds a new class instance for each test, so every test gets a fresh
            // subfolder and fresh source files.
            string name = Guid.NewGuid().ToString("N");
            dir = Path.Combine(server.Root, name);
            url = server.Url + name + "/";
            Directory.CreateDirectory(dir);
            png = Path.Combine(dir, "src.png");
            jpg = Path.Combine(dir, "src.jpg");
            webp = Path.Combine(dir, "src.webp");
            missing = Path.Combine(dir, "missing.png");
            Draw(true).Save(png, System.Drawing.Imaging.ImageFormat.Png);
            // The JPEG is drawn without the transparent corner because JPEG keeps no alpha.
            Draw(false).Save(jpg, System.Drawing.Imaging.ImageFormat.Jpeg);
            // The WebP source is produced by the library under test, at quality 90.
            Images.BitmapToImage(Draw(true), webp, 90);
        }

        private static Bitmap Draw(bool transparentCorner)
        {
            // GDI+ creates this Bitmap as 32bpp ARGB, so the corner can really be transparent.
            var bmp = new Bitmap(W, H);
            using (var g = Graphics.FromImage(bmp))
            {
                g.FillRectangle(Brushes.Red, 0, 0, W / 2, H);
                g.FillRectangle(Brushes.Blue, W / 2, 0, W / 2, H);
                if (transparentCorner)
                {
                    // SourceCopy replaces the red pixels with the transparent colour instead of
                    // blending it over them, which would leave them red.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    g.FillRectangle(new SolidBrush(Color.Transparent), 0, 0, W / 4, H / 4);
                }
            }
            return bmp;
        }

        private string Dest(string name)
        {
            return Path.Combine(dir, name);
        }

        private static void AssertClose(Color expected, Color actual)
        {
            // The tolerance of 48 per channel leaves room for lossy WebP, JPEG and resampling
            // error.
            Assert.True(Math.Abs(expected.A - actual.A) < 48 && Math.Abs(expected.R - actual.R) < 48
                && Math.Abs(expected.G - actual.G) < 48 && Math.Abs(expected.B - actual.B) < 48,
                "expected " + expected + ", got " + actual);
        }

        /// <summary>
        /// The bitmap has the size asked for and the source's colours; corner is the top-left colour, or null where not checked.
        /// </summary>
        private static void AssertPicture(Bitmap bmp, int width, int height, Color? corner)
        {
            Assert.Equal(width, bmp.Width);
            Assert.Equal(height, bmp.Height);
            // Worked points for 64x48: red is sampled at (16,36), below the transparent corner;
            // blue at (48,24); the corner at (6,4), inside the 16x12 corner. For 32x20 the points
            // are (8,15), (24,10) and (3,2).
            AssertClose(Color.Red, bmp.GetPixel(width / 4, height * 3 / 4));
            AssertClose(Color.Blue, bmp.GetPixel(width * 3 / 4, height / 2));
            if (corner.HasValue)
            {
                Color actual = bmp.GetPixel(width / 10, height / 10);
                // For an expected transparent corner only alpha is checked, because the colour
                // channels of transparent pixels may vary after encoding.
                if (corner.Value.A == 0)
                    Assert.True(actual.A < 48, "expected transparent, got " + actual);
                else
                    AssertClose(corner.Value, actual);
            }
        }

        /// <summary>
        /// The file is of the format named by its magic bytes ("png", "jpeg" or "webp") and shows the picture.
        /// </summary>
        private static void AssertFile(string path, string format, int width, int height, Color? corner)
        {
            byte[] head = File.ReadAllBytes(path);
            // PNG starts with 0x89 'P', JPEG with 0xFF 0xD8, and a WebP RIFF file has "WEBP" at
            // byte 8. Anything else counts as "other".
            string actual = head[0] == 0x89 && head[1] == 'P' ? "png"
                : head[0] == 0xFF && head[1] == 0xD8 ? "jpeg"
                : head.Length > 12 && System.Text.Encoding.ASCII.GetString(head, 8, 4) == "WEBP" ? "webp" : "other";
            Assert.Equal(format, actual);
            // WebP output is read back through the library itself; the other formats are loaded by
            // GDI+.
            using (Bitmap bmp = format == "webp" ? Images.WebpToBitmap(path) : new Bitmap(path))
            {
                AssertPicture(bmp, width, height, corner);
            }
        }

        [Fact]
        public void Initialization_WritesNativeLibraryIntoCurrentFolder()
        {
            // Deleting the DLL first proves that Initialization writes it again; its length must
            // equal the embedded resource's.
            File.Delete("libwebp_x64.dll");
            Images.Initialization();
            using (Stream resource = typeof(Images).Assembly.GetManifestResourceStream("libwebp_x64.dll"))
            {
                Assert.True(resource.Length > 0);
                Assert.Equal(resource.Length, new FileInfo("libwebp_x64.dll").Length);
            }
        }

        [Fact]
        public void BitmapToWebpStream_EncodesLossyWebp()
        {
            // The stream is copied to disk so AssertFile can check magic bytes and pixels.
            using (Stream stream = Images.BitmapToWebpStream(Draw(true), 80))
            using (var file = File.Create(Dest("a.webp")))
            {
                stream.CopyTo(file);
            }
            AssertFile(Dest("a.webp"), "webp", W, H, Color.Transparent);
        }

        [Fact]
        public void BitmapToImage_SavesWebpFile()
        {
            // The source has no transparent corner, so the corner must come out red.
            Assert.True(Images.BitmapToImage(Draw(false), Dest("a.webp"), 80));
            AssertFile(Dest("a.webp"), "webp", W, H, Color.Red);
        }

        [Fact]
        public void WebpToBitmap_KeepsAlpha()
        {
            AssertPicture(Images.WebpToBitmap(webp), W, H, Color.Transparent);
        }

        [Fact]
        public void ResizeWebP_FastAndQuality()
        {
            // 32x20 differs from the 64x48 aspect ratio, so the checks show the exact size asked
            // for is produced, not a fitted one.
            Assert.True(Images.ResizeWebP(webp, Dest("fast.webp"), 32, 20, true));
            Assert.True(Images.ResizeWebP(webp, Dest("quality.webp"), 32, 20, false));
            AssertFile(Dest("fast.webp"), "webp", 32, 20, Color.Transparent);
            AssertFile(Dest("quality.webp"), "webp", 32, 20, Color.Transparent);
        }

        [Fact]
        public void ResizeJpeg_WritesJpeg()
        {
            Assert.True(Images.ResizeJpeg(jpg, Dest("a.jpg"), 32, 20, true));
            AssertFile(Dest("a.jpg"), "jpeg", 32, 20, Color.Red);
        }

        [Fact]
        public void ResizePng_WritesPngWithAlpha()
        {
            Assert.True(Images.ResizePng(png, Dest("a.png"), 32, 20));
            AssertFile(Dest("a.png"), "png", 32, 20, Color.Transparent);
        }

        [Fact]
        public void JpegToWebP_SameSizeAndResized()
        {
            Assert.True(Images.JpegToWebP(jpg, Dest("a.webp")));
            Assert.True(Images.JpegToWebP(jpg, Dest("b.webp"), 32, 20));
            AssertFile(Dest("a.webp"), "webp", W, H, Color.Red);
            AssertFile(Dest("b.webp"), "webp", 32, 20, Color.Red);
        }

        [Fact]
        public void PngToWebP_SameSizeAndResized()
        {
            Assert.True(Images.PngToWebP(png, Dest("a.webp")));
            Assert.True(Images.PngToWebP(png, Dest("b.webp"), 32, 20));
            AssertFile(Dest("a.webp"), "webp", W, H, Color.Transparent);
            AssertFile(Dest("b.webp"), "webp", 32, 20, Color.Transparent);
        }

        [Fact]
        public void WebPToJpeg_SameSizeAndResized()
        {
            Assert.True(Images.WebPToJpeg(webp, Dest("a.jpg")));
            Assert.True(Images.WebPToJpeg(webp, Dest("b.jpg"), 32, 20, true));
            // A corner of null skips the corner check, because JPEG drops the alpha.
            AssertFile(Dest("a.jpg"), "jpeg", W, H, null);
            AssertFile(Dest("b.jpg"), "jpeg", 32, 20, null);
        }

        [Fact]
        public void WebPToPng_SameSizeAndResized()
        {
            Assert.True(Images.WebPToPng(webp, Dest("a.png"), true));
            Assert.True(Images.WebPToPng(webp, Dest("b.png"), 32, 20));
            AssertFile(Dest("a.png"), "png", W, H, Color.Transparent);
            AssertFile(Dest("b.png"), "png", 32, 20, Color.Transparent);
        }

        [Fact]
        public void WebpToBitmapFromWeb_ReadsUrl()
        {
            AssertPicture(Images.WebpToBitmapFromWeb(url + "src.webp"), W, H, Color.Transparent);
        }

        [Fact]
        public void ResizeWebPFromWeb_WritesWebp()
        {
            Assert.True(Images.ResizeWebPFromWeb(url + "src.webp", Dest("a.webp"), 32, 20));
            AssertFile(Dest("a.webp"), "webp", 32, 20, Color.Transparent);
        }

        [Fact]
        public void ResizeJpegFromWeb_WritesJpeg()
        {
            Assert.True(Images.ResizeJpegFromWeb(url + "src.jpg", Dest("a.jpg"), 32, 20));
            AssertFile(Dest("a.jpg"), "jpeg", 32, 20, Color.Red);
        }

        [Fact]
        public void ResizePngForWeb_WritesPng()
        {
            Assert.True(Images.ResizePngForWeb(url + "src.png", Dest("a.png"), 32, 20, true));
            AssertFile(Dest("a.png"), "png", 32, 20, Color.Transparent);
        }

        [Fact]
        public void JpegToWebPFromWeb_WritesWebp()
        {
            Assert.True(Images.JpegToWebPFromWeb(url + "src.jpg", Dest("a.webp")));
            AssertFile(Dest("a.webp"), "webp", W, H, Color.Red);
        }

        [Fact]
        public void PngToWebPFromWeb_SameSizeAndResized()
        {
            Assert.True(Images.PngToWebPFromWeb(url + "src.png", Dest("a.webp")));
            Assert.True(Images.PngToWebPFromWeb(url + "src.png", Dest("b.webp"), 32, 20));
            AssertFile(Dest("a.webp"), "webp", W, H, Color.Transparent);
            AssertFile(Dest("b.webp"), "webp", 32, 20, Color.Transparent);
        }

        [Fact]
        public void WebPToJpegFromWeb_SameSizeAndResized()
        {
            Assert.True(Images.WebPToJpegFromWeb(url + "src.webp", Dest("a.jpg"), true));
            Assert.True(Images.WebPToJpegFromWeb(url + "src.webp", Dest("b.jpg"), 32, 20));
            AssertFile(Dest("a.jpg"), "jpeg", W, H, null);
            AssertFile(Dest("b.jpg"), "jpeg", 32, 20, null);
        }

        [Fact]
        public void WebPToPngFromWeb_SameSizeAndResized()
        {
            Assert.True(Images.WebPToPngFromWeb(url + "src.webp", Dest("a.png")));
            Assert.True(Images.WebPToPngFromWeb(url + "src.webp", Dest("b.png"), 32, 20, true));
            AssertFile(Dest("a.png"), "png", W, H, Color.Transparent);
            AssertFile(Dest("b.png"), "png", 32, 20, Color.Transparent);
        }

        [Fact]
        public void EmptyPathOrBadSize_ReturnsFalseAndTouchesNoFile()
        {
            // Every call has an empty path or a non-positive size. Since a missing file throws, as
            // MissingFileOrUrl_ThrowsToCaller shows, a false here means the arguments were
            // rejected before any file was opened.
            string d = Dest("never"), u = url + "missing.png";
            var calls = new Func<bool>[]
            {
                () => Images.ResizeWebP("", d, 8, 8), () => Images.ResizeWebP(missing, d, 0, 8),
                () => Images.ResizeJpeg(missing, "", 8, 8), () => Images.ResizeJpeg(missing, d, 8, -1),
                () => Images.ResizePng("", d, 8, 8), () => Images.ResizePng(missing, d, -1, 8),
                () => Images.JpegToWebP("", d), () => Images.JpegToWebP(missing, d, 8, 0),
                () => Images.PngToWebP(missing, ""), () => Images.PngToWebP(missing, d, 0, 8),
                () => Images.WebPToJpeg("", d), () => Images.WebPToJpeg(missing, d, 8, 0),
                () => Images.WebPToPng(missing, ""), () => Images.WebPToPng(missing, d, 0, 8),
                () => Images.ResizeWebPFromWeb(u, d, 8, 0), () => Images.ResizeJpegFromWeb("", d, 8, 8),
                () => Images.ResizePngForWeb(u, d, 0, 8), () => Images.JpegToWebPFromWeb(u, ""),
                () => Images.PngToWebPFromWeb("", d), () => Images.PngToWebPFromWeb(u, d, 8, -1),
                () => Images.WebPToJpegFromWeb("", d), () => Images.WebPToJpegFromWeb(u, d, 0, 8),
                () => Images.WebPToPngFromWeb(u, ""), () => Images.WebPToPngFromWeb(u, d, 8, 0),
            };
            Assert.All(calls, call => Assert.False(call()));
            // No call may create the destination even though each returned false.
            Assert.False(File.Exists(d));
        }

        [Fact]
        public void QualityOutsideOneToHundred_IsTakenAsHundred()
        {
            // Outputs at 0 and 101 must match the output at 100 byte for byte, while 50 must
            // differ. This shows out-of-range quality is treated as 100 rather than passed
            // through.
            var conversions = new Func<string, int, bool>[]
            {
                (d, q) => Images.JpegToWebP(jpg, d, q), (d, q) => Images.JpegToWebP(jpg, d, 32, 20, q),
                (d, q) => Images.PngToWebP(png, d, q), (d, q) => Images.PngToWebP(png, d, 32, 20, q),
                (d, q) => Images.JpegToWebPFromWeb(url + "src.jpg", d, q),
                (d, q) => Images.PngToWebPFromWeb(url + "src.png", d, q),
                (d, q) => Images.PngToWebPFromWeb(url + "src.png", d, 32, 20, q),
            };
            foreach (var convert in conversions)
            {
                Assert.True(convert(Dest("100.webp"), 100));
                Assert.True(convert(Dest("0.webp"), 0));
                Assert.True(convert(Dest("101.webp"), 101));
                Assert.True(convert(Dest("50.webp"), 50));
                Assert.Equal(File.ReadAllBytes(Dest("100.webp")), File.ReadAllBytes(Dest("0.webp")));
                Assert.Equal(File.ReadAllBytes(Dest("100.webp")), File.ReadAllBytes(Dest("101.webp")));
                Assert.NotEqual(File.ReadAllBytes(Dest("100.webp")), File.ReadAllBytes(Dest("50.webp")));
            }
        }

        [Fact]
        public void MissingFileOrUrl_ThrowsToCaller()
        {
            // Unlike bad arguments, a missing input file or URL throws to the caller instead of
            // returning false.
            Assert.ThrowsAny<Exception>(() => Images.WebpToBitmap(missing));
            Assert.ThrowsAny<Exception>(() => Images.PngToWebP(missing, Dest("a.webp")));
            Assert.ThrowsAny<Exception>(() => Images.WebPToPng(missing, Dest("a.png"), 8, 8));
            // The 404 comes from the fixture's Serve loop and surfaces as an HttpWebResponse
            // inside the WebException.
            var notFound = Assert.Throws<WebException>(() => Images.WebpToBitmapFromWeb(url + "missing.webp"));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)notFound.Response).StatusCode);
            Assert.Throws<WebException>(() => Images.ResizePngForWeb(url + "missing.png", Dest("a.png"), 8, 8));
        }
    }
}
