/*
 * Compresses or decompresses a file with gzip by writing the result to a sibling ".tmp" file and
 * moving it over the original, so the file keeps its name. Decompression first checks the gzip
 * header bytes and leaves any other file untouched.
 */
using System.IO;
using System.IO.Compression;

namespace QuabeNix
{
    /// <summary>Gzip compression of a file in place, as the server sends and collects the scan database.</summary>
    public static class Compression
    {
        /// <returns>Whether the file was gzip-compressed and is now decompressed.</returns>
        public static bool TryDecompressFileFromGzipInPlace(string fileName)
        {
            // A missing file counts as not compressed rather than as an error.
            if (!File.Exists(fileName))
            {
                return false;
            }
            using (var file = File.OpenRead(fileName))
            {
                // Every gzip stream begins with the bytes 0x1f 0x8b. Anything else, including a
                // file shorter than two bytes (where ReadByte gives -1), is left as it is. This
                // stream is closed before Replace opens the file again.
                if (file.ReadByte() != 0x1f || file.ReadByte() != 0x8b)
                {
                    return false;
                }
            }
            Replace(fileName, (input, output) =>
            {
                using (var gzip = new GZipStream(input, CompressionMode.Decompress))
                {
                    gzip.CopyTo(output);
                }
            });
            return true;
        }

        public static void CompressFileToGzipInPlace(string fileName)
        {
            Replace(fileName, (input, output) =>
            {
                // leaveOpen keeps the output file open when the gzip stream is disposed, which
                // writes its closing block; Replace then closes the file itself.
                using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true))
                {
                    input.CopyTo(gzip);
                }
            });
        }

        static void Replace(string fileName, System.Action<Stream, Stream> transform)
        {
            // File.Create overwrites a ".tmp" file left over from an earlier run.
            var temporary = fileName + ".tmp";
            using (var input = File.OpenRead(fileName))
            using (var output = File.Create(temporary))
            {
                transform(input, output);
            }
            // Both streams are closed before the move, which replaces the original file.
            File.Move(temporary, fileName, true);
        }
    }
}
