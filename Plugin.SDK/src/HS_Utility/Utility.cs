using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace Plugin.SDK.HS_Utility
{
    /// <summary>
    /// Helpers shared by the SDK and the player: drive search, sleep, object handles, and the
    /// byte[] extensions that pack tables into shared memory.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Looks for fileName in the root folder of every drive.
        /// </summary>
        /// <returns>The full path of the first match, or null if no drive holds it.</returns>
        public static string SearchFileInAllRootDrives(string fileName)
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    string path = Path.Combine(drive.RootDirectory.FullName, fileName);
                    if (File.Exists(path))
                        return path;
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        public static void MRSleep(int ms)
        {
            Thread.Sleep(ms);
        }

        /// <summary>
        /// Pins a reference to obj in a GCHandle and returns the handle; the handle is never freed.
        /// </summary>
        public static IntPtr ObjectToPointer(object obj)
        {
            return GCHandle.ToIntPtr(GCHandle.Alloc(obj));
        }

        /// <summary>
        /// Returns the object behind a handle from ObjectToPointer(object).
        /// </summary>
        public static object ObjectToPointer(IntPtr pointer)
        {
            return GCHandle.FromIntPtr(pointer).Target;
        }

        /// <summary>
        /// GZip-compresses data.
        /// </summary>
        /// <returns>The compressed bytes, or null on failure.</returns>
        public static byte[] Compress(this byte[] data)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (GZipStream gzip = new GZipStream(ms, CompressionMode.Compress))
                    {
                        gzip.Write(data, 0, data.Length);
                    }
                    return ms.ToArray();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Decompresses GZip data whose uncompressed length is originalSize.
        /// </summary>
        /// <returns>The original bytes, or null on failure.</returns>
        public static byte[] Decompress(this byte[] data, int originalSize)
        {
            try
            {
                byte[] result = new byte[originalSize];
                using (GZipStream gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                {
                    int offset = 0;
                    int read;
                    while (offset < originalSize && (read = gzip.Read(result, offset, originalSize - offset)) > 0)
                        offset += read;
                }
                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Serializes a [Serializable] object with the BinaryFormatter.
        /// </summary>
        public static byte[] ObjectToByteArray(this object obj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, obj);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reads back an object written by ObjectToByteArray; null when there is nothing to read.
        /// </summary>
        public static object ByteArrayToObject(this byte[] data)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                {
                    return new BinaryFormatter().Deserialize(ms);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
