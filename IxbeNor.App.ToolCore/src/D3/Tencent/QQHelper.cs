using IxbeNor.Http;
using IxbeNor.Http.Extensions;
using IxbeNor.Security;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IxbeNor.App.ToolCore.D3.Tencent
{
    ///<summary>
    /// 腾讯接口地址定义
    ///</summary>
    public class TencentUriPath
    {
        ///<summary>
        /// *QQ账号登陆（u=QQ号&amp;p=密码MD5），返回账号的Cookie
        ///</summary>
        public const string Login = "/cgi-bin/login";
        ///<summary>
        /// *带QQ登陆Cookie获取应用的 openid 与 access_token（client_id=应用ID）
        ///</summary>
        public const string OAuthAuthorize = "/oauth2.0/authorize";
        ///<summary>
        /// 应用的QQ授权页面
        ///</summary>
        public const string OAuthShow = "/oauth2.0/show";
    }

    ///<summary>
    /// QQ账号登陆与第三方应用授权
    ///</summary>
    public class QQHelper
    {
        ///<summary>
        /// 电脑管家的应用ID
        ///</summary>
        public const string GuanjiaAppId = "YOUR_GUANJIA_APP_ID";
        ///<summary>
        /// 心悦的应用ID
        ///</summary>
        public const string XinyueAppId = "YOUR_XINYUE_APP_ID";

        ///<summary>
        /// 各应用的授权（openid+access_token）
        ///</summary>
        private readonly Dictionary<string, string> _tokens = new Dictionary<string, string>();

        ///<summary>
        ///获取该实例对象
        ///</summary>
        public static QQHelper Instance { get; } = new QQHelper();

        ///<summary>
        /// 获取或设置腾讯接口地址
        ///</summary>
        public Uri TencentUri { get; set; } = new Uri("https://ptlogin2.qq.com/");

        ///<summary>
        /// QQ账号已登陆时为 "1"
        ///</summary>
        public string IsLogin { get; private set; } = "0";
        ///<summary>
        /// 登陆的QQ号
        ///</summary>
        public string Uin { get; private set; }
        public string Skey { get; private set; }
        public string PSkey { get; private set; }

        ///<summary>
        /// 持有的QQ登陆Cookie
        ///</summary>
        public string Cookie
        {
            get
            {
                if (IsLogin != "1") return null;
                var list = new List<string> { "uin=o" + Uin, "p_uin=o" + Uin };
                if (!string.IsNullOrEmpty(Skey)) list.Add("skey=" + Skey);
                if (!string.IsNullOrEmpty(PSkey)) list.Add("p_skey=" + PSkey);
                return string.Join("; ", list);
            }
        }

        public bool GuanjiaIsLogin => _tokens.ContainsKey(GuanjiaAppId);
        public string GuanjiaToken => _tokens.TryGetValue(GuanjiaAppId, out var t) ? t : null;
        public bool XinyueIsLogin => _tokens.ContainsKey(XinyueAppId);
        public string XinyueToken => _tokens.TryGetValue(XinyueAppId, out var t) ? t : null;

        ///<summary>
        /// 应用的QQ授权页面地址
        ///</summary>
        public string GetOAuthUrl(string aid)
        {
            return new Uri(TencentUri, TencentUriPath.OAuthShow).AbsoluteUri + "?which=Login&display=pc&response_type=code&client_id=" + aid.UrlEncode();
        }

        ///<summary>
        /// *QQ账号登陆，失败时抛出应答的信息
        ///</summary>
        public void Login(string uin, string password)
        {
            JObject jb = JObject.Parse(HttpHelper.SendDataByPost(new Uri(TencentUri, TencentUriPath.Login), "u=" + uin.UrlEncode() + "&p=" + MD5Helper.MD5Encrypt(password), null));
            if (jb["code"] == null || !(jb["code"]).ToString().Equals("0"))
            {
                throw new Exception("QQ登陆失败：" + (jb["msg"]).ToString());
            }
            SetLoginCookieAuth((jb["cookie"]).ToString());
        }

        ///<summary>
        /// *持有QQ网页登陆的Cookie（需含 uin 与 skey，或 p_uin 与 p_skey）
        ///</summary>
        public void SetLoginCookieAuth(string cookie)
        {
            var dic = (cookie ?? "").Split(';').Select(t => t.Split(new[] { '=' }, 2)).Where(t => t.Length == 2)
                .GroupBy(t => t[0].Trim()).ToDictionary(t => t.Key, t => t.Last()[1].Trim());
            dic.TryGetValue("uin", out var uin);
            if (string.IsNullOrEmpty(uin)) dic.TryGetValue("p_uin", out uin);
            dic.TryGetValue("skey", out var skey);
            dic.TryGetValue("p_skey", out var pskey);
            if (string.IsNullOrEmpty(uin) || (string.IsNullOrEmpty(skey) && string.IsNullOrEmpty(pskey)))
            {
                throw new Exception("QQ登陆信息无效！");
            }
            uin = uin.TrimStart('o');
            if (uin != Uin) _tokens.Clear();
            Uin = uin;
            Skey = skey;
            PSkey = pskey;
            IsLogin = "1";
        }

        ///<summary>
        /// *持有QQ网页登陆的Cookie，并获取该应用的授权
        ///</summary>
        public void SetLoginCookieAuth(string cookie, string aid)
        {
            SetLoginCookieAuth(cookie);
            Authorize(aid);
        }

        ///<summary>
        /// *以持有的Cookie授权 ptlogin2 链接中 pt_3rd_aid 指明的应用
        ///</summary>
        public void SetLinkAuth(string url)
        {
            Authorize(System.Web.HttpUtility.ParseQueryString(new Uri(url).Query)["pt_3rd_aid"]);
        }

        ///<summary>
        /// 带QQ登陆Cookie获取应用的 openid 与 access_token
        ///</summary>
        private void Authorize(string aid)
        {
            var buf = DownLoadHelper.GetBytes(null, null, new Uri(TencentUri, TencentUriPath.OAuthAuthorize), "client_id=" + aid.UrlEncode(), null, Cookie, null);
            JObject jb = JObject.Parse(Encoding.UTF8.GetString(buf));
            if (jb["code"] == null || !(jb["code"]).ToString().Equals("0"))
            {
                throw new Exception("授权失败：" + (jb["msg"]).ToString());
            }
            _tokens[aid] = (jb["openid"]).ToString() + "+" + (jb["access_token"]).ToString();
        }
    }
}
