/*
 * Loads and keeps the signed-in user's details, avatar and notices, and requests payment data. API
 * calls go through the two delegate properties. By default these point at
 * IxbeNorManager.Instance's MainSendDataByGET and MainSendDataByPost, so each request carries the
 * auth token and refreshes it when it is near expiry. Assigning other delegates changes how every
 * call here is sent. LoadInfo must run before LoadAvatar, which reads Info.Avatar. Responses use
 * the same Code, Data and Msg layout as IxbeNorManager.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using IxbeNor.Http;
using IxbeNor.Http.Extensions;
using IxbeNor.Http.Definition;
using IxbeNor.Security;
using IxbeNor.App.Core.Models;
using IxbeNor.App.Core.Definition;

namespace IxbeNor.App.Core
{
    ///<summary>
    /// 用户模块 管理类
    ///</summary>
    public class MemberManager
    {
        ///<summary>
        /// 用户账号详情
        ///</summary>
        public Member Info { get; set; }
        ///<summary>
        /// 用户头像
        ///</summary>
        public byte[] AvatarBytes { get; set; }
        ///<summary>
        /// 用户消息
        ///</summary>
        public List<MemberNotify> MemberNotifies { get; set; }
        ///<summary>
        /// 请求接口的委托，为了向外提供扩展授权的操作，当请求接口时，会自动提升权限。
        ///</summary>
        public DelegMainSendDataByGET MainSendDataByGET { get; set; } = new DelegMainSendDataByGET(IxbeNorManager.Instance.MainSendDataByGET);
        ///<summary>
        /// 请求接口的委托，为了向外提供扩展授权的操作，当请求接口时，会自动提升权限。
        ///</summary>
        public DelegMainSendDataByPost MainSendDataByPost { get; set; } = new DelegMainSendDataByPost(IxbeNorManager.Instance.MainSendDataByPost);
        ///<summary>
        ///获取该实例对象
        ///</summary>
        public static MemberManager Instance { get; } = new MemberManager();

        ///<summary>
        /// *加载用户信息
        ///</summary>
        public void LoadInfo()
        {
            try
            {
                var jb = JObject.Parse(this.MainSendDataByGET(ServerUriPath.APPMember_Info, ""));
                if (jb["Code"] != null && (jb["Code"]).ToString().Equals("0"))
                {
                    var m = jb["Data"].ToObject<Member>();
                    // On the first load Info is null, so no comparison is made.
                    if (Info != null && m != null)
                    {
                        if (Info.Vipexptime != m.Vipexptime)
                        {
                            // A changed Vipexptime fetches a fresh auth token before the new
                            // details are stored.
                            IxbeNorManager.Instance.UpAuth();
                        }
                    }
                    // Info is replaced even when Data was null, so Info can become null.
                    this.Info = m;
                }
                else { throw new Exception("用户信息加载失败：" + (jb["Msg"]).ToString()); }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        ///<summary>
        /// *加载用户消息小红点状态
        ///</summary>
        ///<returns>是否有未读消息</returns>
        public bool GetNotifyStutas()
        {
            try
            {
                JObject jb = JObject.Parse(MainSendDataByGET(ServerUriPath.APPMember_GetNotifyStutas, ""));
                if (jb["Code"] != null && (jb["Code"]).ToString().Equals("0"))
                {
                    // Data is read as a boolean; true means there are unread notices.
                    return jb["Data"].ToObject<bool>();
                }
                else { throw new Exception("用户消息状态加载失败：" + (jb["Msg"]).ToString()); }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        ///<summary>
        /// *加载用户消息
        ///</summary>
        public List<MemberNotify> GetNotifys()
        {
            try
            {
                JObject jb = JObject.Parse(MainSendDataByGET(ServerUriPath.APPMember_GetNotify, ""));
                if (jb["Code"] != null && (jb["Code"]).ToString().Equals("0"))
                {
                    // The list is stored in MemberNotifies as well as returned.
                    return MemberNotifies = jb["Data"].ToObject<List<MemberNotify>>();
                }
                else { throw new Exception("用户消息加载失败：" + (jb["Msg"]).ToString()); }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        ///<summary>
        /// *加载用户头像
        ///</summary>
        public void LoadAvatar()
        {
            // Throws NullReferenceException if LoadInfo has not set Info.
            if (!string.IsNullOrWhiteSpace(Info.Avatar))
            {
                Dictionary<HttpEnum, string> dic = new Dictionary<HttpEnum, string>();
                dic.Add(HttpEnum.Timeout, "10000");
                // Downloads directly from the avatar address with no auth token, cancellation or
                // progress. The empty data adds no query text, and the Timeout entry sets a
                // 10-second limit.
                AvatarBytes = DownLoadHelper.GetBytes(null, null, new Uri(Info.Avatar), "", dic);

            }

        }
        ///<summary>
        /// *支付宝购买钥匙
        ///</summary>
        public string BuyCoin(int number, int type = 0)
        {
            try
            {
                // The body is sent as form data, because the dic passed on by the delegate has no
                // ContentType entry. For example, number 3 and type 0 give "number=3&type=0".
                JObject jb = JObject.Parse(MainSendDataByPost(ServerUriPath.APPMember_Ali_BuyCoin, "number=" + number + "&type=" + type));
                if (jb["Code"] != null && (jb["Code"]).ToString().Equals("0"))
                {
                    // Data is returned as a string with no further checks.
                    return jb["Data"].ToObject<string>();
                }
                else { throw new Exception("支付信息加载失败：" + (jb["Msg"]).ToString()); }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        ///<summary>
        /// *支付宝购买会员
        ///</summary>
        public string BuyVIP(int number, int type = 0)
        {
            try
            {
                // Same request shape as BuyCoin, sent to the VIP path.
                JObject jb = JObject.Parse(MainSendDataByPost(ServerUriPath.APPMember_Ali_BuyVIP, "number=" + number + "&type=" + type));
                if (jb["Code"] != null && (jb["Code"]).ToString().Equals("0"))
                {
                    return jb["Data"].ToObject<string>();
                }
                else { throw new Exception("支付信息加载失败：" + (jb["Msg"]).ToString()); }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        ///<summary>
        /// 请求接口的委托，为了向外提供扩展授权的操作，当请求接口时，会自动提升权限。
        ///</summary>
        public delegate string DelegMainSendDataByGET(string uripath, string senddata, Dictionary<HttpEnum, string> dic = null);
        ///<summary>
        /// 请求接口的委托，为了向外提供扩展授权的操作，当请求接口时，会自动提升权限。
        ///</summary>
        public delegate string DelegMainSendDataByPost(string uripath, string senddata, Dictionary<HttpEnum, string> dic = null);
    }
}
