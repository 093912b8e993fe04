/*
 * Calls IxbeNorToolManager and the QQHelper singleton directly against the test server. It covers
 * the task market, enabling tasks, fetching steps and their coin charges, sending steps with QQ
 * cookies, QQ login and app authorisation. The constructor snapshots demo's coins, VIP and enabled
 * set, Dispose restores them after each test, and LoginDemo then sets the exact state a test
 * needs.
 */
using IxbeNor.App.Core;
using IxbeNor.App.ToolCore;
using IxbeNor.App.ToolCore.D3.Tencent;
using IxbeNor.App.ToolCore.Models;
using IxbeNor.StandIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxbeNor.Tests
{
    /// <summary>The tool core's jobs (task market, the member's tasks, task steps, QQ login and authorisation) against the stand-in.</summary>
    public class ToolCoreTests : IDisposable
    {
        private readonly Seed.MemberRecord _demo = TestEnv.Server.Data.Members["demo"];
        /// <summary>
        /// Holds the set object itself. LoginDemo replaces the server's entry with a new set
        /// instead of editing it, so putting this reference back restores the seeded ids.
        /// </summary>
        private readonly (int, DateTime?, HashSet<Guid>) _saved;

        /// <summary>demo's coins, VIP and enabled tasks are put back after each test.</summary>
        public ToolCoreTests() => _saved = (_demo.Coin, _demo.Vipexptime, TestEnv.Server.Data.MemberTasks["demo"]);

        public void Dispose() => (_demo.Coin, _demo.Vipexptime, TestEnv.Server.Data.MemberTasks["demo"]) = _saved;

        private static IxbeNorToolManager Tool => IxbeNorToolManager.Instance;
        private static QQHelper QQ => QQHelper.Instance;
        /// <summary>
        /// The tool calls take node ids as strings.
        /// </summary>
        private static string Id(int n) => Seed.NodeId(n).ToString();

        /// <summary>demo logged in with 100 coins, no VIP and the given tasks enabled; QQHelper points at the stand-in.</summary>
        private static StandInServer LoginDemo(params int[] enabled)
        {
            var s = TestEnv.Server;
            Assert.True(IxbeNorManager.Instance.Login("demo", "demo123"));
            QQ.TencentUri = s.BaseUri;
            s.Data.Members["demo"].Coin = 100;
            s.Data.Members["demo"].Vipexptime = null;
            // A new set built from the given seed numbers.
            s.Data.MemberTasks["demo"] = enabled.Select(Seed.NodeId).ToHashSet();
            return s;
        }

        [Fact]
        public void Market_CategoriesAndChildren()
        {
            LoginDemo();
            var roots = Tool.GetTaskTreeRootNodeList();
            Assert.Equal(new[] { "每日签到", "活动分享" }, roots.Select(r => r.Name));
            // Only the first category has an icon, and its address starts with the server's base
            // address.
            Assert.StartsWith(TestEnv.Server.BaseUri.AbsoluteUri, roots[0].Icon);
            Assert.Null(roots[1].Icon);

            var children = Tool.GetTaskTreeNode(roots[0].TreeNodeId.ToString());
            Assert.Equal(new[] { "心悦签到", "管家签到", "游戏礼包" }, children.Select(c => c.Name));
            Assert.Equal((2, 1, "https://xinyue.qq.com/"), (children[0].Coin, children[0].Vipcoin, children[0].Pcurl));
            // The third child is a folder holding its own List.
            Assert.Equal(new[] { "新手礼包", "限时礼包" }, children[2].List.Select(c => c.Name));
        }

        [Fact]
        public void MemberTasks_EnableThenCancel_IdsAndEnabledTreeFollow()
        {
            LoginDemo(11);
            // Enabling an off task returns true; the same call on an enabled task cancels it and
            // returns false.
            Assert.True(Tool.ChangeMemberTaskTree(Id(131)));
            Assert.Equal(new[] { Seed.NodeId(11), Seed.NodeId(131) }, Tool.GetMemberTaskTreeID().OrderBy(g => g));
            // The enabled tree keeps only enabled nodes and the categories and folders above them,
            // so the folder holds just 新手礼包.
            var tree = Tool.GetITaskTreeNode();
            Assert.Equal("每日签到", Assert.Single(tree).Name);
            Assert.Equal(new[] { "心悦签到", "游戏礼包" }, tree[0].List.Select(c => c.Name));
            Assert.Equal("新手礼包", Assert.Single(tree[0].List[1].List).Name);

            Assert.False(Tool.ChangeMemberTaskTree(Id(131)));
            Assert.Equal(new[] { Seed.NodeId(11) }, Tool.GetMemberTaskTreeID());
            Assert.Equal("心悦签到", Assert.Single(Assert.Single(Tool.GetITaskTreeNode()).List).Name);
        }

        [Fact]
        public void TaskParameter_ChargesCoinOrVipcoin_RefusedWithFewCoinsOrNotEnabled()
        {
            LoginDemo(11, 21);
            // Each fetch charges before it returns steps: 2 coins without VIP, so 100 becomes 98.
            var step = Assert.Single(Tool.GetTaskParameter(Id(11)));
            Assert.Equal((Seed.NodeId(11), "actid=1001&flowid=1", (DateTime?)null), (step.TreeNodeId, step.Data, step.StartTime));
            Assert.Equal(98, _demo.Coin);

            // With VIP active, the Vipcoin price of 1 is charged, so 98 becomes 97.
            _demo.Vipexptime = DateTime.Now.AddDays(30);
            Tool.GetTaskParameter(Id(11));
            Assert.Equal(97, _demo.Coin);

            _demo.Vipexptime = null;
            var ex = Assert.Throws<Exception>(() => Tool.GetTaskParameter(Id(21)));
            Assert.Equal("任务参数获取失败：硬币不足", ex.Message);
            // Task 12 is not in demo's enabled set, and neither refusal charges anything.
            ex = Assert.Throws<Exception>(() => Tool.GetTaskParameter(Id(12)));
            Assert.Equal("任务参数获取失败：任务未开启", ex.Message);
            Assert.Equal(97, _demo.Coin);
        }

        [Fact]
        public void BeginTask_SendsStepsWithQQCookies_RefusedWithoutLogin_HandsTimedStepOver()
        {
            var s = LoginDemo(131, 132);
            var log = new List<string>();

            // Cookies of an account the activity endpoint does not know: it answers "not logged in".
            QQ.SetLoginCookieAuth("uin=o0987654321; skey=@AbC");
            var steps = Tool.GetTaskParameter(Id(131));
            var answer = JObject.Parse(Tool.BeginTask(steps, null, log.Add));
            // BeginTask returns the last answer, here the not-logged-in code 501.
            Assert.Equal((501, "未登录QQ"), ((int)answer["code"], (string)answer["msg"]));

            log.Clear();
            QQ.Login("0123456789", "qq123456");
            // With a QQ session, both steps are sent, and each answer reaches the log callback in
            // order.
            var last = Tool.BeginTask(steps, null, log.Add);
            Assert.Equal(new[] { "领取新手礼包（一）成功", "领取新手礼包（二）成功" }, log.Select(l => (string)JObject.Parse(l)["msg"]));
            Assert.All(log, l => Assert.Equal("0123456789", (string)JObject.Parse(l)["uin"]));
            Assert.Equal(log[1], last);

            // The timed flow opens ahead of now: handed to the callback, not sent.
            log.Clear();
            var handed = new List<(Guid, DateTime)>();
            var (offset, opens) = (s.TimedStepOffset, DateTime.Now.AddMinutes(10));
            try
            {
                // The opening moves 10 minutes past now, measured from the server's StartedAt.
                s.TimedStepOffset = opens - s.StartedAt;
                // A step that is not yet open goes to the callback; with nothing sent, BeginTask
                // returns an empty string.
                Assert.Equal("", Tool.BeginTask(Tool.GetTaskParameter(Id(132)), (id, t) => handed.Add((id, t)), log.Add));
            }
            finally { s.TimedStepOffset = offset; }
            var (node, at) = Assert.Single(handed);
            Assert.Equal(Seed.NodeId(132), node);
            Assert.True(Math.Abs((at - opens).TotalSeconds) < 1);
            Assert.Empty(log);
        }

        [Fact]
        public void ActivityFlow_RunThroughBeginTask_AsTheHomePageDoes()
        {
            LoginDemo();
            QQ.Login("0123456789", "qq123456");
            // Activity steps run through the same BeginTask, and both callbacks may be null.
            var answer = JObject.Parse(Tool.BeginTask(Tool.GetActivityTaskParameter(2001, 1), null, null));
            Assert.Equal((0, "分享活动成功"), ((int)answer["code"], (string)answer["msg"]));

            var ex = Assert.Throws<Exception>(() => Tool.GetActivityTaskParameter(2001, 9));
            Assert.Equal("活动参数获取失败：活动不存在", ex.Message);
        }

        [Fact]
        public void QQHelper_LoginAndWebCookies()
        {
            LoginDemo();
            var ex = Assert.Throws<Exception>(() => QQ.Login("0123456789", "wrong"));
            Assert.Equal("QQ登陆失败：您输入的帐号或密码不正确，请重新输入。", ex.Message);

            QQ.Login("0123456789", "qq123456");
            // IsLogin is a string flag, "1" after login.
            Assert.Equal(("1", "0123456789"), (QQ.IsLogin, QQ.Uin));

            // Web login cookies: uin with skey, or the p_ forms, are held; without them they are refused.
            QQ.SetLoginCookieAuth("pgv_pvid=77; uin=o0987654321; skey=@AbC");
            // The leading 'o' is dropped from uin, and other cookies such as pgv_pvid do not
            // affect the result.
            Assert.Equal(("0987654321", "@AbC"), (QQ.Uin, QQ.Skey));
            QQ.SetLoginCookieAuth("p_uin=o0123456789; p_skey=Pk-1");
            // The p_ pair fills PSkey rather than Skey.
            Assert.Equal(("0123456789", "Pk-1"), (QQ.Uin, QQ.PSkey));
            // uin without skey, skey without uin, and an empty string are all refused.
            foreach (var bad in new[] { "uin=o0123456789; pgv_pvid=77", "skey=@AbC", "" })
            {
                ex = Assert.Throws<Exception>(() => QQ.SetLoginCookieAuth(bad));
                Assert.Equal("QQ登陆信息无效！", ex.Message);
            }
        }

        [Fact]
        public void QQHelper_AuthorisesAppsByIdAndByPtloginLink()
        {
            LoginDemo();
            // Authorising an app before any QQ login fails.
            var ex = Assert.Throws<Exception>(() => QQ.SetLoginCookieAuth("uin=o0987654321; skey=@AbC", QQHelper.GuanjiaAppId));
            Assert.Equal("授权失败：未登录QQ", ex.Message);

            QQ.Login("0123456789", "qq123456");
            QQ.SetLoginCookieAuth(QQ.Cookie, QQHelper.GuanjiaAppId);
            Assert.True(QQ.GuanjiaIsLogin);
            // The token is two 32-digit upper-case hex halves joined by '+'.
            Assert.Matches("^[0-9A-F]{32}\\+[0-9A-F]{32}$", QQ.GuanjiaToken);

            // A jump link carrying clientuin and pt_3rd_aid authorises the app id named in it.
            QQ.SetLinkAuth("https://ssl.ptlogin2.qq.com/jump?clientuin=0123456789&pt_3rd_aid=" + QQHelper.XinyueAppId + "&u1=https%3A%2F%2Fxinyue.qq.com%2F");
            Assert.True(QQ.XinyueIsLogin);
            Assert.Matches("^[0-9A-F]{32}\\+[0-9A-F]{32}$", QQ.XinyueToken);
            // Each app gets its own token.
            Assert.NotEqual(QQ.GuanjiaToken, QQ.XinyueToken);
        }
    }
}
