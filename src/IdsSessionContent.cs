/*
 * Packs IDS XML text for saving as base64 of its gzip-compressed UTF-8 bytes, and unpacks it
 * again, capping the uncompressed size at 16 MiB in both directions.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace VALVINO
{
  static class IdsSessionContent
  {
    internal const int MaximumBytes = 16 * 1024 * 1024;

    internal static string Encode(string xml)
    {
      if (string.IsNullOrEmpty(xml)) {
        return "";
      }
      byte[] bytes = Encoding.UTF8.GetBytes(xml);
      if (bytes.Length > MaximumBytes) {
        throw new InvalidDataException("IDS oltre 16 MB.");
      }
      using (MemoryStream memory = new MemoryStream())
      using (GZipStream gzip = new GZipStream(
        memory, CompressionMode.Compress, true)) {
        gzip.Write(bytes, 0, bytes.Length);
        // Disposing the gzip stream writes its final block; leaveOpen keeps the memory stream
        // readable for ToArray afterwards.
        gzip.Dispose();
        return Convert.ToBase64String(memory.ToArray());
      }
    }

    internal static string Decode(string payload)
    {
      if (string.IsNullOrEmpty(payload)) {
        return "";
      }
      // As a cheap check before decoding, base64 text longer than twice the limit is refused.
      if (payload.Length > MaximumBytes * 2) {
        throw new InvalidDataException("Copia IDS salvata oltre il limite.");
      }
      using (MemoryStream source = new MemoryStream(Convert.FromBase64String(payload)))
      using (GZipStream gzip = new GZipStream(source, CompressionMode.Decompress))
      using (MemoryStream output = new MemoryStream()) {
        byte[] chunk = new byte[8192];
        int read;
        while ((read = gzip.Read(chunk, 0, chunk.Length)) > 0) {
          // The limit is checked while decompressing, so a small payload that expands past 16 MiB
          // stops early instead of filling memory.
          if (output.Length + read > MaximumBytes) {
            throw new InvalidDataException("Copia IDS salvata oltre il limite.");
          }
          output.Write(chunk, 0, read);
        }
        // The strict decoder throws on invalid UTF-8 instead of substituting characters.
        return new UTF8Encoding(false, true).GetString(output.ToArray());
      }
    }
  }
}
