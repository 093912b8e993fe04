using System;

namespace IxbeNor.App.Core.Models
{
    ///<summary>
    /// 用户实体类
    ///</summary>
    public class Member
    {
        ///<summary>
        /// 用户ID
        ///</summary>
        public Guid MemberId { get; set; }

        ///<summary>
        /// 用户账户
        ///</summary>
        public string Name { get; set; }
        ///<summary>
        /// 用户昵称
        ///</summary>
        public string Nickname { get; set; }
        ///<summary>
        /// 用户头像
        ///</summary>
        public string Avatar { get; set; }
        ///<summary>
        /// 电子邮件
        ///</summary>
        public string Email { get; set; }
        ///<summary>
        /// 个性签名
        ///</summary>
        public string Intro { get; set; }
        ///<summary>
        /// 钥匙数量(用于充值 VIP,U币)
        ///</summary>
        public int? Coin { get; set; }
        ///<summary>
        /// 用户创建的访问标识
        ///</summary>
        public string Ip { get; set; }
        ///<summary>
        /// 上次访问时间
        ///</summary>
        public DateTime? LastVisit { get; set; }
        ///<summary>
        /// 手机号
        ///</summary>
        public string Phone { get; set; }
        ///<summary>
        /// 手机号状态
        ///</summary>
        public int? PhoneStatus { get; set; }
        ///<summary>
        /// QQ号
        ///</summary>
        public string Qq { get; set; }
        ///<summary>
        /// 性别
        ///</summary>
        public int? Sex { get; set; }
        ///<summary>
        /// 账户状态
        ///</summary>
        public int? Status { get; set; }

        ///<summary>
        /// 会员过期时间
        ///</summary>
        public DateTime? Vipexptime { get; set; }


    }
}
