using IxbeNor.App.Core;
using IxbeNor.App.ToolCore.D3.Tencent;
using IxbeNor.App.ToolCore.Definition;
using IxbeNor.App.ToolCore.Models;
using IxbeNor.Http;
using IxbeNor.Http.Definition;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;

namespace IxbeNor.App.ToolCore
{
    ///<summary>
    /// 任务工具 管理类
    ///</summary>
    public class IxbeNorToolManager
    {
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
        public static IxbeNorToolManager Instance { get; } = new IxbeNorToolManager();

        ///<summary>
        /// 读取应答的 Data，失败时抛出带 Msg 的异常
        ///</summary>
        private static JToken GetData(string json, string error)
        {
            JObject jb = JObject.Parse(json);
            if (jb["Code"] != null && (jb["Code"]).ToString().Equals("0"))
            {
                return jb["Data"];
            }
            throw new Exception(error + "：" + (jb["Msg"]).ToString());
        }
        ///<summary>
        /// *获取任务市场的根分类
        ///</summary>
        public List<TaskTree> GetTaskTreeRootNodeList()
        {
            return GetData(MainSendDataByGET(ToolUriPath.TaskTree_GetRootNodeList, ""), "任务分类加载失败").ToObject<List<TaskTree>>();
        }
        ///<summary>
        /// *获取节点的子任务
        ///</summary>
        public List<TaskTree> GetTaskTreeNode(string id)
        {
            return GetData(MainSendDataByGET(ToolUriPath.TaskTree_GetNode, "id=" + id), "任务列表加载失败").ToObject<List<TaskTree>>();
        }
        ///<summary>
        /// *获取用户已开启的任务ID
        ///</summary>
        public List<Guid> GetMemberTaskTreeID()
        {
            return GetData(MainSendDataByGET(ToolUriPath.TaskTree_GetMemberTaskTreeID, ""), "已开启任务加载失败").ToObject<List<Guid>>();
        }
        ///<summary>
        /// *开启或取消用户任务
        ///</summary>
        ///<returns>任务现在是否开启</returns>
        public bool ChangeMemberTaskTree(string id)
        {
            return GetData(MainSendDataByPost(ToolUriPath.TaskTree_ChangeMemberTaskTree, "id=" + id), "任务状态修改失败").ToObject<bool>();
        }
        ///<summary>
        /// *获取用户已开启的任务树
        ///</summary>
        public List<TaskTree> GetITaskTreeNode()
        {
            return GetData(MainSendDataByGET(ToolUriPath.TaskTree_GetMemberTaskTree, ""), "我的任务加载失败").ToObject<List<TaskTree>>();
        }
        ///<summary>
        /// *获取任务的执行参数（服务端按价格扣除硬币）
        ///</summary>
        public List<TaskParameter> GetTaskParameter(string id)
        {
            return GetData(MainSendDataByGET(ToolUriPath.TaskTree_GetTaskParameter, "id=" + id), "任务参数获取失败").ToObject<List<TaskParameter>>();
        }
        ///<summary>
        /// *获取活动流程的执行参数
        ///</summary>
        public List<TaskParameter> GetActivityTaskParameter(int actid, int flowid)
        {
            return GetData(MainSendDataByGET(ToolUriPath.TaskTree_GetActivityTaskParameter, "actid=" + actid + "&flowid=" + flowid), "活动参数获取失败").ToObject<List<TaskParameter>>();
        }
        ///<summary>
        /// *带QQ登陆Cookie依次执行任务的每一步
        ///</summary>
        ///<param name="steps">任务的步骤</param>
        ///<param name="timed">未到开放时间的步骤交给它（任务节点，开放时间），不发送</param>
        ///<param name="log">每一步的应答</param>
        ///<returns>最后一步的应答</returns>
        public string BeginTask(List<TaskParameter> steps, Action<Guid, DateTime> timed, Action<string> log = null)
        {
            string result = "";
            Dictionary<HttpEnum, string> dic = new Dictionary<HttpEnum, string>();
            dic.Add(HttpEnum.Timeout, "10000");
            foreach (var step in steps)
            {
                if (step.StartTime != null && step.StartTime > DateTime.Now)
                {
                    timed?.Invoke(step.TreeNodeId, step.StartTime.Value);
                    continue;
                }
                var buf = DownLoadHelper.GetBytes(null, null, new Uri(QQHelper.Instance.TencentUri, step.Url), step.Data, dic, QQHelper.Instance.Cookie, null);
                result = Encoding.UTF8.GetString(buf);
                log?.Invoke(result);
            }
            return result;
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
