/*
 * Round-trips strings through a compact text form: Zip gzip-compresses the UTF-8 bytes and
 * Base64-encodes them, and UnZip reverses both steps, so UnZip expects Zip output.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace RallaRix
{
    public static class GZipHelper
    {
        public static string Zip(string data)
        {
            byte[] byteIn = Encoding.UTF8.GetBytes(data);
            using(var compressIntoMs = new MemoryStream()) {
                // leaveOpen keeps the MemoryStream alive after this stream's disposal, which must
                // come before ToArray to flush the final gzip block.
                using(var gzs = new GZipStream(compressIntoMs, CompressionMode.Compress, true)) {
                    gzs.Write(byteIn, 0, byteIn.Length);
                }
                return Convert.ToBase64String(compressIntoMs.ToArray());
            }
        }

        public static string UnZip(string data)
        {
            byte[] zippedData = Convert.FromBase64String(data);
            using(var gzs = new GZipStream(new MemoryStream(zippedData), CompressionMode.Decompress)) {
                byte[] buffer = new byte[64 * 1024];
                int read;
                using(var decompressedData = new MemoryStream()) {
                    do {
                        // Copies in 64 KB chunks; a zero read marks the end of the data.
                        read = gzs.Read(buffer, 0, 64 * 1024);
                        if(read > 0) decompressedData.Write(buffer, 0, read);
                    } while(read > 0);
                    return Encoding.UTF8.GetString(decompressedData.ToArray());
                }
            }
        }
    }

}
