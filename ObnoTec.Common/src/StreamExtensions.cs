/*
 * Copies a seekable stream from its start into a new array sized from its Length, calling Read
 * repeatedly because one call may return fewer bytes than requested; a null stream gives null.
 */
using System.IO;

namespace ObnoTec {
    public static class StreamExtensions {

        public static byte[] ToByteArray(this Stream stream)
        {
            if (stream == null) return null;
            stream.Position = 0;
            int total = (int)stream.Length;
            int read = 0;
            var bytes = new byte[total];
            while (read < total)
                read += stream.Read(bytes, read, total - read);
            return bytes;
        }
    }
}
