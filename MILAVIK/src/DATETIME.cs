/*
 * Returns the seconds elapsed since the epoch built below, rounded to a whole number, as text.
 */
using System;

namespace MILAVIK
{
    public class DATETIME
    {
        public static string GetCurrentTimeStamp()
        {
            TimeSpan ts = DateTime.Now.ToLocalTime() - new DateTime(1970, 1, 1, 0, 0, 0, 0).ToLocalTime();
            return Convert.ToInt32(ts.TotalSeconds).ToString();
        }

    }
}
