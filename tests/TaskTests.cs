/*
 * Runs the task features end to end on Device. Each step is a Device.Execute command string
 * (click, item, longitem, menu, text, refresh, drag, back), and each check reads a toast, a view's
 * text or the printed screen. Start resets demo's coins, VIP and notices and logs in, and QQLogin
 * adds the QQ session that task steps need. Row and Until read list rows and wait out work done on
 * worker threads. Server-side task switches are made under a lock and undone in finally blocks, so
 * later tests see the seeded set.
 */
using Android.App;
using Android.Views;
using Android.Widget;
using IxbeNor.Android.Main;
using IxbeNor.Android.Main.Adspters;
using IxbeNor.App.ToolCore.Models;
using IxbeNor.App.Core;
using IxbeNor.StandIn;
using Xunit;

namespace IxbeNor.Tests
{
    /// <summary>The task jobs on the device: the task market tab, and the task tree tab (runs, settings, log, timed tasks).</summary>
    public class TaskTests
    {
        /// <summary>
        /// This is the server's live set of demo's enabled task ids, changed directly so the app
        /// picks the change up on its next load.
        /// </summary>
        private static HashSet<Guid> Enabled => TestEnv.Server.Data.MemberTasks["demo"];
        /// <summary>
        /// Executes the commands in order and joins what each one printed with newlines, so a
        /// single Contains can find a toast from any step.
        /// </summary>
        private static string Run(params string[] commands) => string.Join("\n", commands.Select(Device.Execute));
        private static string Screen() => Device.Execute("screen");
        /// <summary>
        /// Gives null rather than an error when no view has that id.
        /// </summary>
        private static string Text(string id) => ((TextView)Device.FindView(id))?.Text;

        /// <summary>The texts of row N of a shown list, as the device's screen prints them.</summary>
        private static string Row(string list, int n)
        {
            var lines = Screen().Split('\n');
            // Finds the list's header line, for example "tlist_drawer ListView 2 rows".
            var at = Array.FindIndex(lines, l => l.TrimStart().StartsWith(list + " ListView"));
            // The search starts after the header. If the header is missing, at + 1 is 0 and the
            // search runs from the top, and the next check then discards the result.
            var row = Array.FindIndex(lines, at + 1, l => l.TrimStart().StartsWith($"[{n}] "));
            if (at < 0 || row < 0) return "";
            // The row's own indent; the row is made of the following lines that are indented
            // deeper. With "  [0] ..." at indent 2, lines at indent 4 are taken and the walk stops
            // at "  [1] ...", so only that row's child views are returned.
            var pad = lines[row].Length - lines[row].TrimStart().Length;
            return string.Join("\n", lines.Skip(row + 1).TakeWhile(l => l.Length - l.TrimStart().Length > pad));
        }

        /// <summary>Polls the screen until it holds the text (the task runs on workers).</summary>
        private static void Until(Func<string> what, string text, int timeoutMs = 10000)
        {
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            // Checked every 100 ms. Once the deadline passes, the assertion fails and names the
            // text that never showed, so the loop cannot run forever.
            while (!what().Contains(text)) { Assert.True(DateTime.Now < until, "never showed " + text); Thread.Sleep(100); }
        }

        /// <summary>The app started afresh (or again with its saved files), demo with 100 coins and no VIP, logged in, on the given tab.</summary>
        private static void Start(string tab, bool keepData = false)
        {
            var demo = TestEnv.Server.Data.Members["demo"];
            // demo is reset on the server so that coin checks start from 100 at non-VIP prices.
            demo.Coin = 100;
            demo.Vipexptime = null;
            lock (TestEnv.Server.Data.Notifies) TestEnv.Server.Data.Notifies["demo"].ForEach(n => n.Status = 1); // no new-message prompt
            AppDriver.Launch(keepData);
            // The update offer is awaited and dismissed with its neutral button before any other
            // step runs.
            Assert.True(Device.WaitFor("dialog: 版本更新信息"));
            Device.Execute("button neutral");
            // With kept data, the earlier session is expected to come back from the saved files,
            // so the login form is skipped.
            if (!keepData)
            {
                // Only lines printed from here on count, so a login toast from an earlier launch
                // cannot satisfy the wait.
                var from = Device.Lines.Count;
                Run("click ivTitleLeft", "click memberavatar", "text textInput_userName demo", "text textInput_password demo123", "click btn_login_login");
                Assert.True(Device.WaitFor("toast: 登陆成功", 10000, from));
                Device.Execute("back"); // the drawer
            }
            Device.Execute("menu " + tab);
        }

        /// <summary>Logs the QQ account in on the third-party user tab (task steps send its cookies), then goes back to the task tree.</summary>
        private static void QQLogin()
        {
            var from = Device.Lines.Count;
            Run("menu navigation_d3user", "text d3user_qq_uin 0123456789", "text d3user_qq_password qq123456", "click d3user_qq_login");
            Assert.True(Device.WaitFor("toast: QQ登陆成功", 10000, from));
            Device.Execute("menu navigation_itasktree");
        }

        /// <summary>
        /// The date and each time field are typed separately. Seconds are set too, so later checks
        /// against a full DateTime string can match.
        /// </summary>
        private static void SetTime(DateTime t) => Run("text task_starttime_date " + t.ToShortDateString(), "text task_starttime_h " + t.Hour, "text task_starttime_m " + t.Minute, "text task_starttime_s " + t.Second);

        [Fact]
        public void Market_CategoriesDrawerFoldersToggleAndRefresh()
        {
            Start("navigation_taskmarket");
            // Row 0 is the first category; its name, description and icon are read from the
            // printed screen.
            var root = Row("treelistfragment_listview", 0);
            Assert.Contains("\"每日签到\"", root);
            Assert.Contains("\"各活动的每日签到\"", root);
            Assert.Contains("image=bitmap", root); // fetched icon
            Assert.Contains("image=@drawable/placeholder", Row("treelistfragment_listview", 1)); // none

            Device.Execute("item treelistfragment_listview 0");
            Assert.Equal("关闭", Text("treelistfragment_iconTextView"));
            var xinyue = Row("treelistfragment_tasklistview", 0);
            // Coin and Vipcoin appear as two lines, matching the 2 and 1 the server gives the
            // first task.
            Assert.Contains("\"2 硬币\\nVIP1 硬币\"", xinyue);
            Assert.Contains("FontIconView \"已开启\"", xinyue);
            Assert.Contains("FontIconView \"开启\"", Row("treelistfragment_tasklistview", 2));

            Device.Execute("item treelistfragment_tasklistview 2"); // the folder 游戏礼包
            Assert.Equal("返回", Text("treelistfragment_iconTextView"));
            Assert.Contains("\"新手礼包\"", Row("treelistfragment_tasklistview", 0));
            // Enabling reaches the server at once: the toast, the row's 已开启 and the server's id
            // set all agree.
            Assert.Contains("toast: 成功添加任务", Device.Execute("click taskTreelist_buttonTextView 0"));
            Assert.Contains("\"已开启\"", Row("treelistfragment_tasklistview", 0));
            Assert.Contains(Seed.NodeId(131), Enabled);
            // A second click on the same button cancels the task.
            Assert.Contains("toast: 成功取消", Device.Execute("click taskTreelist_buttonTextView 0"));
            Assert.Contains("FontIconView \"开启\"", Row("treelistfragment_tasklistview", 0));

            // Inside a folder, the header button goes back one level and the category's tasks
            // reappear. At category level, the same button closes the task list.
            Device.Execute("click treelistfragment_iconTextView");
            Assert.Equal("关闭", Text("treelistfragment_iconTextView"));
            Assert.Contains("\"心悦签到\"", Row("treelistfragment_tasklistview", 0));
            Device.Execute("click treelistfragment_iconTextView");
            Assert.Null(Device.FindView("treelistfragment_tasklistview"));

            // Enabled elsewhere: the refresh reloads the ids too.
            lock (Enabled) Enabled.Add(Seed.NodeId(131));
            try
            {
                // The task list was closed above, so after the swipe refresh the category and the
                // folder are reopened to see the reloaded id.
                Run("refresh treelistfragment_sr_swipe_container", "item treelistfragment_listview 0", "item treelistfragment_tasklistview 2");
                Assert.Contains("\"已开启\"", Row("treelistfragment_tasklistview", 0));
            }
            finally { lock (Enabled) Enabled.Remove(Seed.NodeId(131)); }
        }

        [Fact]
        public void Tree_EnabledTreeDrawerFoldersAndRefresh()
        {
            Start("navigation_itasktree");
            Assert.Contains("list_drawer ListView 1 rows", Screen()); // 活动分享 has nothing enabled
            Device.Execute("item list_drawer 0");
            // An enabled row adds its run settings below the coin lines: auto and sync, times and
            // interval, here the task's defaults.
            Assert.Contains("\"2 硬币\\nVIP1 硬币\\n自动同步执行\\n1次\\n间隔1000毫秒\"", Row("tlist_drawer", 0));
            Assert.Contains("tlist_drawer ListView 2 rows", Screen());

            // 131 sits in the folder 游戏礼包 and 21 under 活动分享, so after the refresh both a folder
            // and a second category appear.
            lock (Enabled) { Enabled.Add(Seed.NodeId(131)); Enabled.Add(Seed.NodeId(21)); }
            try
            {
                Device.Execute("refresh swipeRefreshLayout");
                Assert.Contains("\"活动分享\"", Row("list_drawer", 1));
                Run("item list_drawer 0", "item tlist_drawer 2"); // the folder 游戏礼包
                Assert.Equal("\ue61f", Text("itask_tree_list_fonticon")); // back
                Assert.Contains("\"新手礼包\"", Row("tlist_drawer", 0));
                Device.Execute("click itask_tree_list_fonticon");
                Assert.Equal("\ue620", Text("itask_tree_list_fonticon")); // close
                // Back at category level, the folder is the third row after the two seeded tasks.
                Assert.Contains("tlist_drawer ListView 3 rows", Screen());
                Device.Execute("click itask_tree_list_fonticon");
                Assert.Null(Device.FindView("tlist_drawer"));
            }
            finally { lock (Enabled) { Enabled.Remove(Seed.NodeId(131)); Enabled.Remove(Seed.NodeId(21)); } }
        }

        [Fact]
        public void Tree_SettingsSaveKeptAfterRestart_AndClear()
        {
            Start("navigation_itasktree");
            Run("item list_drawer 0", "click taskTreelist_buttonTextView 0");
            Assert.Equal("1", Text("task_tree_list_settings_times")); // the task's defaults
            Assert.Equal("1000", Text("task_tree_list_settings_interval"));
            Assert.False(((CheckBox)Device.FindView("task_tree_list_settings_anync")).Checked);
            Assert.True(((CheckBox)Device.FindView("task_tree_list_settings_auto")).Checked);
            // Times 2, interval 100 ms, and the async box flipped from its unchecked default.
            Run("text task_tree_list_settings_times 2", "text task_tree_list_settings_interval 100", "click task_tree_list_settings_anync");
            Assert.Contains("toast: 保存本地设置成功", Device.Execute("click task_tree_list_settings_save"));
            const string saved = "\\uE62E自动异步执行\\n\\uE62E2次\\n\\uE62E间隔100毫秒";
            Assert.Contains(saved, Row("tlist_drawer", 0));

            // The restart keeps the data folder, so the saved settings must come back from the
            // device's files.
            Start("navigation_itasktree", keepData: true);
            Device.Execute("item list_drawer 0");
            Assert.Contains(saved, Row("tlist_drawer", 0));
            Device.Execute("click taskTreelist_buttonTextView 0");
            Assert.Equal("2", Text("task_tree_list_settings_times"));
            Assert.True(((CheckBox)Device.FindView("task_tree_list_settings_anync")).Checked);
            // Clearing drops the local settings, and the row returns to the task's defaults.
            Assert.Contains("toast: 清除本地设置成功！", Device.Execute("click task_tree_list_settings_clear"));
            Assert.Contains("自动同步执行\\n1次\\n间隔1000毫秒", Row("tlist_drawer", 0));
        }

        [Fact]
        public void Tree_RowMenu_RunsChargesAndLogs_OpensWeb_SkipsWithTooFewCoins()
        {
            lock (Enabled) Enabled.Add(Seed.NodeId(21)); // costs 500 coins
            try
            {
                Start("navigation_itasktree");
                QQLogin();
                // A long press opens the second task's row menu.
                Run("item list_drawer 0", "longitem tlist_drawer 1");
                Assert.DoesNotContain("task_menu_open_web", Screen()); // 管家签到 has no page
                // back closes that menu; a plain item click on the first task opens its menu, and
                // start runs the task.
                Run("back", "item tlist_drawer 0", "menu task_menu_start");
                Until(Screen, "系统消息：任务执行结束！！！");
                // The log is HTML with > escaped as &gt;, and it holds the server's answer,
                // including the QQ uin.
                Assert.Contains("[心悦签到]&gt;&gt;</div><div>{\"code\":0,\"msg\":\"心悦签到成功\",\"uin\":\"0123456789\"", Screen());
                Assert.Contains("执行第[1]次\\n第[1]次执行结束", Row("tlist_drawer", 0));
                // 100 minus the 2-coin price; demo has no VIP, so the VIP price of 1 does not
                // apply.
                Assert.Equal(98, MemberManager.Instance.Info.Coin);
                Device.Execute("click ivTitleLeft");
                Assert.Equal("98 硬币", Text("membercoin"));
                Device.Execute("back");

                Assert.Contains("activity: BrowserActivity", Run("item tlist_drawer 0", "menu task_menu_open_web"));
                Assert.Contains("url=https://xinyue.qq.com/m/", Screen()); // Murl before Pcurl
                Device.Execute("back");

                // The second category holds task 21, priced at 500, which is more than demo's 98
                // coins.
                Run("item list_drawer 1", "item tlist_drawer 0", "menu task_menu_start");
                Until(Screen, "分享活动&gt;&gt;</div><div>账户硬币不够,已跳过！！！");
                // The task is skipped before any charge, so the server still holds 98.
                Assert.Equal(98, TestEnv.Server.Data.Members["demo"].Coin);
            }
            finally { lock (Enabled) Enabled.Remove(Seed.NodeId(21)); }
        }

        [Fact]
        public void Tree_TimedTask_RunsAtItsTime_StopRemoveDragClose()
        {
            Start("navigation_itasktree");
            QQLogin();
            // 管家签到 (free) runs twice with 1 s between, so 执行中 shows a while.
            Run("item list_drawer 0", "click taskTreelist_buttonTextView 1", "text task_tree_list_settings_times 2", "click task_tree_list_settings_save");
            // task_timed_ready opens the start-time form for the second task.
            Run("item tlist_drawer 1", "menu task_timed_ready");
            var shown = DateTime.Parse(Text("task_starttime_date") + " " + Text("task_starttime_h") + ":" + Text("task_starttime_m") + ":" + Text("task_starttime_s"));
            // The form starts at the current time.
            Assert.InRange(shown, DateTime.Now.AddSeconds(-10), DateTime.Now); // now

            // An hour of 25 is refused when OK is clicked.
            Device.Execute("text task_starttime_h 25");
            Assert.Contains("toast: 时间格式错误！！！", Device.Execute("click task_starttime_ok_btn"));
            var tomorrow = DateTime.Now.AddDays(1);
            SetTime(tomorrow);
            Device.Execute("click task_starttime_ok_btn");
            // A waiting entry shows 未执行 and its time in DateTime's default format, seconds
            // included.
            Assert.Contains("未执行\\n执行时间：" + tomorrow, Row("itimetlist_drawer", 0));
            // Stop marks the entry as cancelled but keeps it; delete then removes it.
            Run("longitem itimetlist_drawer 0", "menu task_timed_stop");
            Assert.Contains("已取消", Row("itimetlist_drawer", 0));
            Run("item itimetlist_drawer 0", "menu task_timed_delete");
            Assert.Contains("itimetlist_drawer ListView 0 rows", Screen());

            Run("item tlist_drawer 1", "menu task_timed_ready");
            // Two seconds ahead, so the entry can be seen waiting before it runs.
            SetTime(DateTime.Now.AddSeconds(2));
            Device.Execute("click task_starttime_ok_btn");
            Until(() => Row("itimetlist_drawer", 0), "执行中");
            Until(() => Row("itimetlist_drawer", 0), "执行完毕");
            Assert.Contains("管家签到成功", Screen());
            // Dragging moves the timer popup, and the screen prints the new spot as popup at x,y.
            Device.Execute("drag timedtask_move_btn 30 40");
            Assert.Contains("popup at 30,40", Screen());
            Device.Execute("click timedtask_close_btn");
            Assert.Null(Device.FindView("timedtask_showtime"));

            // 心悦签到 (2 coins) set for a moment after the app is closed: it does not run then.
            var at = DateTime.Now.AddSeconds(8);
            Run("item tlist_drawer 0", "menu task_timed_ready");
            SetTime(at);
            // Two backs: the first only prompts, and the second exits, leaving no activity on top.
            Run("click task_starttime_ok_btn", "back", "back");
            Assert.Null(Device.Top);
            // Guards the check itself: if closing took too long, the task's time would already
            // have passed.
            Assert.True(DateTime.Now < at.AddSeconds(-1));
            while (DateTime.Now < at.AddSeconds(2)) Thread.Sleep(100);
            // Waiting two seconds past the time with coins unchanged shows the 2-coin task did not
            // run after the app closed.
            Assert.Equal(100, TestEnv.Server.Data.Members["demo"].Coin);
        }

        [Fact]
        public void TaskLists_LateIconSkipsARowViewRecycledMeanwhile()
        {
            // No login is needed, because the adapters are built directly from hand-made nodes.
            AppDriver.Launch();
            Assert.True(Device.WaitFor("activity: MainActivity"));
            var icon = new Uri(TestEnv.Server.BaseUri, "app/TaskTree/Icon/sign.png").AbsoluteUri;
            var parent = (ViewGroup)Device.FindView("page_content");
            foreach (var make in new Func<List<TaskTree>, BaseAdapter>[] { l => new TaskTreeAdapter(Device.Top, l), l => new TreeListAdapter(Device.Top, l) })
            {
                var nodes = new List<TaskTree> { new TaskTree { TreeNodeId = Guid.NewGuid(), Name = "a", Icon = icon }, new TaskTree { TreeNodeId = Guid.NewGuid(), Name = "b" } };
                var adapter = make(nodes);
                View row = null;
                // Row 0's icon starts downloading, then its view is recycled for row 1 (no icon) before it arrives.
                Device.Run(() => { row = adapter.GetView(0, null, parent); adapter.GetView(1, row, parent); });
                // Up to 100 polls of 50 ms, 5 s in all, for the download to store its bytes on the
                // node.
                for (var i = 0; i < 100 && nodes[0].Iconbytes == null; i++) Thread.Sleep(50);
                // Lets the UI work queued by the download finish before the view is read.
                Device.WaitIdle();
                Assert.NotNull(nodes[0].Iconbytes);
                // The recycled view must still show row 1, with title b and the placeholder, not
                // row 0's late icon.
                Assert.Equal("\"b\"", ((TextView)row.FindViewById<View>(adapter is TaskTreeAdapter ? Resource.Id.taskTreelist_titleTextView : Resource.Id.treelist_titleTextView)).Describe());
                Assert.Equal("image=@drawable/placeholder", row.FindViewById<ImageView>(adapter is TaskTreeAdapter ? Resource.Id.taskTreelist_iconImageView : Resource.Id.treelist_iconImageView).Describe());
            }
        }

        [Fact]
        public void Tree_StartButton_RunsAutoTasksSyncAndAsync_AndCancels()
        {
            Start("navigation_itasktree");
            QQLogin();
            // Unchecking auto leaves 管家签到 out of the start button's run.
            Run("item list_drawer 0", "click taskTreelist_buttonTextView 1", "click task_tree_list_settings_auto", "click task_tree_list_settings_save"); // 管家签到 not auto
            Run("click taskTreelist_buttonTextView 0", "text task_tree_list_settings_times 3", "click task_tree_list_settings_save");
            Device.Execute("click start_bt");
            Assert.Equal("取消任务", Text("start_bt"));
            Device.Execute("click start_bt"); // during the 1 s interval
            Until(Screen, "系统消息：任务执行结束！！！");
            Assert.Contains("心悦签到&gt;&gt;</div><div>执行取消！", Screen());
            Assert.Equal("执行任务", Text("start_bt"));
            // The run was cancelled during the first interval, so no second run finished.
            Assert.DoesNotContain("第[2]次执行结束", Row("tlist_drawer", 0));
            Assert.DoesNotContain("执行第", Row("tlist_drawer", 1)); // not auto: not run

            // Switched to async with a 100 ms interval for the second start.
            Run("click taskTreelist_buttonTextView 0", "click task_tree_list_settings_anync", "text task_tree_list_settings_interval 100", "click task_tree_list_settings_save");
            Device.Execute("click start_bt");
            Until(() => Text("start_bt"), "执行任务");
            var row = Row("tlist_drawer", 0);
            for (var i = 1; i <= 3; i++) Assert.Contains($"异步执行第[{i}]次", row);
            Assert.Contains("第[3]次执行结束", row);
            // Split gives one more piece than there are matches, so 5 means four.
            Assert.Equal(5, Screen().Split("心悦签到成功").Length); // 1 sync run before the cancel, 3 async
        }

        [Fact]
        public void Tree_ServiceTimedStep_LandsInTimedList_AndRunsAtItsMoment()
        {
            var server = TestEnv.Server;
            // Saved so that the finally block can restore the server's timing.
            var offset = server.TimedStepOffset;
            lock (Enabled) Enabled.Add(Seed.NodeId(132)); // 限时礼包: its step opens at TimedStepOpensAt
            try
            {
                Start("navigation_itasktree");
                QQLogin();
                // Opens the category, then the folder, whose row 0 is 限时礼包 because 131 is off
                // here, then that row's menu.
                Run("item list_drawer 0", "item tlist_drawer 2", "item tlist_drawer 0");
                // The offset counts from the server's StartedAt, so the step now opens about 3 s
                // after this line.
                server.TimedStepOffset = DateTime.Now.AddSeconds(3) - server.StartedAt;
                Device.Execute("menu task_menu_start");
                // Starting the task puts its not-yet-open step into the timed list with the
                // opening time, instead of sending it.
                Until(() => Row("itimetlist_drawer", 0), "未执行\\n执行时间：" + server.TimedStepOpensAt);
                Assert.DoesNotContain("领取限时礼包成功", Screen());
                Until(() => Row("itimetlist_drawer", 0), "执行完毕");
                Assert.Contains("[限时礼包]&gt;&gt;</div><div>{\"code\":0,\"msg\":\"领取限时礼包成功\"", Screen());
            }
            finally
            {
                server.TimedStepOffset = offset;
                lock (Enabled) Enabled.Remove(Seed.NodeId(132));
            }
        }
    }
}
