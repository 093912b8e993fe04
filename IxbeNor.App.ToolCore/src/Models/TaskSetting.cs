using System;

namespace IxbeNor.App.ToolCore.Models
{
    ///<summary>
    /// 任务的本地执行设置
    ///</summary>
    public class TaskSetting
    {
        public Guid Guid { get; set; }
        public Guid TreeNodeId { get; set; }
        public string Name { get; set; }
        public int Times { get; set; }
        public int Interval { get; set; }
        public bool IsAnync { get; set; }
        public bool IsAuto { get; set; }
    }
}
