namespace IxbeNor.Http.Definition
{
    ///<summary>
    /// 请求附加信息的种类
    ///</summary>
    public enum HttpEnum
    {
        ///<summary>
        /// 发送内容的类型
        ///</summary>
        ContentType,
        ///<summary>
        /// 登陆凭据（作为请求头 Accept 发送）
        ///</summary>
        Accept,
        ///<summary>
        /// 请求时限（毫秒）
        ///</summary>
        Timeout
    }
}
