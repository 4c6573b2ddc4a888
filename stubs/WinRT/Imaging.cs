// Stand-in for the Windows Runtime stream and imaging types (Windows.Storage.Streams,
// Windows.Graphics.Imaging) on hosts without Windows: not the Windows SDK projection. Only what
// OcrEngine.cs calls exists; the PNG is decoded for real with System.Drawing. Async calls are Tasks.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>The stand-in's async operations are Tasks already.</summary>
        public static Task<T> AsTask<T>(this Task<T> operation) => operation;
    }
}

namespace Windows.Storage.Streams
{
    public interface IOutputStream : IDisposable
    {
        void Write(byte[] bytes);
    }

    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal MemoryStream Content { get; } = new();

        public IOutputStream GetOutputStreamAt(ulong position) => new OutputStream(Content, (long)position);

        public void Dispose() => Content.Dispose();

        /// <summary>Closing it closes the whole stream, as a WinRT output stream does.</summary>
        private sealed class OutputStream(MemoryStream content, long position) : IOutputStream
        {
            public void Write(byte[] bytes)
            {
                content.Position = position;
                content.Write(bytes);
                position = content.Position;
            }

            public void Dispose() => content.Dispose();
        }
    }

    /// <summary>Buffers written bytes until StoreAsync; disposing it closes the stream unless it was detached.</summary>
    public sealed class DataWriter(IOutputStream outputStream) : IDisposable
    {
        private IOutputStream? _stream = outputStream;
        private readonly MemoryStream _buffer = new();

        public void WriteBytes(byte[] value) => _buffer.Write(value);

        public Task<uint> StoreAsync()
        {
            var bytes = _buffer.ToArray();
            (_stream ?? throw new ObjectDisposedException(nameof(DataWriter))).Write(bytes);
            _buffer.SetLength(0);
            return Task.FromResult((uint)bytes.Length);
        }

        public Task<bool> FlushAsync() => Task.FromResult(true);

        public IOutputStream? DetachStream()
        {
            var stream = _stream;
            _stream = null;
            return stream;
        }

        public void Dispose() => _stream?.Dispose();
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat
    {
        Bgra8 = 87,
    }

    public enum BitmapAlphaMode
    {
        Premultiplied = 0,
    }

    /// <summary>Holds the decoded image; the stand-in OCR engine hands it to tesseract.</summary>
    public sealed class SoftwareBitmap(Bitmap bitmap) : IDisposable
    {
        internal Bitmap Bitmap { get; } = bitmap;

        public void Dispose() => Bitmap.Dispose();
    }

    public sealed class BitmapDecoder
    {
        private readonly Bitmap _bitmap;

        private BitmapDecoder(Bitmap bitmap) => _bitmap = bitmap;

        /// <summary>Refuses anything but a PNG.</summary>
        public static Task<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream)
        {
            var bitmap = new Bitmap(new MemoryStream(stream.Content.ToArray()));
            if (!bitmap.RawFormat.Equals(ImageFormat.Png))
            {
                bitmap.Dispose();
                throw new ArgumentException("the image is not a PNG");
            }
            return Task.FromResult(new BitmapDecoder(bitmap));
        }

        public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha) =>
            Task.FromResult(new SoftwareBitmap(_bitmap));
    }
}
