namespace IxbeNor.App.Core.Definition
{
    ///<summary>
    /// 服务端接口 URI 定义
    ///</summary>
    public class ServerUriPath
    {

        public const string Register = "/Login/Register";

        public const string Retrieve = "/Login/Retrieve";

        public const string Jump = "/Login/Jump";

        public const string SignOut = "/Login/SignOut";


        /// <summary>
        /// * 主页
        /// </summary>
        public const string AppHome = "/app/home";


        /// <summary>
        /// *获取主页信息
        /// </summary>
        public const string AppHomePrize = "/app/home/Prize";

        /// <summary>
        /// *反馈
        /// </summary>
        public const string AppSuggest = "/app/home/Suggest";



        /// <summary>
        /// *登陆接口
        /// </summary>
        public const string APPLogin = "/app/Authorize/Login";

        /// <summary>
        /// *更新用户资料接口
        /// </summary>
        public const string APPUpData = "/app/Authorize/UpData";

        /// <summary>
        /// *提升权限接口
        /// </summary>
        public const string APPUpAuth = "/app/Authorize/UpAuth";

        /// <summary>
        /// *获取三方登陆授权码
        /// </summary>
        public const string APPGetWebSkey = "/app/Authorize/GetWebSkey";

        /// <summary>
        /// *获取用户信息
        /// </summary>
        public const string APPMember_Info = "/app/Member/Info";

        /// <summary>
        /// *获取消息状态
        /// </summary>
        public const string APPMember_GetNotifyStutas = "/app/Member/GetNotifyStutas";

        /// <summary>
        /// *获取消息
        /// </summary>
        public const string APPMember_GetNotify = "/app/Member/GetNotify";

        /// <summary>
        /// *支付宝支付
        /// </summary>
        public const string APPMember_Ali_BuyCoin = "/app/Alipay/BuyCoin";
        /// <summary>
        /// *支付宝购买会员
        /// </summary>
        public const string APPMember_Ali_BuyVIP = "/app/Alipay/BuyVIP";


        ///<summary>
        /// *获取Android端版本信息
        ///</summary>
        public const string Get_Android_VerInfo = "/app/APPVer/GetAndroidVer";

        ///<summary>
        /// *获取Windows端版本信息
        ///</summary>
        public const string Get_Win_VerInfo = "/app/APPVer/GetWinVer";

    }
}
