// Stand-in for the IxbeNor service's tool paths (task market, the member's tasks, task and activity parameters).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace IxbeNor.StandIn
{
    public sealed partial class StandInServer
    {
        /// <summary>The Tencent activity path that task steps call (relative: the client resolves it against its Tencent address).</summary>
        public const string ActivityPath = "/act/ams";

        /// <summary>How long after the start the timed flow opens.</summary>
        public TimeSpan TimedStepOffset { get; set; } = TimeSpan.FromMinutes(2);

        /// <summary>When the timed flow opens.</summary>
        public DateTime TimedStepOpensAt => StartedAt + TimedStepOffset;

        private object Step(Guid node, int actid, int flowid) => new
        {
            TreeNodeId = node,
            Url = ActivityPath,
            Data = "actid=" + actid + "&flowid=" + flowid,
            StartTime = Data.Flows[(actid, flowid)].Timed ? TimedStepOpensAt : (DateTime?)null,
        };

        /// <summary>A node with its subtree; with <paramref name="on"/>, only enabled nodes (whole) and folders holding some (null if none).</summary>
        private object Node(Seed.TaskNodeRecord n, HashSet<Guid> on)
        {
            var list = Data.TaskNodes.Where(c => c.ParentId == n.Id).Select(c => Node(c, on != null && on.Contains(c.Id) ? null : on)).Where(c => c != null).ToList();
            if (on != null && list.Count == 0) return null;
            return new
            {
                TreeNodeId = n.Id, n.Name, n.Description,
                Icon = n.Icon == null ? null : new Uri(BaseUri, "app/TaskTree/Icon/" + n.Icon).AbsoluteUri,
                List = list, n.Coin, n.Vipcoin, n.Times, n.Interval, n.IsAnync, n.IsAuto, n.Pcurl, n.Murl,
            };
        }

        private bool Enabled(HashSet<Guid> on, Guid? id) =>
            id != null && (on.Contains(id.Value) || Enabled(on, Data.TaskNodes.FirstOrDefault(n => n.Id == id)?.ParentId));

        private HashSet<Guid> MemberTasks(Seed.MemberRecord m) => Data.MemberTasks.GetOrAdd(m.Name, _ => new HashSet<Guid>());

        partial void MapTool(WebApplication app)
        {
            app.MapGet("/app/TaskTree/Icon/{name}", (string name) => Results.Bytes(BlankPng, "image/png"));
            app.MapGet("/app/TaskTree/GetRootNodeList", (HttpRequest req) => AuthMember(req) == null ? NotLoggedIn
                : Ok(Data.TaskNodes.Where(n => n.ParentId == null).Select(n => Node(n, null)).ToList()));
            app.MapGet("/app/TaskTree/GetNode", (HttpRequest req, Guid id) => AuthMember(req) == null ? NotLoggedIn
                : Ok(Data.TaskNodes.Where(n => n.ParentId == id).Select(n => Node(n, null)).ToList()));
            app.MapGet("/app/TaskTree/GetMemberTaskTreeID", (HttpRequest req) =>
            {
                var m = AuthMember(req);
                if (m == null) return NotLoggedIn;
                var on = MemberTasks(m);
                lock (on) return Ok(on.ToList());
            });
            app.MapPost("/app/TaskTree/ChangeMemberTaskTree", async (HttpRequest req) =>
            {
                var m = AuthMember(req);
                if (m == null) return NotLoggedIn;
                var form = await req.ReadFormAsync();
                if (!Guid.TryParse(form["id"], out var id) || !Data.TaskNodes.Any(n => n.Id == id)) return Fail(2, "任务不存在");
                var on = MemberTasks(m);
                lock (on)
                {
                    if (!on.Remove(id)) on.Add(id);
                    return Ok(on.Contains(id));
                }
            });
            app.MapGet("/app/TaskTree/GetMemberTaskTree", (HttpRequest req) =>
            {
                var m = AuthMember(req);
                if (m == null) return NotLoggedIn;
                var on = MemberTasks(m);
                lock (on) return Ok(Data.TaskNodes.Where(n => n.ParentId == null).Select(n => Node(n, on)).Where(n => n != null).ToList());
            });
            app.MapGet("/app/TaskTree/GetTaskParameter", (HttpRequest req, Guid id) =>
            {
                var m = AuthMember(req);
                if (m == null) return NotLoggedIn;
                var node = Data.TaskNodes.FirstOrDefault(n => n.Id == id);
                if (node == null) return Fail(2, "任务不存在");
                var on = MemberTasks(m);
                lock (on) if (!Enabled(on, id)) return Fail(3, "任务未开启");
                lock (m)
                {
                    var price = m.Vipexptime > DateTime.Now ? node.Vipcoin : node.Coin;
                    if (m.Coin < price) return Fail(4, "硬币不足");
                    m.Coin -= price;
                }
                return Ok(node.Steps.Select(s => Step(node.Id, s.Actid, s.Flowid)).ToList());
            });
            app.MapGet("/app/TaskTree/GetActivityTaskParameter", (HttpRequest req, int actid, int flowid) =>
            {
                if (AuthMember(req) == null) return NotLoggedIn;
                if (!Data.Flows.ContainsKey((actid, flowid))) return Fail(2, "活动不存在");
                return Ok(new[] { Step(Guid.Empty, actid, flowid) });
            });
        }
    }
}
