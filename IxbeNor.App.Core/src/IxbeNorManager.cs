/*
 * A client for the service API that keeps a login token and a separate auth token, each with an
 * expiry read from the token's payload. Login posts the credentials, and assigning Token then
 * checks the expiry. If the login token is within 7 days of expiring, the setter refreshes it
 * through UpData, and it then fetches the auth token with UpAuth. MainSendDataByGET and
 * MainSendDataByPost refresh the auth token when it is within 5 minutes of expiring, then send it
 * as the Accept header. Each response is parsed as JSON: Code "0" means success, Data holds the
 * result and Msg holds the error text.
 */
using IxbeNor.App.Core.Definition;
using IxbeNor.App.Core.Models;
using IxbeNor.Http;
using IxbeNor.Http.Definition;
using IxbeNor.Http.Extensions;
using IxbeNor.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;

namespace IxbeNor.App.Core
{
    ///<summary>
    /// 客户端API 管理类
    ///</summary>
    public class IxbeNorManager
    {
        ///<summary>
        /// 获取或设置要连接的服务器地址
        ///</summary>
        public Uri ServerUri { get; set; } = new Uri("https://service.example/");

        ///<summary>
        /// 登录信息
        ///</summary>
        private string _token;
        ///<summary>
        /// 登录信息
        ///</summary>
        private string _authtoken;
        ///<summary>
        /// 授权的有效期
        ///</summary>
        private DateTime _authtokenexp;
        ///<summary>
        /// 登陆信息有效期
        ///</summary>
        public DateTime TokenExp { get; private set; }

        ///<summary>
        /// 登陆信息需要更新
        ///</summary>
        public bool TokenNeedUpData => DateTime.Now.AddDays(7) > TokenExp;


        ///<summary>
        /// 当前登陆凭据
        ///</summary>
        public string Token
        {
            get
            {
                return _token;
            }
            set
            {
                //Check If It Expried
                _token = value;
                // _token is set before the expiry check, so UpData and UpAuth read the new value.
                // It stays set even when the check throws.
                TokenExp = GetTokenExp(_token);
                //过期抛出异常
                if (DateTime.Now > TokenExp) throw new Exception("登陆身份已过期！");
                //超过7天自动更新
                if (TokenNeedUpData) this.UpData();
                //当登陆时，同步更新权限凭据
                this.UpAuth();
            }
        }

        ///<summary>
        /// 授权状态需要更新
        ///</summary>
        private bool _authtokenneedup => DateTime.Now.AddMinutes(5) > _authtokenexp;

        #region 接口连接实现

        ///<summary>
        ///
        /// *获取完整的服务器地址
        ///</summary>
        public string GetServerUrl(string uri)
        {
            Uri u = new Uri(ServerUri, uri);
            // The uri is resolved against ServerUri by Uri's relative rules. A leading '/'
            // replaces the whole path of ServerUri; without it, uri is resolved against the
            // directory part of that path.
            return u.AbsoluteUri;
        }
        ///<summary>
        ///
        /// *获取完整的服务器地址
        ///</summary>
        public Uri GetServerUri(string uri)
        {
            return new Uri(ServerUri, uri);
        }
        ///<summary>
        ///
        /// *用户登录服务器
        ///</summary>
        public bool Login(string userName, string passWord, string sign = "")
        {
            // The password is passed through MD5Helper.MD5Encrypt before it is sent.
            AppLoginModel md = new AppLoginModel { LoginName = userName, Password = MD5Helper.MD5Encrypt(passWord), Sign = sign };
            string datastr = JsonConvert.SerializeObject(md);
            Uri u = new Uri(this.ServerUri, ServerUriPath.APPLogin);
            Dictionary<HttpEnum, string> dic = new Dictionary<HttpEnum, string>();
            // Without this entry, SendDataByPost would label the JSON body as form data.
            dic.Add(HttpEnum.ContentType, "application/json");
            try
            {
                JObject jb = JObject.Parse(HttpHelper.SendDataByPost(u, datastr, dic));
                if (jb["Code"] != null && (jb["Code"]).ToString().Equals("0"))
                {
                    // This goes through the Token setter, so a successful login also runs the
                    // expiry check, a possible refresh and the auth token request; any of these
                    // can throw.
                    this.Token = (jb["Data"]["token"]).ToString();
                    return true;
                }
                else
                {
                    throw new Exception("登陆失败：" + (jb["Msg"]).ToString());
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        ///<summary>
        /// 退出登录
        ///</summary>
        public void OutLogin()
        {
            // Only the two token strings are cleared; TokenExp and _authtokenexp keep their
            // values.
            this._token = null;
            this._authtoken = null;
        }
        ///<summary>
        /// 更新身份
        ///</summary>
        public void UpData()
        {
            if (!string.IsNullOrWhiteSpace(Token))
            {
                Dictionary<HttpEnum, string> dic = new Dictionary<HttpEnum, string>();
                // The login token itself is sent as the Accept header, with a 20-second limit.
                dic.Add(HttpEnum.Accept, Token);
                dic.Add(HttpEnum.Timeout, "20000");
                Uri u = new Uri(ServerUri, ServerUriPath.APPUpData);
                try
                {
                    JObject jb = JObject.Parse(HttpHelper.SendDataByGET(u, "", dic));
                    if (jb["Code"] != null && (jb["Code"]).ToString().Equals("0"))
                    {
                        // This assigns the field rather than Token, so the setter's checks and its
                        // UpAuth call do not run again. Going through the setter could call UpData
                        // again.
                        this._token = (jb["Data"]["token"]).ToString();
                        this.TokenExp = GetTokenExp(_token);
                    }
                    else
                    {
                        throw new Exception("更新登陆状态失败：" + (jb["Msg"]).ToString());
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        ///<summary>
        /// 更新权限授权
        ///</summary>
        public void UpAuth()
        {
            // With no login token, nothing is sent and _authtoken stays as it was.
            if (!string.IsNullOrWhiteSpace(Token))
            {
                Dictionary<HttpEnum, string> dic = new Dictionary<HttpEnum, string>();
                dic.Add(HttpEnum.Accept, Token);
                dic.Add(HttpEnum.Timeout, "20000");
                Uri u = new Uri(ServerUri, ServerUriPath.APPUpAuth);
                try
                {
                    JObject jb = JObject.Parse(HttpHelper.SendDataByGET(u, "", dic));
                    if (jb["Code"] != null && (jb["Code"]).ToString().Equals("0"))
                    {
                        this._authtoken = (jb["Data"]["token"]).ToString();
                        this._authtokenexp = this.GetTokenExp(_authtoken);
                    }
                    else
                    {
                        throw new Exception("提升权限失败：" + (jb["Msg"]).ToString());
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        ///<summary>
        /// 获取TOKEN 登陆有效期
        ///</summary>
        public DateTime GetTokenExp(string tk)
        {
            // Takes the second dot-separated segment of the token and maps '-' and '_' to turn
            // base64url into standard base64. A token with fewer than two segments throws here.
            string str = tk.Split('.')[1].Replace('-', '+').Replace('_', '/');
            // Restores the base64 padding. For example, a 10-character segment gets two '=' to
            // reach 12, and lengths divisible by 4 are left as they are.
            if (str.Length % 4 > 0) { str = str.PadRight(str.Length + 4 - str.Length % 4, '='); }
            str = Encoding.UTF8.GetString(Convert.FromBase64String(str));
            // The payload's "exp" value is converted by TimeStampHelper.GetTime.
            return TimeStampHelper.GetTime(JObject.Parse(str)["exp"].ToString());
        }
        ///<summary>
        /// *直接以授权状态发送GET请求
        ///</summary>
        public string MainSendDataByGET(string uripath, string senddata, Dictionary<HttpEnum, string> dic = null)
        {
            if (dic == null) dic = new Dictionary<HttpEnum, string>();
            // _authtokenexp stays DateTime.MinValue until UpAuth succeeds, so the first call
            // always runs UpAuth.
            if (_authtokenneedup) this.UpAuth();
            // This overwrites any Accept entry the caller gave, and it changes the caller's dic as
            // well.
            dic[HttpEnum.Accept] = this._authtoken;
            return HttpHelper.SendDataByGET(new Uri(this.ServerUri, uripath), senddata, dic);
        }
        ///<summary>
        /// *直接以授权状态发送Post请求
        ///</summary>
        public string MainSendDataByPost(string uripath, string senddata, Dictionary<HttpEnum, string> dic = null)
        {
            if (dic == null) dic = new Dictionary<HttpEnum, string>();
            if (_authtokenneedup) this.UpAuth();
            dic[HttpEnum.Accept] = this._authtoken;
            return HttpHelper.SendDataByPost(new Uri(this.ServerUri, uripath), senddata, dic);
        }
        ///<summary>
        /// *获取Android端最后更新信息
        ///</summary>
        public AndroidVerInfo GetAndroidVerInfo()
        {
            try
            {
                // No dic is passed, so the request has no Accept header and no time limit.
                JObject jb = JObject.Parse(HttpHelper.SendDataByGET(new Uri(this.ServerUri, ServerUriPath.Get_Android_VerInfo), ""));
                if (jb["Code"] != null && (jb["Code"]).ToString().Equals("0"))
                {
                    return jb["Data"].ToObject<AndroidVerInfo>();
                }
                else { throw new Exception("获取更新信息失败：" + (jb["Msg"]).ToString()); }
            }
            catch (Exception ex)
            {
                // Any failure, including the API error above, reaches the caller as a plain
                // Exception whose message is this prefix followed by the inner message.
                throw new Exception("获取更新信息失败：" + ex.Message);
            }
        }
        ///<summary>
        /// *获取Windows端最后更新信息
        ///</summary>
        public WinVerInfo GetWinVerInfo()
        {
            try
            {
                JObject jb = JObject.Parse(HttpHelper.SendDataByGET(new Uri(this.ServerUri, ServerUriPath.Get_Win_VerInfo), ""));
                if (jb["Code"] != null && (jb["Code"]).ToString().Equals("0"))
                {
                    return jb["Data"].ToObject<WinVerInfo>();
                }
                else { throw new Exception("获取更新信息失败：" + (jb["Msg"]).ToString()); }
            }
            catch (Exception ex)
            {
                // Same handling as the Android check, using the Windows path.
                throw new Exception("获取更新信息失败：" + ex.Message);
            }
        }
        ///<summary>
        /// 获取Web端认证后的跳转地址
        ///</summary>
        ///<param name="url">回调地址</param>
        public string GetAuthJumpUrl(string url)
        {
            try
            {
                // This goes through MainSendDataByGET, so the auth token is attached and refreshed
                // when needed. Data is the key placed in the link.
                JObject jb = JObject.Parse(MainSendDataByGET(ServerUriPath.APPGetWebSkey, ""));
                if (jb["Code"] != null && (jb["Code"]).ToString().Equals("0"))
                {
                    var key = (jb["Data"]).ToString();
                    // Only url is escaped (a space becomes %20, for example); the key is appended
                    // as returned.
                    return new Uri(ServerUri, ServerUriPath.Jump).AbsoluteUri + "?ReturnUrl=" + url.UrlEncode() + "&skey=" + key;
                }
                else { throw new Exception("获取授权密钥失败：" + (jb["Msg"]).ToString()); }
            }
            catch (Exception ex)
            {
                throw new Exception("获取授权链接失败：" + ex.Message);
            }
        }
        ///<summary>
        /// 获取Web端退出登录后的跳转地址
        ///</summary>
        ///<param name="url">退出后回调地址</param>
        public string GetSignOutUrl(string url)
        {
            // Builds the link locally; no request is sent.
            return new Uri(ServerUri, ServerUriPath.SignOut).AbsoluteUri + "?ReturnUrl=" + url.UrlEncode();
        }
        #endregion
        ///<summary>
        /// 获取该实例对象
        ///</summary>
        public static IxbeNorManager Instance { get; } = new IxbeNorManager();
    }
}
