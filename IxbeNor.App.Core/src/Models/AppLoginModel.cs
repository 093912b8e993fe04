namespace IxbeNor.App.Core.Models
{
    ///<summary>
    /// 用户名密码登陆信息
    ///</summary>
    public class AppLoginModel
    {
        ///<summary>
        /// 用户登录名
        ///</summary>
        public string LoginName { get; set; }

        ///<summary>
        /// 用户密码
        ///</summary>
        public string Password { get; set; }

        ///<summary>
        /// 是否明文
        ///</summary>
        public bool Plaintext { get; set; }

        ///<summary>
        /// 签名字符串
        ///</summary>
        public string Sign { get; set; }
    }

}
