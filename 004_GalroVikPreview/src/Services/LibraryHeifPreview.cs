/*
 * Converts a HEIC/HEIF image file into a PNG file using the Windows imaging decoder and encoder,
 * and reports the outcome as a bool instead of throwing. IsHeifExtension is a case-insensitive
 * check on an extension string. TryTranscodeToPngAsync opens the source read-only, decodes it to a
 * SoftwareBitmap and normalizes its pixel format. It then encodes PNG into memory and writes the
 * bytes to the destination path.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace GalroVik.Preview.Services;

/// <summary>HEIC/HEIF → PNG preko WinRT dekodera na strani Windowsa.</summary>
internal static class LibraryHeifPreview
{
    /// <summary>
    /// The extension must include its leading dot, so "heic" returns false; a null extension throws
    /// rather than returning false.
    /// </summary>
    public static bool IsHeifExtension(string extension) =>
        extension.Equals(".heic", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".heif", StringComparison.OrdinalIgnoreCase);

    /// <summary>Upisuje BGRA PNG na <paramref name="destinationPng"/>; ne diraj original.</summary>
    public static async Task<bool> TryTranscodeToPngAsync(string absolutePath, string destinationPng)
    {
        // Blank or missing paths fail fast, before any WinRT call.
        if (string.IsNullOrWhiteSpace(absolutePath) || !File.Exists(absolutePath))
            return false;

        // The outer catch maps every failure, such as an unsupported codec, denied access or a
        // failed write, to false.
        try
        {
            IRandomAccessStream? heifStream = null;
            try
            {
                StorageFile file = await StorageFile.GetFileFromPathAsync(absolutePath);
                heifStream = await file.OpenAsync(FileAccessMode.Read);
                BitmapDecoder decoder = await BitmapDecoder.CreateAsync(heifStream);
                SoftwareBitmap? bitmap = await decoder.GetSoftwareBitmapAsync();
                if (bitmap is null)
                    return false;

                // Gives the encoder premultiplied Bgra8; a Bgra8 bitmap whose alpha is already
                // premultiplied or ignored passes through unconverted.
                if (bitmap.BitmapPixelFormat != BitmapPixelFormat.Bgra8 || bitmap.BitmapAlphaMode == BitmapAlphaMode.Straight)
                {
                    bitmap = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
                }

                // Encoding goes to memory first, so the destination file is written only after the
                // whole PNG has been produced.
                using var stream = new InMemoryRandomAccessStream();
                BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
                encoder.SetSoftwareBitmap(bitmap);
                await encoder.FlushAsync();
                stream.Seek(0);

                var reader = new DataReader(stream.GetInputStreamAt(0));
                uint size = (uint)stream.Size;
                await reader.LoadAsync(size);
                var bytes = new byte[size];
                reader.ReadBytes(bytes);

                // A bare file name yields an empty directory, and the file is then written
                // relative to the current directory.
                string? dir = Path.GetDirectoryName(destinationPng);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                await File.WriteAllBytesAsync(destinationPng, bytes).ConfigureAwait(false);
                // Success also requires a non-empty file to exist after the write.
                return File.Exists(destinationPng) && new FileInfo(destinationPng).Length > 0;
            }
            finally
            {
                // Disposes the source stream on every path, including the early return for a null
                // bitmap.
                heifStream?.Dispose();
            }
        }
        catch
        {
            return false;
        }
    }
}
