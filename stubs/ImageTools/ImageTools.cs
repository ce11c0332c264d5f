// Stand-in for the ImageTools library: only what ComicTool calls, decoding through StbImageSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using ImageTools.Filtering;
using ImageTools.IO;
using StbImageSharp;

namespace ImageTools
{
    public class ExtendedImage
    {
        /// <summary>RGBA, 4 bytes a pixel, row by row.</summary>
        internal byte[] Pixels;

        public event EventHandler LoadingCompleted;

        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }
        public double PixelRatio { get { return (double)PixelWidth / PixelHeight; } }
        public bool IsFilled { get; private set; }

        internal void SetPixels(int width, int height, byte[] pixels)
        {
            PixelWidth = width;
            PixelHeight = height;
            Pixels = pixels;
        }

        /// <summary>
        /// Reads the stream now and decodes it on a worker thread; LoadingCompleted comes later
        /// through the dispatcher. Without a decoder for the data nothing happens.
        /// </summary>
        public void SetSource(Stream stream)
        {
            var data = new MemoryStream();
            stream.CopyTo(data);
            var bytes = data.ToArray();
            var dispatcher = Deployment.Current.Dispatcher;
            ThreadPool.QueueUserWorkItem(s =>
            {
                var decoder = Decoders.Find(bytes);
                if (decoder == null)
                    return;
                try
                {
                    decoder.Decode(this, new MemoryStream(bytes));
                }
                catch (Exception e)
                {
                    dispatcher.BeginInvoke(() => ExceptionDispatchInfo.Throw(e));
                    return;
                }
                dispatcher.BeginInvoke(() =>
                {
                    IsFilled = true;
                    if (LoadingCompleted != null)
                        LoadingCompleted(this, EventArgs.Empty);
                });
            });
        }

        /// <summary>Height keeps the ratio; the result is filled at once.</summary>
        public static ExtendedImage Resize(ExtendedImage source, int width, IImageResizer resizer)
        {
            var image = new ExtendedImage { IsFilled = true };
            resizer.Resize(source, image, width, Math.Max(1, (int)Math.Round(width / source.PixelRatio)));
            return image;
        }

        public WriteableBitmap ToBitmap()
        {
            var bitmap = new WriteableBitmap(PixelWidth, PixelHeight);
            var p = Pixels;
            for (int i = 0; i < bitmap.Pixels.Length; i++)
                bitmap.Pixels[i] = p[i * 4 + 3] << 24 | p[i * 4] << 16 | p[i * 4 + 1] << 8 | p[i * 4 + 2];
            return bitmap;
        }
    }
}

namespace ImageTools.IO
{
    public interface IImageDecoder
    {
        bool IsSupportedFileFormat(byte[] header);
        void Decode(ExtendedImage image, Stream stream);
    }

    public static class Decoders
    {
        static readonly List<IImageDecoder> list = new List<IImageDecoder>();

        public static void AddDecoder<T>() where T : IImageDecoder, new()
        {
            lock (list)
                if (!list.Exists(d => d is T))
                    list.Add(new T());
        }

        internal static IImageDecoder Find(byte[] header)
        {
            lock (list)
                return list.Find(d => d.IsSupportedFileFormat(header));
        }
    }

    static class Stb
    {
        internal static bool Starts(byte[] header, params byte[] signature)
        {
            if (header.Length < signature.Length)
                return false;
            for (int i = 0; i < signature.Length; i++)
                if (header[i] != signature[i])
                    return false;
            return true;
        }

        internal static void Decode(ExtendedImage image, Stream stream)
        {
            var result = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);
            image.SetPixels(result.Width, result.Height, result.Data);
        }
    }
}

namespace ImageTools.IO.Jpeg
{
    public class JpegDecoder : IImageDecoder
    {
        public bool IsSupportedFileFormat(byte[] header)
        {
            return Stb.Starts(header, 0xFF, 0xD8, 0xFF);
        }

        public void Decode(ExtendedImage image, Stream stream)
        {
            Stb.Decode(image, stream);
        }
    }
}

namespace ImageTools.IO.Png
{
    public class PngDecoder : IImageDecoder
    {
        public bool IsSupportedFileFormat(byte[] header)
        {
            return Stb.Starts(header, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A);
        }

        public void Decode(ExtendedImage image, Stream stream)
        {
            Stb.Decode(image, stream);
        }
    }
}

namespace ImageTools.Filtering
{
    public interface IImageResizer
    {
        void Resize(ExtendedImage source, ExtendedImage target, int width, int height);
    }

    public class NearestNeighborResizer : IImageResizer
    {
        public void Resize(ExtendedImage source, ExtendedImage target, int width, int height)
        {
            var pixels = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    Array.Copy(source.Pixels, (y * source.PixelHeight / height * source.PixelWidth + x * source.PixelWidth / width) * 4, pixels, (y * width + x) * 4, 4);
            target.SetPixels(width, height, pixels);
        }
    }
}

namespace ImageTools.Helpers
{
    public static class Guard
    {
        public static void GreaterThan<T>(T value, T lowerBound, string parameterName, string message) where T : IComparable
        {
            if (value.CompareTo(lowerBound) <= 0)
                throw new ArgumentOutOfRangeException(parameterName, message);
        }
    }
}

namespace ImageTools.Controls
{
    public class AnimatedImage : FrameworkElement
    {
        public ExtendedImage Source { get; set; }
    }

    /// <summary>Page (Auto) fits the page; Custom (FixedScaling) keeps the set scaling.</summary>
    public enum ImageEditorScalingMode
    {
        Page,
        Custom,
        Auto = Page,
        FixedScaling = Custom
    }
}
