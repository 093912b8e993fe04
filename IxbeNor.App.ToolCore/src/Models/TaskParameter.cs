using System;

namespace IxbeNor.App.ToolCore.Models
{
    ///<summary>
    /// 任务的一步：带QQ登陆Cookie请求的地址与数据
    ///</summary>
    public class TaskParameter
    {
        ///<summary>
        /// 所属任务节点
        ///</summary>
        public Guid TreeNodeId { get; set; }
        ///<summary>
        /// 请求地址（相对地址按腾讯地址补全）
        ///</summary>
        public string Url { get; set; }
        ///<summary>
        /// 请求数据
        ///</summary>
        public string Data { get; set; }
        ///<summary>
        /// 开放时间，未到时交给定时任务
        ///</summary>
        public DateTime? StartTime { get; set; }
    }
}
