namespace IxbeNor.App.ToolCore.Definition
{
    ///<summary>
    /// 工具接口 URI 定义
    ///</summary>
    public class ToolUriPath
    {
        /// <summary>
        /// *获取任务市场的根分类
        /// </summary>
        public const string TaskTree_GetRootNodeList = "/app/TaskTree/GetRootNodeList";

        /// <summary>
        /// *获取节点的子任务（id=）
        /// </summary>
        public const string TaskTree_GetNode = "/app/TaskTree/GetNode";

        /// <summary>
        /// *获取用户已开启的任务ID
        /// </summary>
        public const string TaskTree_GetMemberTaskTreeID = "/app/TaskTree/GetMemberTaskTreeID";

        /// <summary>
        /// *开启或取消用户任务（id=），返回是否已开启
        /// </summary>
        public const string TaskTree_ChangeMemberTaskTree = "/app/TaskTree/ChangeMemberTaskTree";

        /// <summary>
        /// *获取用户已开启的任务树
        /// </summary>
        public const string TaskTree_GetMemberTaskTree = "/app/TaskTree/GetMemberTaskTree";

        /// <summary>
        /// *获取任务的执行参数（id=），按价格扣除硬币
        /// </summary>
        public const string TaskTree_GetTaskParameter = "/app/TaskTree/GetTaskParameter";

        /// <summary>
        /// *获取活动流程的执行参数（actid=&amp;flowid=）
        /// </summary>
        public const string TaskTree_GetActivityTaskParameter = "/app/TaskTree/GetActivityTaskParameter";
    }
}
