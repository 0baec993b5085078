/*
 * Reads a whole file into a byte array, or replaces a file's contents with a byte array. A missing
 * file reads as an empty array. A write truncates an existing file or creates a new one, and any
 * write error is rethrown as a plain Exception carrying only the message.
 */
using System;
using System.IO;

namespace MILAVIK
{
    public class FILE
    {
        public static byte[] ReadBinaryFormFile(string filename)
        {
            if (System.IO.File.Exists(filename))
            {
                FileStream myfs = System.IO.File.Open(filename, FileMode.Open, FileAccess.Read);
                BinaryReader br = new BinaryReader(myfs);
                // Convert.ToInt32 throws for a file longer than int.MaxValue bytes.
                int BufferLen = Convert.ToInt32(myfs.Length);

                byte[] bytesRead = br.ReadBytes(BufferLen);
                br.Close();
                myfs.Close();

                return bytesRead;
            }

            return new byte[0];
        }

        public static void WriteBinaryToFile(string filename, byte[] data)
        {
            try
            {
                FileStream myfs;
                if (System.IO.File.Exists(filename))
                    myfs = System.IO.File.Open(filename, FileMode.Truncate, FileAccess.ReadWrite);
                else
                    myfs = System.IO.File.Open(filename, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                BinaryWriter br = new BinaryWriter(myfs);

                br.Write(data);

                br.Close();
                myfs.Close();

            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
    }
}
