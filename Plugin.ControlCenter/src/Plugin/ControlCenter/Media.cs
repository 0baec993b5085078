/*
 * Fixed set of media kinds, each with a name and an ordinal (unknown is -1). NameToOrdinal matches
 * the names as case-insensitive substrings, checking avi, hdd and sdf in that order. For example,
 * "backup_HDD" gives 1, and "avi_sdf" gives 0 because avi is checked first.
 */
using System;

namespace Plugin.ControlCenter
{
    /// <summary>
    /// 保存檔類型
    /// </summary>
    public class Media
    {
        public readonly int Ordinal;
        public readonly string Name;

        private Media(string name, int ordinal)
        {
            this.Name = name;
            this.Ordinal = ordinal;
        }

        public static readonly Media UNK = new Media("unknown", -1);
        public static readonly Media AVI = new Media("avi", 0);
        public static readonly Media HDD = new Media("hdd", 1);
        public static readonly Media SDF = new Media("sdf", 2);

        public static int NameToOrdinal(string name)
        {
            if (string.IsNullOrEmpty(name))
                return UNK.Ordinal;

            if (name.IndexOf(AVI.Name, StringComparison.OrdinalIgnoreCase) >= 0)
                return AVI.Ordinal;

            if (name.IndexOf(HDD.Name, StringComparison.OrdinalIgnoreCase) >= 0)
                return HDD.Ordinal;

            if (name.IndexOf(SDF.Name, StringComparison.OrdinalIgnoreCase) >= 0)
                return SDF.Ordinal;

            return UNK.Ordinal;
        }
    }
}
