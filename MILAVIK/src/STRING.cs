using System;
using System.Collections.Generic;
using System.Text;

namespace MILAVIK
{
    public class STRING
    {
        /// <summary>
        /// 取出指定的Index字符段
        /// </summary>
        /// <param name="srcStr">源数据</param>
        /// <param name="spliter">分隔符</param>
        /// <param name="Index">字段的索引</param>
        /// <returns></returns>
        public static string GetToken(String srcStr, char spliter, int Index)
        {
            // Any failure, such as a null source or an index past the last field, is written to
            // the console and turns into an empty string. Callers cannot tell a missing field from
            // an empty one.
            try
            {
                string[] ss = srcStr.Split(spliter);
                return ss[Index];
            }
            catch (Exception ex)
            {
                Console.Write(ex);
                return "";
            }
        }



        /// <summary>
        /// 字符串转换成byte[]
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static byte[] StringToByteArray(string str)
        {
            // Encodes with the system ANSI code page, and ByteArrayToString decodes with the same, so
            // text that the code page holds survives a round trip.
            return System.Text.Encoding.Default.GetBytes(str);
        }
        /// <summary>
        /// 将byte[]转换成字符串
        /// </summary>
        /// <param name="byteArray"></param>
        /// <returns></returns>
        public static string ByteArrayToString(byte[] byteArray)
        {
            return new string(System.Text.Encoding.Default.GetChars(byteArray));
        }
        /// <summary>
        /// 将byte[]转换成Hex String
        /// </summary>
        /// <param name="byteData"></param>
        /// <returns></returns>
        public static string ToHexString(byte[] byteData)
        {
            // BitConverter gives "0A-1B"; dropping the dashes yields "0A1B", two upper-case digits
            // per byte.
            return BitConverter.ToString(byteData).Replace("-", string.Empty);
        }
        /// <summary>
        /// 将Hex字符串转换成Int
        /// </summary>
        /// <param name="hexStr"></param>
        /// <returns></returns>
        public static UInt32 HexStringToInt(string hexStr)
        {
            // No "0x" prefix is allowed. The value must fit 32 bits or Parse throws.
            return UInt32.Parse(hexStr, System.Globalization.NumberStyles.AllowHexSpecifier);
        }
        /// <summary>
        /// 将Int转化成Hex String
        /// </summary>
        /// <param name="intValue"></param>
        /// <returns></returns>
        public static String IntToHexString(UInt32 intValue)
        {
            // Always eight digits with leading zeros, e.g. 255 gives "000000FF".
            return string.Format("{0:X8}", intValue);
        }
        /// <summary>
        /// 将Int格式化成BitArray
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        static public List<bool> IntToBitArray(UInt32 value)
        {
            // The value is padded to 32 binary digits, e.g. 5 becomes 29 zeros then "101".
            String ss = Convert.ToString(value, 2).PadLeft(32, '0');
            byte[] bytesStr = System.Text.Encoding.Default.GetBytes(ss);
            List<bool> ba = new List<bool>();
            foreach (byte b in bytesStr)
            {
                // 0x31 is the byte for the character '1'.
                ba.Add((b == 0x31));
            }
            // After reversing, index 0 holds the least significant bit, so for 5 the list starts
            // true, false, true.
            ba.Reverse();
            return ba;
        }
        /// <summary>
        /// 将字符串按行分割
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static List<string> StringToStringList(string str)
        {
            string[] spliter = new string[] { Environment.NewLine };
            List<string> strlist = new List<string>(str.Split(spliter, StringSplitOptions.None));
            // List.Remove drops only the first empty entry. Later blank lines stay in the list.
            strlist.Remove("");
            return strlist;
        }
        /// <summary>
        /// 将字符串按分隔符分割
        /// </summary>
        /// <param name="str"></param>
        /// <param name="split"></param>
        /// <returns></returns>
        public static List<string> StringToStringList(string str, string split)
        {
            string[] spliter = new string[] { split };
            List<string> strlist = new List<string>(str.Split(spliter, StringSplitOptions.None));
            // As above, only the first empty piece is removed.
            strlist.Remove("");

            return strlist;
        }
        /// <summary>
        /// 将以"="格式的行格式化成字典
        /// </summary>
        /// <param name="srcStr">源数据</param>
        /// <param name="LineSplit">分割符</param>
        /// <returns></returns>
        public static Dictionary<string, string> KeyPairDataToDictionary(string srcStr, string LineSplit)
        {
            StringBuilder sb = new StringBuilder();
            Dictionary<string, string> Dic = new Dictionary<string, string>();
            List<string> strlines = STRING.StringToStringList(srcStr, LineSplit);
            foreach (string line in strlines)
            {
                // This check is needed because later empty lines can still reach here.
                if (line.Length == 0) continue;
                if (line.IndexOf("=") < 0) continue;
                // The split is at the first '=', so "a=b=c" gives key "a" and value "b=c". Keys
                // are not trimmed.
                string key = line.Substring(0, line.IndexOf("="));
                string value = line.Substring(line.IndexOf("=") + 1, line.Length - (line.IndexOf("=") + 1));
                if (value.IndexOf('\r') >= 0)
                {
                    value = value.Replace("\r", string.Empty);
                }
                if (value.IndexOf('\n') >= 0)
                {
                    value = value.Replace("\n", string.Empty);
                }
                value = value.Trim();
                // Keys are upper-cased, so "Name" and "NAME" collide. A repeated key makes Add
                // throw.
                Dic.Add(key.ToUpper(), value);
            }
            return Dic;
        }

    }
}
