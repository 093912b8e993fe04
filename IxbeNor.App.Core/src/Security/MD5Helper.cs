using System.Security.Cryptography;
using System.Text;

namespace IxbeNor.Security
{
    ///<summary>
    /// MD5 帮助类
    ///</summary>
    public static class MD5Helper
    {
        ///<summary>
        /// 字符串的 MD5（小写十六进制）
        ///</summary>
        public static string MD5Encrypt(string str)
        {
            var hash = MD5.HashData(Encoding.UTF8.GetBytes(str ?? ""));
            var sb = new StringBuilder(32);
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
