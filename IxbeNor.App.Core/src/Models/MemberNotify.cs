using System;

namespace IxbeNor.App.Core.Models
{
    ///<summary>
    /// 消息通知实体类
    ///</summary>
    public class MemberNotify
    {
        ///<summary>
        /// 消息ID
        ///</summary>
        public Guid NotifyId { get; set; }

        ///<summary>
        /// 类型
        ///</summary>
        public int Type { get; set; }

        ///<summary>
        /// 标题
        ///</summary>
        public string Title { get; set; }

        ///<summary>
        /// 文章描述
        ///</summary>
        public string Description { get; set; }

        ///<summary>
        /// 文章内容HTML
        ///</summary>
        public string Content { get; set; }

        ///<summary>
        /// 消息链接地址
        ///</summary>
        public string Uri { get; set; }

        ///<summary>
        /// 消息状态
        ///</summary>
        public int Status { get; set; }

        ///<summary>
        /// 发送时间
        ///</summary>
        public DateTime Createtime { get; set; }
    }
}
