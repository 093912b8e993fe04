using System;

namespace IxbeNor.Security
{
    ///<summary>
    /// 时间戳帮助类
    ///</summary>
    public static class TimeStampHelper
    {
        ///<summary>
        /// Unix 时间戳（秒）转本地时间
        ///</summary>
        public static DateTime GetTime(string timeStamp)
        {
            return DateTimeOffset.FromUnixTimeSeconds(long.Parse(timeStamp)).LocalDateTime;
        }
    }
}
