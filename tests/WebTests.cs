/*
 * Drives the app through Device's text commands and checks the printed lines, the top activity,
 * view texts, cookies and the test server's data. Each test first calls Start, which resets
 * QQHelper's shared singleton state by reflection, relaunches the app, dismisses the update dialog
 * and can log the demo member in. The helpers build on each other: RunUntil runs commands and
 * waits for a line printed by a background worker, and QQLogin, Authorise and LoginPage use it.
 * QQHelper, ConfigHelper and CookieManager state carries from one step of a test to the next.
 */
using System.Reflection;
using Android.App;
using Android.OS;
using Android.Webkit;
using Android.Widget;
using IxbeNor.Android.Main;
using IxbeNor.App.ToolCore.D3.Tencent;
using Xunit;

namespace IxbeNor.Tests
{
    /// <summary>The app's web jobs on the device: home page and its script interface, in-app browser and downloads,
    /// QQ login and app authorisation on the third-party user tab, deep links.</summary>
    public class WebTests
    {
        /// <summary>
        /// Account number used for every QQ login and cookie here; the deep link test also uses a
        /// different number to get the mismatch error.
        /// </summary>
        private const string Uin = "0123456789";
        /// <summary>
        /// Authorisation deep link: string.Format fills clientuin, and pt_3rd_aid carries the
        /// Xinyue app id, so viewing it authorises Xinyue alone.
        /// </summary>
        private const string LinkAuth = "https://ptlogin2.qq.com/jump?clientuin={0}&pt_3rd_aid=" + QQHelper.XinyueAppId + "&u1=https%3A%2F%2Fxinyue.qq.com%2F";
        /// <summary>
        /// A ptlogin2 link with no pt_3rd_aid, which the app opens in the browser's QQ login mode
        /// (see LoginPage).
        /// </summary>
        private const string LinkLogin = "https://ptlogin2.qq.com/cgi-bin/login?style=9&daid=5";

        /// <summary>
        /// Resolves a relative path against the test server's base address, so expected URLs match
        /// what the app loads.
        /// </summary>
        private static string Url(string path) => new Uri(TestEnv.Server.BaseUri, path).AbsoluteUri;
        private static string Home => Url("app/home");
        /// <summary>The start of the auth jump to a page (the one-time key follows).</summary>
        private static string JumpTo(string url) => Url("Login/Jump") + "?ReturnUrl=" + Uri.EscapeDataString(url) + "&skey=";
        /// <summary>
        /// Tries both id spellings; if neither is found the cast gives null and reading Url throws.
        /// </summary>
        private static string PageUrl() => ((WebView)(Device.FindView("webView") ?? Device.FindView("webview"))).Url;
        private static string Text(string id) => ((TextView)Device.FindView(id)).Text;
        /// <summary>
        /// Runs the commands in order and joins their outputs with newlines; string.Join enumerates
        /// the lazy Select at once.
        /// </summary>
        private static string Run(params string[] commands) => string.Join("\n", commands.Select(Device.Execute));

        /// <summary>Runs the commands, waits for a line with the text (the app's workers print it), and returns what was printed.</summary>
        private static string RunUntil(string text, params string[] commands)
        {
            // Lines printed before this index are ignored, so an older line with the same text
            // cannot satisfy the wait.
            var from = Device.Lines.Count;
            Run(commands);
            // The search starts at the recorded index and fails the test when the text is not
            // printed within the 10000 timeout.
            Assert.True(Device.WaitFor(text, 10000, from), "no line with " + text);
            // Waiting for idle before collecting lets lines printed after the awaited one be part
            // of the result.
            Device.WaitIdle();
            return string.Join("\n", Device.Lines.Skip(from));
        }
        /// <summary>The page's script calls the app's interface; what it returned.</summary>
        private static string Js(string call) => Device.Execute("js " + call).Split('\n').Last(l => l.StartsWith("returned: ")).Substring(10);

        /// <summary>
        /// The app started afresh past the update offer, with QQHelper as a new process has it (QQHelper has no logout
        /// and other tests log it in), and demo logged in through the drawer when asked.
        /// </summary>
        private static void Start(bool member)
        {
            // IsLogin has a non-public setter, so it is reached through GetSetMethod(true) and
            // given "0".
            typeof(QQHelper).GetProperty(nameof(QQHelper.IsLogin)).GetSetMethod(true).Invoke(QQHelper.Instance, new object[] { "0" });
            ((Dictionary<string, string>)typeof(QQHelper).GetField("_tokens", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(QQHelper.Instance)).Clear();
            // The launch comes after the reset, so the app starts with no QQ login and no tokens.
            AppDriver.Launch();
            // Start fails the test if the update dialog does not appear; the neutral button
            // dismisses it.
            Assert.True(Device.WaitFor("dialog: 版本更新信息"));
            Device.Execute("button neutral");
            if (!member) return;
            lock (TestEnv.Server.Data.Notifies) TestEnv.Server.Data.Notifies["demo"].ForEach(n => n.Status = 1); // no new-message prompt
            // Opens the drawer and its member login, enters demo's credentials and waits for the
            // success toast; a failed login fails in RunUntil.
            RunUntil("toast: 登陆成功", "click ivTitleLeft", "click memberavatar", "text textInput_userName demo", "text textInput_password demo123", "click btn_login_login");
            Device.Execute("back"); // the drawer
        }

        /// <summary>Logs the QQ account in on the third-party user tab; what was printed.</summary>
        private static string QQLogin(string password = "qq123456") =>
            RunUntil("toast: QQ登陆", "menu navigation_d3user", "text d3user_qq_uin " + Uin, "text d3user_qq_password " + password, "click d3user_qq_login");

        [Fact]
        public void HomeTab_LoggedOut_PageScriptInterfaceAndNavigation()
        {
            // Logged out, GetLoginHomeUrl gives an empty string and ExeActTask reports code 501
            // because no QQ account is logged in.
            Start(member: false);
            Assert.Equal(Home, PageUrl());
            Assert.Contains("toast: hi", Device.Execute("js ShowToast hi"));
            Assert.Equal("", Js("GetLoginHomeUrl"));
            Assert.Equal("a-1.0.0", Js("GetVersion"));
            Assert.Equal("{\"code\":501,\"msg\":\"未登录QQ，分享失败！\"}", Js("ExeActTask 2001 1"));

            // The page's first navigation stays in the tab (HomeWebClient keeps it for the process: always the home page here);
            // another one opens the browser.
            Device.Execute("web " + Home);
            // A web command for the home address leaves MainActivity on top, so that navigation
            // stayed in the tab.
            Assert.IsType<MainActivity>(Device.Top);
            Assert.Equal(Home, PageUrl());
            // Any other address starts BrowserActivity, whose web view then reports it.
            Assert.Contains("activity: BrowserActivity", Device.Execute("web " + Url("app/home/Suggest")));
            Assert.Equal(Url("app/home/Suggest"), PageUrl());
        }

        [Fact]
        public void HomeTab_LoggedIn_JumpPageReloadInfoOpenWindAndActivityTask()
        {
            Start(member: true);
            // Logged in, the home page loads through Login/Jump, so only the prefix is compared:
            // the one-time key after skey= is not predictable.
            Assert.StartsWith(JumpTo(Home), PageUrl());
            Assert.StartsWith(JumpTo(Home), Js("GetLoginHomeUrl"));

            var demo = TestEnv.Server.Data.Members["demo"];
            var coin = demo.Coin;
            // The coin count is raised only while ReloadInfo runs and then restored, so seeing
            // coin + 5 in the drawer proves ReloadInfo fetched the info then; e.g. 100 coins shows
            // "105 硬币".
            demo.Coin = coin + 5;
            Js("ReloadInfo");
            demo.Coin = coin;
            Device.Execute("click ivTitleLeft");
            Assert.Equal(coin + 5 + " 硬币", Text("membercoin"));
            Device.Execute("back");

            // OpenWind opens the given address in BrowserActivity instead of the tab.
            Js("OpenWind " + Url("app/home/Prize?id=2"));
            Assert.IsType<BrowserActivity>(Device.Top);
            Assert.Equal(Url("app/home/Prize?id=2"), PageUrl());
            Device.Execute("back");

            // ExeActTask fails with 501 until QQ is logged in, then succeeds and echoes the
            // account, activity id 2001 and flow id 1.
            Assert.Equal("{\"code\":501,\"msg\":\"未登录QQ，分享失败！\"}", Js("ExeActTask 2001 1"));
            QQLogin();
            Device.Execute("menu navigation_home");
            Assert.Equal("{\"code\":0,\"msg\":\"分享活动成功\",\"uin\":\"0123456789\",\"actid\":2001,\"flowid\":1}", Js("ExeActTask 2001 1"));
        }

        [Fact]
        public void Browser_KeepsHttpPages_RefusesOtherSchemes_DownloadsWithNotifications_Closes()
        {
            Start(member: false);
            // The view command on the home address lands in BrowserActivity, not the home tab.
            Assert.Contains("activity: BrowserActivity", Device.Execute("view " + Home));
            Assert.Equal(Home, PageUrl());
            Device.Execute("web https://example.com/a");
            Assert.IsType<BrowserActivity>(Device.Top);
            Assert.Equal("https://example.com/a", PageUrl());
            // ftp and weixin links are refused: the page stays at the last https address.
            Device.Execute("web ftp://example.com/b");
            Device.Execute("web weixin://dl/business");
            Assert.Equal("https://example.com/a", PageUrl());

            var file = Url("app/APPVer/File/IxbeNor.apk");
            var saved = Path.Combine(AppDriver.DataDir, "Download", "IxbeNor.apk");
            // The prompt names the file and offers OK and cancel; cancelling gives no notification
            // and no saved file.
            Assert.Contains("dialog: 下载提示！ | 是否下载" + file + " | positive=OK, negative=取消", Device.Execute("download " + file));
            Assert.DoesNotContain("notify:", Device.Execute("button negative"));
            Assert.False(File.Exists(saved));

            Device.Execute("download " + file);
            // Counting lines before pressing OK limits the wait to this download's notifications.
            var from = Device.Lines.Count;
            Device.Execute("button positive");
            Assert.True(Device.WaitFor("notify: 0 下载完成！ | " + saved, 10000, from));
            // The 0% notice comes before the completion one, so it is looked for over all printed
            // lines.
            Assert.Contains("notify: 0 下载0% | 正在下载" + file, Device.Lines);
            Assert.True(new FileInfo(saved).Length > 0);

            // A file the server does not have ends in a download error notification.
            Device.Execute("download " + Url("app/APPVer/Nothing.apk"));
            from = Device.Lines.Count;
            Device.Execute("button positive");
            Assert.True(Device.WaitFor("notify: 0 下载出错：", 10000, from));

            // Before Android 8 the link is handed to the activity that views it (here the app's own, which takes http links).
            Build.VERSION.SdkInt = (BuildVersionCodes)25;
            // The SDK level is put back to P in finally, so a failed assertion cannot leave later
            // tests on the pre-8 path.
            try
            {
                Device.Execute("download " + file);
                var printed = Device.Execute("button positive");
                Assert.DoesNotContain("error:", printed);
                Assert.Contains("activity: MainActivity", printed);
            }
            finally { Build.VERSION.SdkInt = BuildVersionCodes.P; }

            // The right title button closes the browser and returns to MainActivity.
            Assert.Contains("activity: MainActivity", Device.Execute("click ivTitleRight"));
        }

        /// <summary>Authorises through the browser's QQ login mode: the page's QQ cookies, then its end page.</summary>
        private static void Authorise(string button, string aid, string toast)
        {
            // A stale p_skey cookie is planted first to check that opening QQ login mode clears
            // that site's cookies.
            Device.Execute("cookie https://graph.qq.com/ p_skey=left-over");
            Assert.Contains("activity: BrowserActivity", Device.Execute("click " + button));
            // The browser opens at QQHelper's OAuth address for the given app id.
            Assert.Equal(QQHelper.Instance.GetOAuthUrl(aid), PageUrl());
            Assert.Null(CookieManager.Instance.GetCookie("https://graph.qq.com/"));
            // The cookies a finished login would set; p_uin is the account number prefixed with o.
            Device.Execute("cookie https://graph.qq.com/ p_uin=o" + Uin + "; p_skey=abc");
            // Loading the login_jump end page makes the app read those cookies and authorise;
            // RunUntil waits for the given toast.
            RunUntil(toast, "web https://graph.qq.com/oauth2.0/login_jump");
            Assert.IsType<MainActivity>(Device.Top);
        }

        [Fact]
        public void D3UserTab_QQLogin_AuthorisesGuanjiaAndXinyue()
        {
            Start(member: true);
            Device.Execute("menu navigation_d3user");
            // With nothing logged in all three statuses read unset, and the Guanjia button only
            // asks for the QQ login, staying in MainActivity.
            Assert.Equal(("QQ账户：未登录", "电脑管家：未授权", "心悦：未授权"), (Text("d3user_qq_statu"), Text("d3user_gj_statu"), Text("d3user_xy_statu")));
            Assert.Contains("toast: 请先登陆QQ账户！", Device.Execute("click d3user_gj_auth"));
            Assert.IsType<MainActivity>(Device.Top);

            // A wrong password prints the failure toast and leaves the status at not logged in.
            Assert.Contains("toast: QQ登陆失败：您输入的帐号或密码不正确，请重新输入。", QQLogin("wrong"));
            Assert.Equal("QQ账户：未登录", Text("d3user_qq_statu"));
            Assert.Contains("toast: QQ登陆成功", QQLogin());
            Assert.Equal("QQ账户：" + Uin, Text("d3user_qq_statu"));

            Authorise("d3user_gj_auth", QQHelper.GuanjiaAppId, "toast: 电脑管家登陆成功");
            // Configuration is kept per account number; its GJCookies and XYCookies entries hold
            // the tokens.
            var conf = (Dictionary<string, object>)ConfigHelper.Instance.ConfInfo[Uin];
            // A token is two parts joined by '+', split to predict the site cookies; e.g. "A+B"
            // gives __qc__openid=A; __qc__k=TC_MK=B.
            var gj = QQHelper.Instance.GuanjiaToken.Split('+');
            Assert.Equal(("电脑管家：已授权", "心悦：未授权"), (Text("d3user_gj_statu"), Text("d3user_xy_statu")));
            Assert.Equal(QQHelper.Instance.GuanjiaToken, conf["GJCookies"]);
            Assert.Equal($"__qc__openid={gj[0]}; __qc__k=TC_MK={gj[1]}", CookieManager.Instance.GetCookie("https://guanjia.qq.com/"));

            Authorise("d3user_xy_auth", QQHelper.XinyueAppId, "toast: 心悦登陆成功");
            var xy = QQHelper.Instance.XinyueToken.Split('+');
            Assert.Equal("心悦：已授权", Text("d3user_xy_statu"));
            Assert.Equal(QQHelper.Instance.XinyueToken, conf["XYCookies"]);
            // Xinyue's token is written as cookies for both sites, with acctype=qc and the Xinyue
            // app id added.
            foreach (var site in new[] { "https://act.game.qq.com/", "https://xinyue.qq.com/" })
                Assert.Equal($"acctype=qc; openid={xy[0]}; access_token={xy[1]}; appid={QQHelper.XinyueAppId}", CookieManager.Instance.GetCookie(site));
        }

        /// <summary>A ptlogin2 link without pt_3rd_aid: the browser in QQ login mode at it, then its end page with the QQ cookies.</summary>
        private static void LoginPage(string skey, string toast)
        {
            Assert.Contains("activity: BrowserActivity", Device.Execute("view " + LinkLogin));
            Assert.Equal(LinkLogin, PageUrl());
            // The uin and skey cookies stand for a completed login; the caller picks skey so it
            // can be checked later.
            Device.Execute("cookie https://qzone.qq.com/ uin=o" + Uin + "; skey=" + skey);
            // The login proxy page is the end page that makes the app read the cookies.
            RunUntil(toast, "web https://imgcache.qq.com/qv/file/qq/login.loginProxy_1.x.x.html");
            Assert.IsType<MainActivity>(Device.Top);
        }

        [Fact]
        public void DeepLinks_PtloginAuthorisationAndLogin_OtherLinks_PrizeForm()
        {
            Start(member: true);
            // Before the QQ login the authorisation link is refused, and the login page flow only
            // asks for the QQ login.
            Assert.Contains("toast: 错误：QQ主账号未登录！！！", Device.Execute("view " + string.Format(LinkAuth, Uin)));
            LoginPage("@abc", "toast: 请先登陆QQ账户！");

            QQLogin();
            // With QQ logged in, the same link authorises Xinyue alone and stores its token in the
            // account's configuration.
            var printed = Device.Execute("view " + string.Format(LinkAuth, Uin));
            Assert.Contains("toast: 心悦登陆成功", printed);
            Assert.DoesNotContain("电脑管家", printed);
            Assert.Equal(("电脑管家：未授权", "心悦：已授权"), (Text("d3user_gj_statu"), Text("d3user_xy_statu")));
            Assert.Equal(QQHelper.Instance.XinyueToken, ((Dictionary<string, object>)ConfigHelper.Instance.ConfInfo[Uin])["XYCookies"]);
            // A link for another account number is refused as not matching the logged-in account.
            Assert.Contains("toast: 错误：授权账号与主账号不一致！！！", Device.Execute("view " + string.Format(LinkAuth, "0987654321")));

            // QQHelper holds the login page's cookies: the next activity step sends them.
            LoginPage("@abc", "toast: 心悦登陆成功");
            // The skey set on the login page's cookie is now QQHelper's.
            Assert.Equal("@abc", QQHelper.Instance.Skey);
            Device.Execute("menu navigation_home");
            Assert.Contains("\"code\":0", Js("ExeActTask 2001 1"));

            Assert.Contains("activity: BrowserActivity", Device.Execute("view https://example.com/news?id=3"));
            Assert.Equal("https://example.com/news?id=3", PageUrl());
            Device.Execute("back");
            // The app's own scheme maps to the server's Prize page, reached through the login jump
            // since demo is logged in.
            Assert.Contains("activity: BrowserActivity", Device.Execute("view ixbenor://prize/form?id=1"));
            Assert.StartsWith(JumpTo(Url("app/home/Prize?id=1")), PageUrl());

            // A link also reaches the app when it is not running: the main screen it starts opens it.
            Run("back", "back", "back");
            // Three backs close every screen, leaving no activity on top.
            Assert.Null(Device.Top);
            Assert.Contains("activity: BrowserActivity", Device.Execute("view https://example.com/news?id=4"));
            Assert.Equal("https://example.com/news?id=4", PageUrl());
        }
    }
}
