/*
 * Counting from UTC makes the result independent of the machine's time zone.
 */
using System;

namespace Whl.Tool
{
    public class DatetimeHandle
    {
        /// <summary>
        /// 当前 Unix 时间戳（秒）
        /// </summary>
        public static long GetCurrentUnixStamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}
