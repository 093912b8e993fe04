// Stand-in for the IxbeNor service's task data and the Tencent side (a QQ account, activity flows): seed records.
using System.Collections.Concurrent;

namespace IxbeNor.StandIn
{
    public sealed partial class Seed
    {
        public sealed class TaskNodeRecord
        {
            public Guid Id { get; set; }
            public Guid? ParentId { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            /// <summary>Icon file name served by the stand-in, or null.</summary>
            public string Icon { get; set; }
            public int Coin { get; set; }
            public int Vipcoin { get; set; }
            public int Times { get; set; } = 1;
            public int Interval { get; set; } = 1000;
            public bool IsAnync { get; set; }
            public bool IsAuto { get; set; } = true;
            public string Pcurl { get; set; }
            public string Murl { get; set; }
            /// <summary>The activity flows (actid, flowid) a leaf's steps call.</summary>
            public List<(int Actid, int Flowid)> Steps { get; set; } = new List<(int, int)>();
        }

        public sealed class FlowRecord
        {
            public string Name { get; set; }
            /// <summary>Opens at the stand-in's TimedStepOpensAt, not before.</summary>
            public bool Timed { get; set; }
        }

        /// <summary>The task tree, as a flat list (ParentId null = root category). Fixed ids, so saved settings survive a restart.</summary>
        public List<TaskNodeRecord> TaskNodes { get; } = new List<TaskNodeRecord>();

        /// <summary>Enabled task ids by member name.</summary>
        public ConcurrentDictionary<string, HashSet<Guid>> MemberTasks { get; } = new ConcurrentDictionary<string, HashSet<Guid>>();

        /// <summary>QQ accounts: uin → MD5 (lower-case hex) of the password.</summary>
        public ConcurrentDictionary<string, string> QQAccounts { get; } = new ConcurrentDictionary<string, string>();

        /// <summary>Activity flows by (actid, flowid).</summary>
        public Dictionary<(int Actid, int Flowid), FlowRecord> Flows { get; } = new Dictionary<(int, int), FlowRecord>();

        public static Guid NodeId(int n) => new Guid("7a5c0000-0000-0000-0000-" + n.ToString("D12"));

        partial void SeedTools()
        {
            TaskNodes.AddRange(new[]
            {
                new TaskNodeRecord { Id = NodeId(1), Name = "每日签到", Description = "各活动的每日签到", Icon = "sign.png" },
                new TaskNodeRecord { Id = NodeId(11), ParentId = NodeId(1), Name = "心悦签到", Description = "心悦俱乐部每日签到", Icon = "xinyue.png",
                    Coin = 2, Vipcoin = 1, Pcurl = "https://xinyue.qq.com/", Murl = "https://xinyue.qq.com/m/", Steps = { (1001, 1) } },
                new TaskNodeRecord { Id = NodeId(12), ParentId = NodeId(1), Name = "管家签到", Description = "电脑管家每日签到", Icon = "guanjia.png",
                    Steps = { (1002, 1) } },
                new TaskNodeRecord { Id = NodeId(13), ParentId = NodeId(1), Name = "游戏礼包", Description = "领取游戏礼包", Icon = "gift.png" },
                new TaskNodeRecord { Id = NodeId(131), ParentId = NodeId(13), Name = "新手礼包", Description = "两步领取新手礼包", Icon = "gift.png",
                    Coin = 3, Vipcoin = 2, Pcurl = "https://game.qq.com/act/gift/", Steps = { (1003, 1), (1003, 2) } },
                new TaskNodeRecord { Id = NodeId(132), ParentId = NodeId(13), Name = "限时礼包", Description = "定时开放的礼包", Icon = "gift.png",
                    Coin = 1, Steps = { (1004, 1) } },
                new TaskNodeRecord { Id = NodeId(2), Name = "活动分享", Description = "分享活动得奖励" },
                new TaskNodeRecord { Id = NodeId(21), ParentId = NodeId(2), Name = "分享活动", Description = "分享本期活动", Icon = "share.png",
                    Coin = 500, Vipcoin = 3, Murl = "https://act.qq.com/share/", Steps = { (2001, 1) } },
            });
            Flows[(1001, 1)] = new FlowRecord { Name = "心悦签到" };
            Flows[(1002, 1)] = new FlowRecord { Name = "管家签到" };
            Flows[(1003, 1)] = new FlowRecord { Name = "领取新手礼包（一）" };
            Flows[(1003, 2)] = new FlowRecord { Name = "领取新手礼包（二）" };
            Flows[(1004, 1)] = new FlowRecord { Name = "领取限时礼包", Timed = true };
            Flows[(2001, 1)] = new FlowRecord { Name = "分享活动" };
            QQAccounts["0123456789"] = "d0dcbf0d12a6b1e7fbfa2ce5848f3eff"; // qq123456
            MemberTasks["demo"] = new HashSet<Guid> { NodeId(11), NodeId(12) };
        }
    }
}
