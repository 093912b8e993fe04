using System;

namespace IxbeNor.App.ToolCore.Models
{
    ///<summary>
    /// 定时任务设置
    ///</summary>
    public class TaskTimedSetting
    {
        public Guid Guid { get; set; }
        public Guid TreeNodeId { get; set; }
        public string Name { get; set; }
        ///<summary>
        /// 0 未执行，1 执行中，2 执行完毕，3 已取消
        ///</summary>
        public int Status { get; set; }
        public DateTime RunTime { get; set; }
        public DateTime CreateTime { get; set; }
    }
}
