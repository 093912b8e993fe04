using System;
using System.Collections.Generic;

namespace IxbeNor.App.ToolCore.Models
{
    ///<summary>
    /// 任务树节点（分类、目录或任务）
    ///</summary>
    public class TaskTree
    {
        public Guid TreeNodeId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        ///<summary>
        /// 图标地址
        ///</summary>
        public string Icon { get; set; }
        ///<summary>
        /// 已下载的图标
        ///</summary>
        public byte[] Iconbytes { get; set; }
        ///<summary>
        /// 子节点
        ///</summary>
        public List<TaskTree> List { get; set; }
        ///<summary>
        /// 执行一次的硬币
        ///</summary>
        public int Coin { get; set; }
        ///<summary>
        /// 会员执行一次的硬币
        ///</summary>
        public int Vipcoin { get; set; }
        ///<summary>
        /// 默认执行次数
        ///</summary>
        public int Times { get; set; }
        ///<summary>
        /// 默认间隔（毫秒）
        ///</summary>
        public int Interval { get; set; }
        ///<summary>
        /// 默认异步执行
        ///</summary>
        public bool IsAnync { get; set; }
        ///<summary>
        /// 默认自动执行
        ///</summary>
        public bool IsAuto { get; set; }
        ///<summary>
        /// 电脑端活动页
        ///</summary>
        public string Pcurl { get; set; }
        ///<summary>
        /// 手机端活动页
        ///</summary>
        public string Murl { get; set; }
    }
}
