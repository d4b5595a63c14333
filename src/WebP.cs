/*
 * Wraps the native libwebp library for GDI+ Bitmaps. Encoding locks the bitmap's pixels and passes
 * them to one of four libwebp encoders, chosen by lossless mode and by whether alpha is kept. It
 * then copies the natively allocated result into a managed array and frees the native buffer.
 * Decoding fills a config struct shaped like the native one and reads the stream's size from its
 * header. It can ask the decoder to scale, and lets it write straight into a locked 32-bit Bitmap.
 * The public methods only choose mode, size or file I/O around these two private routines.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Lanrevo.Image.Webp
{
    /// <summary>
    /// libwebp 的封装: 编码、解码与缩放 (需先调用 Images.Initialization)
    /// </summary>
    internal sealed class WebP : IDisposable
    {
        /// <summary>
        /// Every DllImport below binds by this file name. The tests show that Images.Initialization
        /// writes a file of this name into the current folder, so it has to run before the first
        /// native call here.
        /// </summary>
        private const string Library = "libwebp_x64.dll";
        // WEBP_DECODER_ABI_VERSION of webp/decode.h (libwebp 1.2)
        private const int DecoderAbiVersion = 0x0209;
        // MODE_BGRA of WEBP_CSP_MODE: the byte order of GDI+'s Format32bppArgb
        private const int ModeBgra = 3;

        /// <summary>
        /// Bitmap 有损编码为 WebP 数组
        /// </summary>
        /// <param name="bmp">bitmap</param>
        /// <param name="quality">图片质量(0-100)-越大越清晰</param>
        /// <returns>WebP 数组</returns>
        public byte[] EncodeLossy(Bitmap bmp, int quality)
        {
            // Quality is handed on unchanged and reaches the native lossy encoder as a float.
            return Encode(bmp, false, quality);
        }

        /// <summary>
        /// Bitmap 无损编码为 WebP 数组
        /// </summary>
        /// <param name="bmp">bitmap</param>
        /// <returns>WebP 数组</returns>
        public byte[] EncodeLossless(Bitmap bmp)
        {
            // The 0 has no effect, because Encode passes quality only to the lossy encoders.
            return Encode(bmp, true, 0);
        }

        /// <summary>
        /// 保存为有损 WebP 文件
        /// </summary>
        /// <param name="bmp">bitmap</param>
        /// <param name="pathFileName">WebP文件路径</param>
        /// <param name="quality">图片质量(0-100)-越大越清晰</param>
        public void Save(Bitmap bmp, string pathFileName, int quality)
        {
            // Always encodes lossily; this class has no lossless save.
            File.WriteAllBytes(pathFileName, EncodeLossy(bmp, quality));
        }

        /// <summary>
        /// 从文件读取WebP
        /// </summary>
        /// <param name="pathFileName">WebP文件路径</param>
        /// <returns>Bitmap</returns>
        public Bitmap Load(string pathFileName)
        {
            // Reads the whole file into memory, then decodes it at full size.
            return Decoding(LoadByte(pathFileName));
        }

        /// <summary>
        /// 读取文件的原始数据
        /// </summary>
        /// <param name="pathFileName">文件路径</param>
        /// <returns>文件数据</returns>
        public byte[] LoadByte(string pathFileName)
        {
            return File.ReadAllBytes(pathFileName);
        }

        /// <summary>
        /// 解码 WebP 数组, 保留透明度
        /// </summary>
        /// <param name="rawWebP">WebP 数组</param>
        /// <returns>Bitmap</returns>
        public Bitmap Decoding(byte[] rawWebP)
        {
            // A width of 0 tells Decode to keep the size stored in the bitstream.
            return Decode(rawWebP, 0, 0, false);
        }

        /// <summary>
        /// 快速解码并缩放 WebP 数组
        /// </summary>
        /// <param name="rawWebP">WebP 数组</param>
        /// <param name="width">宽</param>
        /// <param name="height">高</param>
        /// <returns>Bitmap</returns>
        public Bitmap GetThumbnailFast(byte[] rawWebP, int width, int height)
        {
            // Scaling happens only when width is above 0; otherwise the original size is used and
            // height is ignored.
            return Decode(rawWebP, width, height, true);
        }

        /// <summary>
        /// 高质量解码并缩放 WebP 数组
        /// </summary>
        /// <param name="rawWebP">WebP 数组</param>
        /// <param name="width">宽</param>
        /// <param name="height">高</param>
        /// <returns>Bitmap</returns>
        public Bitmap GetThumbnailQuality(byte[] rawWebP, int width, int height)
        {
            return Decode(rawWebP, width, height, false);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Example: a 64x48 Format24bppRgb bitmap is locked as BGR with a 192-byte stride and goes
        /// to a BGR encoder. Any other format is locked as Format32bppArgb, which GDI+ converts to
        /// during the lock, and goes to a BGRA encoder.
        /// </summary>
        private static byte[] Encode(Bitmap bmp, bool lossless, int quality)
        {
            // GDI+ keeps a 24-bit Bitmap as BGR; every other format is read as BGRA, keeping alpha.
            bool alpha = bmp.PixelFormat != PixelFormat.Format24bppRgb;
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly,
                alpha ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb);
            // Starts at zero so the finally block frees only a buffer the encoder really
            // allocated.
            IntPtr output = IntPtr.Zero;
            try
            {
                UIntPtr size;
                if (lossless)
                {
                    size = alpha
                        ? WebPEncodeLosslessBGRA(data.Scan0, data.Width, data.Height, data.Stride, out output)
                        : WebPEncodeLosslessBGR(data.Scan0, data.Width, data.Height, data.Stride, out output);
                }
                else
                {
                    size = alpha
                        ? WebPEncodeBGRA(data.Scan0, data.Width, data.Height, data.Stride, quality, out output)
                        : WebPEncodeBGR(data.Scan0, data.Width, data.Height, data.Stride, quality, out output);
                }
                // A size of 0 is how the libwebp encoders report failure.
                if (size == UIntPtr.Zero)
                {
                    throw new InvalidOperationException("WebP encoding failed");
                }
                // The copy has to come before WebPFree in the finally block, because the native
                // buffer no longer exists afterwards.
                byte[] webp = new byte[(long)size];
                Marshal.Copy(output, webp, 0, webp.Length);
                return webp;
            }
            finally
            {
                // Runs on success and on throw, so the Bitmap is never left locked.
                bmp.UnlockBits(data);
                if (output != IntPtr.Zero)
                {
                    WebPFree(output);
                }
            }
        }

        /// <summary>
        /// 解码并缩放到 width x height (为 0 时保持原尺寸); fast 跳过环路滤波与平滑上采样
        /// </summary>
        private static Bitmap Decode(byte[] rawWebP, int width, int height, bool fast)
        {
            var config = new WebPDecoderConfig();
            // Fills the config with defaults; a zero return means the library refuses this ABI
            // version.
            if (WebPInitDecoderConfigInternal(ref config, DecoderAbiVersion) == 0)
            {
                throw new InvalidOperationException("libwebp decoder version mismatch");
            }
            // Fills config.input with width, height and alpha from the header. Any nonzero VP8
            // status, such as for truncated or non-WebP bytes, throws before a Bitmap is
            // allocated.
            int status = WebPGetFeaturesInternal(rawWebP, (UIntPtr)rawWebP.Length, ref config.input, DecoderAbiVersion);
            if (status != 0)
            {
                throw new InvalidDataException("Not WebP data, status " + status);
            }
            // Height is passed to the scaler as given, with no check of its own.
            if (width > 0)
            {
                config.options.use_scaling = 1;
                config.options.scaled_width = width;
                config.options.scaled_height = height;
            }
            else
            {
                width = config.input.width;
                height = config.input.height;
            }
            config.options.bypass_filtering = fast ? 1 : 0;
            config.options.no_fancy_upsampling = fast ? 1 : 0;

            // The Bitmap is allocated at the final size so the decoder's output fits it exactly.
            // For example, a 32x20 thumbnail locks a 128-byte stride and passes 2,560 bytes as the
            // buffer size.
            var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                config.output.colorspace = ModeBgra;
                // External memory makes libwebp decode into the locked GDI+ pixels themselves
                // instead of its own buffer, so no copy follows.
                config.output.is_external_memory = 1;
                config.output.rgba = data.Scan0;
                config.output.stride = data.Stride;
                // Multiplying as long keeps a large stride times height from overflowing int
                // before the conversion.
                config.output.size = (UIntPtr)((long)data.Stride * height);
                status = WebPDecode(rawWebP, (UIntPtr)rawWebP.Length, ref config);
            }
            finally
            {
                // Unlocking before the status check lets the failure path dispose the Bitmap.
                bmp.UnlockBits(data);
            }
            if (status != 0)
            {
                // Disposes the partly written Bitmap so a failed decode hands nothing back to the
                // caller.
                bmp.Dispose();
                throw new InvalidDataException("WebP decoding failed, status " + status);
            }
            return bmp;
        }

        // The structs below follow webp/decode.h field by field (64-bit layout).
        [StructLayout(LayoutKind.Sequential)]
        private unsafe struct WebPBitstreamFeatures
        {
            public int width, height, has_alpha, has_animation, format;
            private fixed uint pad[5];
        }

        [StructLayout(LayoutKind.Sequential)]
        private unsafe struct WebPDecBuffer
        {
            public int colorspace, width, height, is_external_memory;
            // The union's RGBA view, then the rest of its larger YUVA view.
            public IntPtr rgba;
            public int stride;
            public UIntPtr size;
            /// <summary>
            /// Takes up the rest of the union so that the fields after it sit at their native
            /// offsets.
            /// </summary>
            private fixed byte yuva[56];
            private fixed uint pad[4];
            private IntPtr private_memory;
        }

        [StructLayout(LayoutKind.Sequential)]
        private unsafe struct WebPDecoderOptions
        {
            public int bypass_filtering, no_fancy_upsampling, use_cropping, crop_left, crop_top, crop_width, crop_height;
            public int use_scaling, scaled_width, scaled_height, use_threads, dithering_strength, flip, alpha_dithering_strength;
            private fixed uint pad[5];
        }

        /// <summary>
        /// The decoder reads this struct by reference, so input, output and options must stay in
        /// this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WebPDecoderConfig
        {
            public WebPBitstreamFeatures input;
            public WebPDecBuffer output;
            public WebPDecoderOptions options;
        }

        /// <summary>
        /// Each encoder returns the output size in bytes, or 0 on failure. It sets output to a
        /// buffer that libwebp allocates and that must be released through WebPFree.
        /// </summary>
        [DllImport(Library)]
        private static extern UIntPtr WebPEncodeBGR(IntPtr bgr, int width, int height, int stride, float quality, out IntPtr output);

        [DllImport(Library)]
        private static extern UIntPtr WebPEncodeBGRA(IntPtr bgra, int width, int height, int stride, float quality, out IntPtr output);

        [DllImport(Library)]
        private static extern UIntPtr WebPEncodeLosslessBGR(IntPtr bgr, int width, int height, int stride, out IntPtr output);

        [DllImport(Library)]
        private static extern UIntPtr WebPEncodeLosslessBGRA(IntPtr bgra, int width, int height, int stride, out IntPtr output);

        [DllImport(Library)]
        private static extern void WebPFree(IntPtr ptr);

        /// <summary>
        /// The Internal entry points take the ABI version explicitly, which the header's inline
        /// wrappers would otherwise pass.
        /// </summary>
        [DllImport(Library)]
        private static extern int WebPInitDecoderConfigInternal(ref WebPDecoderConfig config, int version);

        [DllImport(Library)]
        private static extern int WebPGetFeaturesInternal(byte[] data, UIntPtr dataSize, ref WebPBitstreamFeatures features, int version);

        /// <summary>
        /// The byte array is pinned only for the call; the pixels go to config.output.rgba.
        /// </summary>
        [DllImport(Library)]
        private static extern int WebPDecode(byte[] data, UIntPtr dataSize, ref WebPDecoderConfig config);
    }
}
