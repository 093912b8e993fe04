using System.Collections.Concurrent;

namespace IxbeNor.StandIn
{
    /// <summary>The stand-in's seed data, kept in memory while it runs.</summary>
    public sealed partial class Seed
    {
        public sealed class MemberRecord
        {
            public Guid MemberId { get; set; } = Guid.NewGuid();
            public string Name { get; set; }
            /// <summary>MD5 (lower-case hex) of the password, as the client sends it.</summary>
            public string PasswordMd5 { get; set; }
            public string Nickname { get; set; }
            public string Email { get; set; }
            public int Coin { get; set; }
            public DateTime? Vipexptime { get; set; }
        }

        public sealed class NotifyRecord
        {
            public Guid NotifyId { get; set; } = Guid.NewGuid();
            public int Type { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
            public string Content { get; set; }
            public string Uri { get; set; }
            public int Status { get; set; }
            public DateTime Createtime { get; set; }
        }

        public ConcurrentDictionary<string, MemberRecord> Members { get; } = new ConcurrentDictionary<string, MemberRecord>();

        /// <summary>Notifications by member name.</summary>
        public ConcurrentDictionary<string, List<NotifyRecord>> Notifies { get; } = new ConcurrentDictionary<string, List<NotifyRecord>>();

        public Seed()
        {
            Members["demo"] = new MemberRecord
            {
                Name = "demo",
                PasswordMd5 = "62cc2d8b4bf2d8728120d052163a77df", // demo123
                Nickname = "演示用户",
                Email = "demo@example.com",
                Coin = 100,
            };
            Notifies["demo"] = new List<NotifyRecord>
            {
                new NotifyRecord { Type = 1, Title = "欢迎", Description = "欢迎使用", Createtime = DateTime.Now.AddDays(-2) },
                new NotifyRecord { Type = 2, Title = "任务更新", Description = "新增了任务", Createtime = DateTime.Now.AddDays(-1) },
                new NotifyRecord { Type = 7, Title = "中奖通知", Description = "请填写领奖信息", Uri = "ixbenor://prize/form?id=1", Createtime = DateTime.Now },
            };
            SeedTools();
        }

        partial void SeedTools();
    }
}
