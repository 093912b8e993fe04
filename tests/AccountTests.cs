using Android.App;
using Android.Support.Design.Widget;
using Android.Webkit;
using Android.Widget;
using Com.Alipay.Sdk.App;
using IxbeNor.Android.Main;
using IxbeNor.Android.Main.MyView;
using IxbeNor.App.Core;
using IxbeNor.StandIn;
using Xunit;

namespace IxbeNor.Tests
{
    /// <summary>The account screens on the device: login, session restore, notifications, VIP and voucher centres,
    /// settings and logout, about/update, the main screen's login-only entries.</summary>
    public class AccountTests
    {
        private static string Url(string path) => new Uri(TestEnv.Server.BaseUri, path).AbsoluteUri;
        /// <summary>The start of the auth jump to a page (the one-time key follows).</summary>
        private static string JumpTo(string path) => Url("Login/Jump") + "?ReturnUrl=" + Uri.EscapeDataString(Url(path)) + "&skey=";
        /// <summary>
        /// Screens name their web view either "webView" or "webview"; if neither is on screen, the
        /// cast gives null and reading Url throws.
        /// </summary>
        private static string PageUrl() => ((WebView)(Device.FindView("webView") ?? Device.FindView("webview"))).Url;
        private static string Text(string id) => ((TextView)Device.FindView(id)).Text;
        private static TextInputLayout Field(string id) => (TextInputLayout)Device.FindView(id);
        /// <summary>
        /// Each command runs in order and their outputs are joined with newlines, so one
        /// Assert.Contains can search the output of several commands.
        /// </summary>
        private static string Run(params string[] commands) => string.Join("\n", commands.Select(Device.Execute));
        private static Seed.MemberRecord Demo => TestEnv.Server.Data.Members["demo"];

        /// <summary>Runs the commands and waits for a line with the text (the app's workers print it).</summary>
        private static void RunUntil(string text, params string[] commands)
        {
            // The line count before the commands is handed to WaitFor, so a matching line printed
            // by an earlier step is not taken for this one.
            var from = Device.Lines.Count;
            Run(commands);
            Assert.True(Device.WaitFor(text, 10000, from), "no line with " + text);
            Device.WaitIdle();
        }

        /// <summary>Waits until the screen passes the test (a worker's progress prints no line).</summary>
        private static bool ScreenShows(Func<string, bool> test)
        {
            // Polls the screen dump up to 30 times with 100 ms between tries, giving up after
            // about 3000 ms.
            for (var i = 0; i < 30; i++, Thread.Sleep(100)) if (test(Device.Execute("screen"))) return true;
            return false;
        }

        /// <summary>Starts the app (past the update offer) with the drawer open; unread notifications only when asked.</summary>
        private static void Start(bool unread = false, bool keepData = false)
        {
            // Status 0 marks a notification unread and 1 read; the Notifies dictionary is locked
            // while the demo list is rewritten.
            lock (TestEnv.Server.Data.Notifies) TestEnv.Server.Data.Notifies["demo"].ForEach(n => n.Status = unread ? 0 : 1);
            AppDriver.Launch(keepData);
            Assert.True(Device.WaitFor("dialog: 版本更新信息"));
            // "button neutral" dismisses the update offer that every launch shows, then the
            // title's left icon opens the drawer.
            Run("button neutral", "click ivTitleLeft");
        }

        /// <summary>
        /// Both outcomes print a toast containing 登陆 (the failure test expects 登陆失败：…), so the same
        /// wait serves a right or a wrong password.
        /// </summary>
        private static void Login(string password = "demo123") => RunUntil("toast: 登陆", "click memberavatar",
            "text textInput_userName demo", "text textInput_password " + password, "click btn_login_login");

        [Fact]
        public void Login_LoadsMember_SavesToken_ReloadsHomeThroughAuthJump()
        {
            Start();
            Login();
            Assert.IsType<MainActivity>(Device.Top);
            Assert.Equal("演示用户", Text("membername"));
            // Built from Demo.Coin because the voucher test raises the shared balance and never
            // lowers it.
            Assert.Equal(Demo.Coin + " 硬币", Text("membercoin"));
            // No VIP mark: Vipexptime is null, and the VIP test puts it back to null in its
            // finally block.
            Assert.Null(Device.FindView("member_iv_vip"));
            Assert.Equal(IxbeNorManager.Instance.Token, ConfigHelper.Instance.ConfInfo["Token"]);
            // Only the prefix is compared, since the one-time skey after it differs per login.
            Assert.StartsWith(JumpTo("app/home"), PageUrl());
        }

        [Fact]
        public void Login_WrongPassword_TooLongPassword_RegisterAndForgetLinks()
        {
            Start();
            Login("demo124");
            Assert.Contains("toast: 登陆失败：用户名或密码错误", Device.Lines);
            Assert.IsType<LoginActivity>(Device.Top);

            // 21 characters is one over the 20-character limit and raises the error; exactly 20
            // clears it.
            Device.Execute("text textInput_password " + new string('x', 21));
            Assert.Equal("密码不能大于20位", Field("textInput_password").Error);
            Device.Execute("text textInput_password " + new string('x', 20));
            Assert.False(Field("textInput_password").ErrorEnabled);

            Assert.Contains("activity: BrowserActivity", Device.Execute("click tvTitleRight"));
            Assert.Equal(Url("Login/Register"), PageUrl());
            Run("back", "click tv_login_forget");
            Assert.Equal(Url("Login/Retrieve"), PageUrl());
            Run("back", "click ivTitleLeft");
            Assert.IsType<MainActivity>(Device.Top);
        }

        [Fact]
        public void Restart_RestoresSession_RefreshesTokenUnder7Days_ShowsNewMessages()
        {
            // A 3-day token falls under the 7-day refresh threshold, so the next launch must swap
            // it; the lifetime is reset to 30 days before that launch.
            TestEnv.Server.TokenLifetime = TimeSpan.FromDays(3);
            try
            {
                Start();
                Login();
            }
            finally { TestEnv.Server.TokenLifetime = TimeSpan.FromDays(30); }
            var saved = (string)ConfigHelper.Instance.ConfInfo["Token"];

            // Marks every notification unread so the restored session raises the new-message
            // prompt.
            lock (TestEnv.Server.Data.Notifies) TestEnv.Server.Data.Notifies["demo"].ForEach(n => n.Status = 0);
            AppDriver.Launch(keepData: true);
            Assert.True(Device.WaitFor("activity: MainActivity"));
            var token = (string)ConfigHelper.Instance.ConfInfo["Token"];
            Assert.NotEqual(saved, token);
            // Only a token issued under the restored 30-day lifetime is more than 20 days out; a
            // reused 3-day token would fail here.
            Assert.True(IxbeNorManager.Instance.GetTokenExp(token) > DateTime.Now.AddDays(20));

            // the update offer, then the new-message prompt over it
            Assert.True(Device.WaitFor("dialog: 提醒 | 您有新的消息！！！ | positive=查看, neutral=忽略"));
            Assert.Contains("activity: NotifyActivity", Device.Execute("button positive"));
            // Back from the notifications leaves the update offer underneath, which neutral
            // dismisses before the drawer opens.
            Run("back", "button neutral", "click ivTitleLeft");
            Assert.Equal("演示用户", Text("membername"));
        }

        [Fact]
        public void Notifications_IgnoreShowsDot_ListRows_PrizeLinkOpensAuthJump()
        {
            Start(unread: true);
            Login();
            Assert.True(Device.WaitFor("dialog: 提醒 | 您有新的消息！！！"));
            // Ignoring the prompt leaves the unread dot on the toolbar instead of clearing it.
            Device.Execute("button neutral");
            Assert.NotNull(Device.FindView("toolbar_iv_msgdot"));

            Assert.Contains("activity: NotifyActivity", Device.Execute("click toolbar_iv_msgdot"));
            var list = Device.Execute("screen");
            Assert.Contains("[0] - LinearLayout\n      noticeItem_typeTextView TextView \"系统消息(", list);
            Assert.Contains("noticeItem_titleTextView TextView \"欢迎\"\n      noticeItem_infoTextView TextView \"欢迎使用\"", list);
            Assert.Contains("[2] - LinearLayout\n      noticeItem_typeTextView TextView \"消息(", list);

            Device.Execute("item notifylist 1"); // not a link: stays
            Assert.IsType<NotifyActivity>(Device.Top);
            Device.Execute("item notifylist 2");
            Assert.IsType<BrowserActivity>(Device.Top);
            Assert.StartsWith(JumpTo("app/home/Prize?id=1"), PageUrl());
        }

        [Fact]
        public void VipCentre_ClampsMonths_EmptyRefused_UnpaidFails_PaidShowsExpiryAndVipMark()
        {
            Start();
            Login();
            Device.Execute("menu menu_vipcenter");
            Assert.Equal("未开通", Text("vipc_exptime"));
            var field = Field("vipc_payeditcontainer");
            // Months are clamped to 1..12: 15 gives 12, 0 gives 1, and 99999999999, past
            // int.MaxValue (2147483647), also gives 12.
            Device.Execute("text vipc_payeditcontainer 15");
            Assert.Equal("12", field.EditText.Text);
            Device.Execute("text vipc_payeditcontainer 0");
            Assert.Equal("1", field.EditText.Text);
            Device.Execute("text vipc_payeditcontainer 99999999999"); // beyond the int range
            Assert.Equal("12", field.EditText.Text);
            Device.Execute("text vipc_payeditcontainer");
            Assert.Equal("不能为空！", field.Error);
            Assert.Contains("toast: 不能为空", Device.Execute("click vipc_pay"));

            Device.Execute("text vipc_payeditcontainer 3");
            // The first payment with 3 months entered is expected to fail; success comes only
            // after PayTask.Paid is set.
            RunUntil("toast: 支付失败", "click vipc_pay");

            // Three months from today, matching the 3 entered, and compared later in yyyy-MM-dd
            // form.
            var until = DateTime.Today.AddMonths(3);
            try
            {
                // Set on the server before paying so the member info the app reloads shows the
                // expiry; the finally block clears it for later tests.
                Demo.Vipexptime = until; // what the service does once Alipay tells it of the payment
                PayTask.Paid = true;
                RunUntil("toast: 支付成功", "click vipc_pay");
                Assert.Equal(until.ToString("yyyy-MM-dd"), Text("vipc_exptime"));
                Device.Execute("click ivTitleLeft");
                Assert.NotNull(Device.FindView("member_iv_vip"));
            }
            finally { Demo.Vipexptime = null; }
        }

        [Fact]
        public void VoucherCentre_ClampsCoins_EmptyRefused_UnpaidFails_PaidShowsBalance()
        {
            Start();
            Login();
            Device.Execute("menu menu_voucher");
            Assert.Equal(Demo.Coin.ToString(), Text("vc_coin"));
            var field = Field("vc_payeditcontainer");
            // Coins are clamped to 1..1000000: 2000000 and the out-of-int value both give 1000000,
            // 0 gives 1.
            Device.Execute("text vc_payeditcontainer 2000000");
            Assert.Equal("1000000", field.EditText.Text);
            Device.Execute("text vc_payeditcontainer 0");
            Assert.Equal("1", field.EditText.Text);
            Device.Execute("text vc_payeditcontainer 99999999999"); // beyond the int range
            Assert.Equal("1000000", field.EditText.Text);
            Device.Execute("text vc_payeditcontainer");
            Assert.Equal("不能为空！", field.Error);
            Assert.Contains("toast: 不能为空", Device.Execute("click vc_pay"));

            Device.Execute("text vc_payeditcontainer 50");
            RunUntil("toast: 支付失败", "click vc_pay");

            // Adds the 50 entered, and is not taken back, which is why other tests compare against
            // Demo.Coin.
            Demo.Coin += 50; // what the service does once Alipay tells it of the payment
            PayTask.Paid = true;
            RunUntil("toast: 支付成功", "click vc_pay");
            Assert.Equal(Demo.Coin.ToString(), Text("vc_coin"));
        }

        [Fact]
        public void Settings_OpensAbout_LogoutClearsMemberTabsAndSavedSession()
        {
            Start();
            Run("menu menu_setting");
            // Before login the settings screen has no logout button.
            Assert.Null(Device.FindView("out_but"));
            Run("back");
            Login();
            Device.Execute("menu menu_setting");
            Assert.Contains("activity: AboutHelpActivity", Device.Execute("click abouthelp_but"));
            Run("back");

            Assert.Contains("activity: MainActivity", Device.Execute("click out_but"));
            Assert.Equal("点击头像登陆", Text("membername"));
            Assert.Null(Device.FindView("member_iv_vip"));
            Assert.Contains("toast: 请先登录！", Device.Execute("menu navigation_itasktree"));

            // Relaunching with the saved data kept still shows no member, so logout cleared the
            // stored session, not only the screen.
            Start(keepData: true);
            Assert.Null(MemberManager.Instance.Info);
            Assert.Equal("点击头像登陆", Text("membername"));
        }

        [Fact]
        public void AboutHelp_Version_Website_Update_DownloadInstallCancel_SameVersion()
        {
            var server = TestEnv.Server;
            var apk = Path.Combine(AppDriver.DataDir, "Download", "IxbeNorUpdateRelease.apk");
            try
            {
                // Start waits for the update offer, so it can't be used while the server version
                // matches the manifest; the app is launched directly instead.
                server.AndroidVersion = "1.0.0"; // the manifest's: no offer at the start, 已是最新版本 in About
                AppDriver.Launch();
                Assert.True(Device.WaitFor("activity: MainActivity"));
                Run("click ivTitleLeft", "menu menu_setting", "click abouthelp_but");
                Assert.DoesNotContain(Device.Lines, l => l.StartsWith("dialog: 版本更新信息"));
                Assert.Equal("版本号：1.0.0", Text("tvAppVersion"));
                RunUntil("toast: 已是最新版本！", "click llApkUpdata");

                Assert.Contains("activity: BrowserActivity", Device.Execute("click llWebSite"));
                Assert.Equal(server.BaseUri.AbsoluteUri, PageUrl());
                Device.Execute("back");

                server.AndroidVersion = "1.0.1";
                // No pause between package chunks, so the download reaches 100% and offers
                // install.
                server.PackagePause = TimeSpan.Zero;
                RunUntil("dialog: 版本更新信息 | 版本 1.0.1 更新说明 | positive=开始更新, neutral=先不更新", "click llApkUpdata");
                Assert.Contains("dialog: 软件更新 | 下载中… 0% | negative=取消", Device.Execute("button positive"));
                // Download progress prints no line, so the screen dump is polled instead.
                Assert.True(ScreenShows(s => s.Contains("dialog: 软件更新 | 下载中… 100% | positive=安装, negative=取消")));
                Assert.StartsWith("IxbeNor stand-in package IxbeNor.apk", File.ReadAllText(apk));
                // Install hands the APK to the system as a VIEW intent through the app's file
                // provider address.
                Assert.Contains("outside: android.intent.action.VIEW content://top.ixbenor.app.android7.fileprovider/download/IxbeNorUpdateRelease.apk application/vnd.android.package-archive",
                    Device.Execute("button positive"));

                // A 400 ms pause slows the download so the cancel lands part way.
                server.PackagePause = TimeSpan.FromMilliseconds(400);
                RunUntil("dialog: 版本更新信息", "click llApkUpdata");
                Device.Execute("button positive");
                // Neither 0% nor the install button means the download is between start and end.
                Assert.True(ScreenShows(s => !s.Contains("下载中… 0%") && !s.Contains("positive=安装"))); // part way
                RunUntil("toast: 已取消下载", "button negative");
                // Cancelling removes the partly written file.
                Assert.False(File.Exists(apk));
            }
            finally
            {
                // Puts back 1.0.1 and 400 ms; the other tests' Start waits for the update offer,
                // which needs a version newer than the manifest's 1.0.0.
                server.AndroidVersion = "1.0.1";
                server.PackagePause = TimeSpan.FromMilliseconds(400);
            }
        }

        [Fact]
        public void ProgressDialog_BackCancelsOnlyAfterTheWindowOfEachShow()
        {
            AppDriver.Launch();
            Assert.True(Device.WaitFor("dialog: 版本更新信息"));
            Device.Execute("button neutral");
            // 1500 is the time after each Show during which back cannot cancel the dialog.
            var dialog = new CustomProgressDialog(Device.Top, 1500);
            // Both Show overloads are tried, with and without a message, to check that each one
            // starts its own window.
            foreach (var show in new Action[] { () => dialog.Show("登录中…"), dialog.Show })
            {
                show();
                Device.WaitIdle();
                // Back inside the window leaves the dialog up; after 1500 ms the same key closes
                // it.
                Assert.Contains("(the dialog stays: it cannot be cancelled)", Device.Execute("back"));
                Thread.Sleep(1500);
                Device.Execute("back");
                Assert.False(dialog.IsShowing);
            }
        }

        [Fact]
        public void MainScreen_LoginOnlyEntriesAskForLogin_SuggestOpensAuthJump()
        {
            Start();
            // Each login-only entry must toast 请先登录！ and leave the main screen on top.
            foreach (var cmd in new[] { "menu navigation_taskmarket", "menu navigation_itasktree", "menu navigation_d3user",
                "menu menu_vipcenter", "menu menu_voucher", "menu menu_suggest", "click toolbar_iv_msg" })
            {
                Assert.Contains("toast: 请先登录！", Device.Execute(cmd));
                Assert.IsType<MainActivity>(Device.Top);
            }
            Login();
            Assert.Contains("activity: BrowserActivity", Device.Execute("menu menu_suggest"));
            // After login the suggestion entry opens the browser on the auth jump to
            // app/home/Suggest.
            Assert.StartsWith(JumpTo("app/home/Suggest"), PageUrl());
        }
    }
}
