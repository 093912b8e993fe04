using System;

namespace IxbeNor.Http.Extensions
{
    ///<summary>
    /// 字符串的 HTTP 扩展方法
    ///</summary>
    public static class StringExtensions
    {
        ///<summary>
        /// URL 编码
        ///</summary>
        public static string UrlEncode(this string str)
        {
            return Uri.EscapeDataString(str ?? "");
        }
    }
}
