/*
 * Converts images between WebP, JPEG and PNG, and scales them, working on local files or on URLs.
 * Each public method first checks its strings, sizes and quality; when a check fails it either
 * returns false or corrects the quality value. It then creates its own WebP instance, decodes the
 * source, optionally scales it with one of the thumbnail methods, saves the result and disposes
 * the bitmaps it made. The URL variants fetch the whole response through DownloadImage, and
 * ReadByte turns that stream into bytes. Initialization separately copies an embedded
 * libwebp_x64.dll resource into the working directory.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;

namespace Lanrevo.Image.Webp
{

    /// <summary>
    /// Holds no state. Each method that encodes or decodes images creates and disposes its own WebP
    /// instance, so calls share nothing except the files and URLs they touch. Most methods return
    /// true on success and false only when an argument check fails; any other failure arrives as an
    /// exception.
    /// </summary>
    public class Images
    {
        /// <summary>
        /// Bitmap 流 转 WebP 流
        /// </summary>
        /// <param name="bitmap">bitmap</param>
        /// <param name="quality">图片质量(0-100)-越大越清晰</param>
        /// <returns>WebP 流</returns>
        public static Stream BitmapToWebpStream(Bitmap bitmap, int quality = 75)
        {
            // The catch block only rethrows with a bare throw, so encoder exceptions reach the
            // caller with their original stack. Most methods below use the same pattern, which
            // means the bool they return never reports a decoding or I/O failure.
            try
            {
                // EncodeLossy returns a managed byte array, so the MemoryStream built on it stays
                // readable after this WebP instance is disposed at the end of the using block. The
                // stream starts at position 0, and the caller owns and disposes it. Quality is
                // passed to the encoder unchecked here, with no clamping.
                using (var webp = new WebP())
                {
                    //编码成webp数组
                    byte[] datas = webp.EncodeLossy(bitmap, quality);
                    //数组转stream
                    return new MemoryStream(datas);
                }
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// 从文件读取WebP
        /// </summary>
        /// <param name="sourcePath">WebP文件路径</param>
        /// <returns>Bitmap</returns>
        public static Bitmap WebpToBitmap(string sourcePath)
        {
            try
            {
                // The Bitmap that Load returns outlives the WebP instance disposed here. The
                // caller owns it and must dispose it.
                using (var webp = new WebP())
                {
                    return webp.Load(sourcePath);
                }
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// 保存为WebP格式
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="destPath"></param>
        /// <param name="quality"></param>
        public static bool BitmapToImage(Bitmap bitmap, string destPath, int quality)
        {
            try
            {
                // This method never returns false: it either returns true or throws. Unlike
                // JpegToWebP, it passes quality to Save unchanged, with no correction of
                // out-of-range values.
                using (var webp = new WebP())
                {
                    webp.Save(bitmap, destPath, quality);
                }
                return true;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// 压缩/缩放webp图片
        /// </summary>
        /// <param name="sourcePath">WebP源文件路径</param>
        /// <param name="destPath">保存文件路径</param>
        /// <param name="width">宽</param>
        /// <param name="height">高</param>
        /// <param name="compress">true快速压缩 false缓慢压缩</param>
        public static bool ResizeWebP(string sourcePath, string destPath, int width, int height, bool compress = false)
        {
            try
            {
                // All four conditions must hold before any file is read. For example, width 0 or
                // an empty destPath returns false without touching the disk.
                if (!string.IsNullOrEmpty(sourcePath)
                && !string.IsNullOrEmpty(destPath)
                && width > 0
                && height > 0)
                {
                    using (var webp = new WebP())
                    {
                        // LoadByte yields the raw WebP bytes without decoding them. The thumbnail
                        // methods take those bytes and produce a Bitmap of width by height
                        // directly.
                        var webpdata = webp.LoadByte(sourcePath);
                        Bitmap bmp;
                        // The compress flag only chooses the scaler: true picks GetThumbnailFast
                        // and false (the default) picks GetThumbnailQuality. Both receive the same
                        // bytes and target size.
                        if (compress)
                        {
                            bmp = webp.GetThumbnailFast(webpdata, width, height);
                        }
                        else
                        {
                            bmp = webp.GetThumbnailQuality(webpdata, width, height);
                        }
                        // The scaled WebP is always written at a fixed quality of 75, because this
                        // method has no quality parameter.
                        webp.Save(bmp, destPath, 75);
                        // Disposes the scaled bitmap once it has been saved, releasing its pixel
                        // memory before the WebP instance is disposed.
                        bmp.Dispose();
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// 压缩jpg图片
        /// </summary>
        /// <param name="sourcePath">jpg源文件路径</param>
        /// <param name="destPath">保存文件路径</param>
        /// <param name="width">宽</param>
        /// <param name="height">高</param>
        /// <param name="compress">true快速压缩 false缓慢压缩</param>
        public static bool ResizeJpeg(string sourcePath, string destPath, int width, int height, bool compress = false)
        {
            try
            {
                if (!string.IsNullOrEmpty(sourcePath)
                && !string.IsNullOrEmpty(destPath)
                && width > 0
                && height > 0)
                {
                    using (var webp = new WebP())
                    {
                        // System.Drawing decodes the JPEG. It is then re-encoded as lossless WebP
                        // because the thumbnail methods here work on WebP bytes. The lossless step
                        // keeps the pixel values unchanged before scaling.
                        Bitmap bmp = new Bitmap(sourcePath);
                        var webpdata = webp.EncodeLossless(bmp);
                        // The source bitmap is disposed before scaling. This releases the file
                        // that new Bitmap(path) holds open, and the same variable is then reused
                        // for the scaled result.
                        bmp.Dispose();
                        if (compress)
                        {
                            bmp = webp.GetThumbnailFast(webpdata, width, height);
                        }
                        else
                        {
                            bmp = webp.GetThumbnailQuality(webpdata, width, height);
                        }
                        // Written through the System.Drawing JPEG encoder with its default
                        // settings. The compress flag only affects scaling and does not affect the
                        // JPEG output.
                        bmp.Save(destPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                        bmp.Dispose();
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 压缩png图片
        /// </summary>
        /// <param name="sourcePath">png源文件路径</param>
        /// <param name="destPath">保存文件路径</param>
        /// <param name="width">宽</param>
        /// <param name="height">高</param>
        /// <param name="compress">true快速压缩 false缓慢压缩</param>
        public static bool ResizePng(string sourcePath, string destPath, int width, int height, bool compress = false)
        {
            try
            {
                if (!string.IsNullOrEmpty(sourcePath)
                && !string.IsNullOrEmpty(destPath)
                && width > 0
                && height > 0)
                {
                    using (var webp = new WebP())
                    {
                        // Same path as ResizeJpeg: System.Drawing decodes the PNG, it is encoded
                        // as lossless WebP, and that buffer feeds the scaler.
                        Bitmap bmp = new Bitmap(sourcePath);
                        var webpdata = webp.EncodeLossless(bmp);
                        // Disposing here releases the source file and the decoded pixels before
                        // the scaled bitmap is created.
                        bmp.Dispose();
                        if (compress)
                        {
                            bmp = webp.GetThumbnailFast(webpdata, width, height);
                        }
                        else
                        {
                            bmp = webp.GetThumbnailQuality(webpdata, width, height);
                        }
                        // The only difference from ResizeJpeg is this output format. The scaled
                        // pixels are written losslessly as PNG.
                        bmp.Save(destPath, System.Drawing.Imaging.ImageFormat.Png);
                        bmp.Dispose();
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// jpg 转 WebP
        /// </summary>
        /// <param name="sourcePath">jpg路径</param>
        /// <param name="destPath">WebP路径</param>
        /// <param name="quality">图片质量(0-100)-越大越清晰</param>
        public static bool JpegToWebP(string sourcePath, string destPath, int quality = 75)
        {
            try
            {
                // Path checks come before the quality correction, so an empty path returns false
                // whatever quality was passed.
                if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(destPath))
                {
                    return false;
                }
                // Out-of-range quality becomes 100 rather than being clamped to the nearest limit.
                // For example, 0 becomes 100, 150 becomes 100, and 1 stays 1.
                if (quality <= 0 || quality > 100)
                {
                    quality = 100;
                }
                // Both using blocks dispose their objects, the Bitmap first and then the WebP
                // instance, even when Save throws. The source file is released either way.
                using (var webp = new WebP())
                using (Bitmap bmp = new Bitmap(sourcePath))
                {
                    // No scaling is done: the WebP keeps the source image's own width and height.
                    webp.Save(bmp, destPath, quality);
                }
                return true;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// jpg 转 WebP
        /// </summary>
        /// <param name="sourcePath">jpg路径</param>
        /// <param name="destPath">WebP路径</param>
        /// <param name="width">宽</param>
        /// <param name="height">高</param>
        /// <param name="quality">图片质量(0-100)-越大越清晰</param>
        public static bool JpegToWebP(string sourcePath, string destPath, int width, int height, int quality = 75)
        {
            try
            {
                if (!string.IsNullOrEmpty(sourcePath)
                && !string.IsNullOrEmpty(destPath)
                && width > 0
                && height > 0)
                {
                    // The quality correction applies only after the size checks pass. For example,
                    // quality 0 becomes 100.
                    if (quality <= 0 || quality > 100)
                    {
                        quality = 100;
                    }
                    using (var webp = new WebP())
                    {
                        Bitmap bmp = new Bitmap(sourcePath);
                        // Lossless WebP encoding keeps the decoded JPEG pixels exactly as they
                        // are, so the only loss comes from scaling and from the final lossy Save.
                        var webpdata = webp.EncodeLossless(bmp);
                        bmp.Dispose();
                        // This overload always uses GetThumbnailQuality because it has no compress
                        // flag.
                        bmp = webp.GetThumbnailQuality(webpdata, width, height);
                        // The scaled bitmap is encoded with the corrected quality, which is
                        // between 1 and 100 at this point.
                        webp.Save(bmp, destPath, quality);
                        bmp.Dispose();
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// png 转 WebP
        /// </summary>
        /// <param name="sourcePath">png路径</param>
        /// <param name="destPath">WebP路径</param>
        /// <param name="quality">图片质量(0-100)-越大越清晰</param>
        public static bool PngToWebP(string sourcePath, string destPath, int quality = 75)
        {
            try
            {
                // Empty paths return false before any file is opened.
                if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(destPath))
                {
                    return false;
                }
                // Same correction as JpegToWebP: any value at or below 0, or above 100, becomes
                // 100.
                if (quality <= 0 || quality > 100)
                {
                    quality = 100;
                }
                using (var webp = new WebP())
                using (Bitmap bmp = new Bitmap(sourcePath))
                {
                    // The PNG is re-encoded at its original size with the requested quality.
                    webp.Save(bmp, destPath, quality);
                }
                return true;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// png 转 WebP
        /// </summary>
        /// <param name="sourcePath">png路径</param>
        /// <param name="destPath">WebP路径</param>
        /// <param name="width">宽</param>
        /// <param name="height">高</param>
        /// <param name="quality">图片质量(0-100)-越大越清晰</param>
        public static bool PngToWebP(string sourcePath, string destPath, int width, int height, int quality = 75)
        {
            try
            {
                if (!string.IsNullOrEmpty(sourcePath)
                && !string.IsNullOrEmpty(destPath)
                && width > 0
                && height > 0)
                {
                    // The quality correction is reached only when both paths are present and both
                    // sizes are positive.
                    if (quality <= 0 || quality > 100)
                    {
                        quality = 100;
                    }
                    using (var webp = new WebP())
                    {
                        Bitmap bmp = new Bitmap(sourcePath);
                        // The PNG pixels go through lossless WebP so that GetThumbnailQuality can
                        // scale them.
                        var webpdata = webp.EncodeLossless(bmp);
                        bmp.Dispose();
                        bmp = webp.GetThumbnailQuality(webpdata, width, height);
                        // Saves the scaled bitmap as WebP, then disposes it on the next line.
                        webp.Save(bmp, destPath, quality);
                        bmp.Dispose();
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// WebP 转 JPEG
        /// </summary>
        /// <param name="sourcePath">WebP路径</param>
        /// <param name="destPath">JPEG路径</param>
        /// <param name="compress">true快速压缩 false缓慢压缩</param>
        public static bool WebPToJpeg(string sourcePath, string destPath, bool compress = false)
        {
            try
            {
                if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(destPath))
                {
                    return false;
                }
                using (var webp = new WebP())
                {
                    // The source file is read twice. Load decodes it to learn its dimensions, and
                    // LoadByte supplies the bytes for the thumbnail methods.
                    var image = webp.Load(sourcePath);
                    var webpdata = webp.LoadByte(sourcePath);
                    // A second reference keeps hold of the first decoded bitmap so it can still be
                    // disposed after image is reassigned to the thumbnail.
                    var decoded = image;
                    if (compress)
                    {
                        // The thumbnail is requested at the decoded image's own width and height.
                        // For a 640 by 480 source, the JPEG is also 640 by 480.
                        image = webp.GetThumbnailFast(webpdata, image.Width, image.Height);
                    }
                    else
                    {
                        image = webp.GetThumbnailQuality(webpdata, image.Width, image.Height);
                    }
                    // Disposed only after both thumbnail branches have finished, because its Width
                    // and Height were read to build the thumbnail.
                    decoded.Dispose();
                    // The System.Drawing JPEG encoder writes the result with its default settings,
                    // since this method has no quality parameter.
                    image.Save(destPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                    image.Dispose();
                }
                return true;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// WebP 转 JPEG
        /// </summary>
        /// <param name="sourcePath">WebP路径</param>
        /// <param name="destPath">JPEG路径</param>
        /// <param name="width">宽</param>
        /// <param name="height">高</param>
        /// <param name="compress">true快速压缩 false缓慢压缩</param>
        public static bool WebPToJpeg(string sourcePath, string destPath, int width, int height, bool compress = false)
        {
            try
            {
                if (!string.IsNullOrEmpty(sourcePath)
                && !string.IsNullOrEmpty(destPath)
                && width > 0
                && height > 0)
                {
                    using (var webp = new WebP())
                    {
                        // Only the raw bytes are read. The size comes from the arguments, so no
                        // full-size decode is needed first.
                        var webpdata = webp.LoadByte(sourcePath);
                        Bitmap image;
                        if (compress)
                        {
                            image = webp.GetThumbnailFast(webpdata, width, height);
                        }
                        else
                        {
                            image = webp.GetThumbnailQuality(webpdata, width, height);
                        }
                        // The scaled bitmap is written as JPEG, then disposed.
                        image.Save(destPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                        image.Dispose();
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// WebP 转 PNG
        /// </summary>
        /// <param name="sourcePath">WebP路径</param>
        /// <param name="destPath">PNG路径</param>
        /// <param name="compress">true快速压缩 false缓慢压缩</param>
        public static bool WebPToPng(string sourcePath, string destPath, bool compress = false)
        {
            try
            {
                if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(destPath))
                {
                    return false;
                }
                using (var webp = new WebP())
                {
                    // Same double read as WebPToJpeg: Load gives the dimensions and LoadByte gives
                    // the bytes for scaling.
                    var image = webp.Load(sourcePath);
                    var webpdata = webp.LoadByte(sourcePath);
                    var decoded = image;
                    if (compress)
                    {
                        // The target size equals the source size, so the PNG keeps the original
                        // dimensions.
                        image = webp.GetThumbnailFast(webpdata, image.Width, image.Height);
                    }
                    else
                    {
                        image = webp.GetThumbnailQuality(webpdata, image.Width, image.Height);
                    }
                    // Releases the first decoded bitmap once the thumbnail exists.
                    decoded.Dispose();
                    image.Save(destPath, System.Drawing.Imaging.ImageFormat.Png);
                    image.Dispose();
                }
                return true;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// WebP 转 PNG
        /// </summary>
        /// <param name="sourcePath">WebP路径</param>
        /// <param name="destPath">PNG路径</param>
        /// <param name="width">宽</param>
        /// <param name="height">高</param>
        /// <param name="compress">true快速压缩 false缓慢压缩</param>
        public static bool WebPToPng(string sourcePath, string destPath, int width, int height, bool compress = false)
        {
            try
            {
                if (!string.IsNullOrEmpty(sourcePath)
                && !string.IsNullOrEmpty(destPath)
                && width > 0
                && height > 0)
                {
                    using (var webp = new WebP())
                    {
                        // Raw bytes are read from disk, and the scaler decodes them straight to
                        // width by height.
                        var webpdata = webp.LoadByte(sourcePath);
                        Bitmap image;
                        if (compress)
                        {
                            image = webp.GetThumbnailFast(webpdata, width, height);
                        }
                        else
                        {
                            image = webp.GetThumbnailQuality(webpdata, width, height);
                        }
                        // The PNG is written losslessly from the scaled bitmap.
                        image.Save(destPath, System.Drawing.Imaging.ImageFormat.Png);
                        image.Dispose();
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public static void Initialization()
        {
            // The resource is looked up by this exact name plus the .dll suffix, so it matches
            // only a resource embedded under precisely that name.
            string name = "libwebp_x64";
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string dll = name + ".dll";
            using (Stream stream = assembly.GetManifestResourceStream(dll))
            using (MemoryStream memoryStream = new MemoryStream(stream.CanSeek ? (int)stream.Length : 0))
            {
                stream.CopyTo(memoryStream);
                // The relative path resolves against the current working directory, and
                // File.WriteAllBytes replaces any existing file of that name.
                File.WriteAllBytes(dll, memoryStream.ToArray());
            }
        }

        /// <summary>
        /// 从文件读取Bitmap
        /// </summary>
        /// <param name="sourceUrl">Web的WebP文件路径</param>
        /// <returns>Bitmap</returns>
        public static Bitmap WebpToBitmapFromWeb(string sourceUrl)
        {
            // This method has no argument checks and no try block. Download and decode errors
            // propagate directly. The returned Bitmap belongs to the caller, who must dispose it.
            using (var webp = new WebP())
            {
                return webp.Decoding(ReadByte(DownloadImage(sourceUrl)));
            }
        }
        /// <summary>
        /// 压缩/缩放webp图片
        /// </summary>
        /// <param name="sourceUrl">Web的WebP源文件路径</param>
        /// <param name="destPath">保存文件路径</param>
        /// <param name="width">宽</param>
        /// <param name="height">高</param>
        /// <param name="compress">true快速压缩 false缓慢压缩</param>
        public static bool ResizeWebPFromWeb(string sourceUrl, string destPath, int width, int height, bool compress = false)
        {
            try
            {
                // The checks run before any download, so a false result means no network request
                // was made.
                if (!string.IsNullOrEmpty(sourceUrl)
                && !string.IsNullOrEmpty(destPath)
                && width > 0
                && height > 0)
                {
                    using (var webp = new WebP())
                    {
                        // The whole response is buffered as bytes, which the chosen scaler then
                        // decodes and resizes.
                        var webpdata = ReadByte(DownloadImage(sourceUrl));
                        Bitmap bmp;
                        if (compress)
                        {
                            bmp = webp.GetThumbnailFast(webpdata, width, height);
                        }
                        else
                        {
                            bmp = webp.GetThumbnailQuality(webpdata, width, height);
                        }
                        // As in ResizeWebP, the output quality is fixed at 75.
                        webp.Save(bmp, destPath, 75);
                        bmp.Dispose();
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// 压缩jpg图片
        /// </summary>
        /// <param name="sourceUrl">Web的jpg源文件路径</param>
        /// <param name="destPath">保存文件路径</param>
        /// <param name="width">宽</param>
        /// <param name="height">高</param>
        /// <param name="compress">true快速压缩 false缓慢压缩</param>
        public static bool ResizeJpegFromWeb(string sourceUrl, string destPath, int width, int height, bool compress = false)
        {
            try
            {
                if (!string.IsNullOrEmpty(sourceUrl)
                && !string.IsNullOrEmpty(destPath)
                && width > 0
                && height > 0)
                {
                    using (var webp = new WebP())
                    {
                        // The Bitmap is built from the downloaded stream, which holds the whole
                        // response, so System.Drawing decodes the JPEG after the download ends.
                        Bitmap bmp = new Bitmap(DownloadImage(sourceUrl));
                        // Lossless WebP keeps the downloaded JPEG pixels unchanged so the
                        // thumbnail methods can scale them.
                        var webpdata = webp.EncodeLossless(bmp);
                        bmp.Dispose();
                        if (compress)
                        {
                            bmp = webp.GetThumbnailFast(webpdata, width, height);
                        }
                        else
                        {
                            bmp = webp.GetThumbnailQuality(webpdata, width, height);
                        }
                        // Written with the default System.Drawing JPEG encoder.
                        bmp.Save(destPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                        bmp.Dispose();
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 压缩png图片
        /// </summary>
        /// <param name="sourceUrl">Web的png源文件路径</param>
        /// <param name="destPath">保存文件路径</param>
        /// <param name="width">宽</param>
        /// <param name="height">高</param>
        /// <param name="compress">true快速压缩 false缓慢压缩</param>
        public static bool ResizePngForWeb(string sourceUrl, string destPath, int width, int height, bool compress = false)
        {
            try
            {
                if (!string.IsNullOrEmpty(sourceUrl)
                && !string.IsNullOrEmpty(destPath)
                && width > 0
                && height > 0)
                {
                    using (var webp = new WebP())
                    {
                        // The PNG is decoded from the downloaded stream, then goes through the
                        // same lossless WebP round trip before scaling.
                        Bitmap bmp = new Bitmap(DownloadImage(sourceUrl));
                        // Lossless WebP keeps the downloaded PNG pixels unchanged before scaling.
                        var webpdata = webp.EncodeLossless(bmp);
                        bmp.Dispose();
                        if (compress)
                        {
                            bmp = webp.GetThumbnailFast(webpdata, width, height);
                        }
                        else
                        {
                            bmp = webp.GetThumbnailQuality(webpdata, width, height);
                        }
                        // The scaled pixels are written as PNG.
                        bmp.Save(destPath, System.Drawing.Imaging.ImageFormat.Png);
                        bmp.Dispose();
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// jpg 转 WebP
        /// </summary>
        /// <param name="sourceUrl">Web的jpg路径</param>
        /// <param name="destPath">WebP路径</param>
        /// <param name="quality">图片质量(0-100)-越大越清晰</param>
        public static bool JpegToWebPFromWeb(string sourceUrl, string destPath, int quality = 75)
        {
            try
            {
                if (string.IsNullOrEmpty(sourceUrl) || string.IsNullOrEmpty(destPath))
                {
                    return false;
                }
                // Out-of-range quality becomes 100. For example, -5 becomes 100 and 80 stays 80.
                if (quality <= 0 || quality > 100)
                {
                    quality = 100;
                }
                using (var webp = new WebP())
                using (Bitmap bmp = new Bitmap(DownloadImage(sourceUrl)))
                {
                    // Saved at the downloaded image's own size.
                    webp.Save(bmp, destPath, quality);
                }
                return true;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// png 转 WebP
        /// </summary>
        /// <param name="sourceUrl">Web的png路径</param>
        /// <param name="destPath">WebP路径</param>
        /// <param name="quality">图片质量(0-100)-越大越清晰</param>
        public static bool PngToWebPFromWeb(string sourceUrl, string destPath, int quality = 75)
        {
            try
            {
                if (string.IsNullOrEmpty(sourceUrl) || string.IsNullOrEmpty(destPath))
                {
                    return false;
                }
                // Same quality correction as JpegToWebPFromWeb.
                if (quality <= 0 || quality > 100)
                {
                    quality = 100;
                }
                using (var webp = new WebP())
                using (Bitmap bmp = new Bitmap(DownloadImage(sourceUrl)))
                {
                    webp.Save(bmp, destPath, quality);
                }
                return true;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// png 转 WebP
        /// </summary>
        /// <param name="sourceUrl">Web的png路径</param>
        /// <param name="destPath">WebP路径</param>
        /// <param name="width">宽</param>
        /// <param name="height">高</param>
        /// <param name="quality">图片质量(0-100)-越大越清晰</param>
        public static bool PngToWebPFromWeb(string sourceUrl, string destPath, int width, int height, int quality = 75)
        {
            try
            {
                if (!string.IsNullOrEmpty(sourceUrl)
                && !string.IsNullOrEmpty(destPath)
                && width > 0
                && height > 0)
                {
                    // The correction is reached only after all four checks pass.
                    if (quality <= 0 || quality > 100)
                    {
                        quality = 100;
                    }
                    using (var webp = new WebP())
                    {
                        Bitmap bmp = new Bitmap(DownloadImage(sourceUrl));
                        // The downloaded PNG pixels are re-encoded losslessly to feed
                        // GetThumbnailQuality.
                        var webpdata = webp.EncodeLossless(bmp);
                        bmp.Dispose();
                        bmp = webp.GetThumbnailQuality(webpdata, width, height);
                        // Saves the scaled image with the corrected quality, then disposes it.
                        webp.Save(bmp, destPath, quality);
                        bmp.Dispose();
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// WebP 转 JPEG
        /// </summary>
        /// <param name="sourceUrl">Web的WebP路径</param>
        /// <param name="destPath">JPEG路径</param>
        /// <param name="compress">true快速压缩 false缓慢压缩</param>
        public static bool WebPToJpegFromWeb(string sourceUrl, string destPath, bool compress = false)
        {
            try
            {
                if (string.IsNullOrEmpty(sourceUrl) || string.IsNullOrEmpty(destPath))
                {
                    return false;
                }
                using (var webp = new WebP())
                {
                    // The image is downloaded once. The same byte buffer feeds both Decoding and
                    // the scaler, unlike the file version, which reads the disk twice.
                    var webpdata = ReadByte(DownloadImage(sourceUrl));
                    // This decode is used only to read the image's width and height for the
                    // thumbnail call.
                    var image = webp.Decoding(webpdata);
                    var decoded = image;
                    if (compress)
                    {
                        image = webp.GetThumbnailFast(webpdata, image.Width, image.Height);
                    }
                    else
                    {
                        image = webp.GetThumbnailQuality(webpdata, image.Width, image.Height);
                    }
                    // Released after the thumbnail is built, since its dimensions were needed
                    // until then.
                    decoded.Dispose();
                    // Written with the default System.Drawing JPEG encoder at the source image's
                    // size.
                    image.Save(destPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                    image.Dispose();
                }
                return true;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// WebP 转 JPEG
        /// </summary>
        /// <param name="sourceUrl">Web的WebP路径</param>
        /// <param name="destPath">JPEG路径</param>
        /// <param name="width">宽</param>
        /// <param name="height">高</param>
        /// <param name="compress">true快速压缩 false缓慢压缩</param>
        public static bool WebPToJpegFromWeb(string sourceUrl, string destPath, int width, int height, bool compress = false)
        {
            try
            {
                if (!string.IsNullOrEmpty(sourceUrl)
                && !string.IsNullOrEmpty(destPath)
                && width > 0
                && height > 0)
                {
                    using (var webp = new WebP())
                    {
                        // The response is buffered once, and the scaler decodes it directly to the
                        // requested size.
                        var webpdata = ReadByte(DownloadImage(sourceUrl));
                        Bitmap image;
                        if (compress)
                        {
                            image = webp.GetThumbnailFast(webpdata, width, height);
                        }
                        else
                        {
                            image = webp.GetThumbnailQuality(webpdata, width, height);
                        }
                        // Saves the scaled bitmap as JPEG, then disposes it.
                        image.Save(destPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                        image.Dispose();
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// WebP 转 PNG
        /// </summary>
        /// <param name="sourceUrl">Web的WebP路径</param>
        /// <param name="destPath">PNG路径</param>
        /// <param name="compress">true快速压缩 false缓慢压缩</param>
        public static bool WebPToPngFromWeb(string sourceUrl, string destPath, bool compress = false)
        {
            try
            {
                if (string.IsNullOrEmpty(sourceUrl) || string.IsNullOrEmpty(destPath))
                {
                    return false;
                }
                using (var webp = new WebP())
                {
                    var webpdata = ReadByte(DownloadImage(sourceUrl));
                    // This decode only supplies the dimensions for a same-size thumbnail.
                    var image = webp.Decoding(webpdata);
                    var decoded = image;
                    if (compress)
                    {
                        image = webp.GetThumbnailFast(webpdata, image.Width, image.Height);
                    }
                    else
                    {
                        image = webp.GetThumbnailQuality(webpdata, image.Width, image.Height);
                    }
                    // Disposes the first decode once the thumbnail exists.
                    decoded.Dispose();
                    // The PNG keeps the source image's size.
                    image.Save(destPath, System.Drawing.Imaging.ImageFormat.Png);
                    image.Dispose();
                }
                return true;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// WebP 转 PNG
        /// </summary>
        /// <param name="sourceUrl">Web的WebP路径</param>
        /// <param name="destPath">PNG路径</param>
        /// <param name="width">宽</param>
        /// <param name="height">高</param>
        /// <param name="compress">true快速压缩 false缓慢压缩</param>
        public static bool WebPToPngFromWeb(string sourceUrl, string destPath, int width, int height, bool compress = false)
        {
            try
            {
                if (!string.IsNullOrEmpty(sourceUrl)
                && !string.IsNullOrEmpty(destPath)
                && width > 0
                && height > 0)
                {
                    using (var webp = new WebP())
                    {
                        // The downloaded stream is read to its end here, and the scaler works on the
                        // buffered bytes.
                        var bytes = ReadByte(DownloadImage(sourceUrl));
                        Bitmap image;
                        if (compress)
                        {
                            image = webp.GetThumbnailFast(bytes, width, height);
                        }
                        else
                        {
                            image = webp.GetThumbnailQuality(bytes, width, height);
                        }
                        // Saves the scaled bitmap as PNG, then disposes it.
                        image.Save(destPath, System.Drawing.Imaging.ImageFormat.Png);
                        image.Dispose();
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 下载Web文件流
        /// </summary>
        /// <param name="imageUrl">Web文件路径</param>
        /// <returns>web文件流</returns>
        internal static Stream DownloadImage(string imageUrl)
        {
            // The WebClient is disposed when this block ends, after the downloaded byte array has
            // been wrapped.
            using (WebClient wc = new WebClient())
            {
                // The whole response is read here, so its connection is released: a response
                // stream left open holds one of the few connections allowed per host, and later
                // downloads wait on it until they time out. Network, DNS and HTTP errors surface
                // here as WebClient exceptions.
                return new MemoryStream(wc.DownloadData(imageUrl));
            }
        }

        /// <summary>
        /// 读取Stream流
        /// </summary>
        /// <param name="input">需要读取的Stream</param>
        /// <returns></returns>
        internal static byte[] ReadByte(Stream input)
        {
            // Reads in 16 KB chunks. For example, a 40,000-byte stream takes reads of 16,384,
            // 16,384 and 7,232 bytes, then a read of 0 ends the loop.
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                // Read may return fewer bytes than requested before the end, so the loop stops
                // only when it returns 0. Reading starts at the input's current position, and the
                // input is not disposed here.
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                // ToArray returns exactly the bytes that were written, with no unused buffer
                // capacity left at the end.
                return ms.ToArray();
            }
        }
    }
}
