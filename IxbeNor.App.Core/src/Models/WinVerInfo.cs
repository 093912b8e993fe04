namespace IxbeNor.App.Core.Models
{
    ///<summary>
    /// Win端版本信息
    ///</summary>
    public class WinVerInfo
    {
        ///<summary>
        /// 文件名称
        ///</summary>
        public string FileName { get; set; }

        ///<summary>
        /// 版本号
        ///</summary>
        public string Version { get; set; }

        ///<summary>
        /// 更新地址
        ///</summary>
        public string Url { get; set; }

        ///<summary>
        /// 描述
        ///</summary>
        public string Description { get; set; }

        ///<summary>
        /// 校验MD5
        ///</summary>
        public string MD5 { get; set; }

        ///<summary>
        /// 是否强制更新
        ///</summary>
        public int IsForce { get; set; }
    }
}
