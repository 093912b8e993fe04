/*
 * Drives the core's login, token, member, notice, payment, version and web-address calls through
 * the IxbeNorManager and MemberManager singletons against the test server. The singletons keep
 * their state across tests, so each test that needs a session starts with LoginDemo, which also
 * undoes the short auth lifetime that one test sets.
 */
using System.Net;
using System.Text;
using IxbeNor.App.Core;
using IxbeNor.StandIn;
using Xunit;

namespace IxbeNor.Tests
{
    /// <summary>The core's jobs through IxbeNorManager and MemberManager against the service stand-in.</summary>
    public class CoreTests
    {
        private static IxbeNorManager Core => IxbeNorManager.Instance;

        /// <summary>Stand-in settings back to normal, then a fresh login of demo.</summary>
        private static StandInServer LoginDemo()
        {
            var s = TestEnv.Server;
            // Put back each time because the token test cuts AuthLifetime to 2 s, which would
            // leave later logins with auth tokens that lapse almost at once.
            s.TokenLifetime = TimeSpan.FromDays(30);
            s.AuthLifetime = TimeSpan.FromHours(1);
            Assert.True(Core.Login("demo", "demo123"));
            return s;
        }

        [Fact]
        public void Login_GivesTokenAndWrongPasswordIsRefused()
        {
            LoginDemo();
            Assert.NotNull(Core.Token);
            // 29 rather than 30 days allows for the time between issuing the token and this check.
            Assert.True(Core.TokenExp > DateTime.Now.AddDays(29));

            var ex = Assert.Throws<Exception>(() => Core.Login("demo", "wrong"));
            Assert.Equal("登陆失败：用户名或密码错误", ex.Message);
        }

        [Fact]
        public void Token_ExpiredRefused_ShortRefreshed_AuthRenewed()
        {
            var s = LoginDemo();

            // The token was issued an hour in the past, so the Token setter itself throws.
            var ex = Assert.Throws<Exception>(() => Core.Token = StandInServer.IssueToken("demo", "login", TimeSpan.FromHours(-1)));
            Assert.Equal("登陆身份已过期！", ex.Message);

            // A saved token with 3 days left is exchanged through UpData for a full one.
            var saved = StandInServer.IssueToken("demo", "login", TimeSpan.FromDays(3));
            Core.Token = saved;
            // Reading Token back gives a different string, so the 3-day token was swapped rather
            // than kept.
            Assert.NotEqual(saved, Core.Token);
            Assert.True(Core.TokenExp > DateTime.Now.AddDays(29));
            Assert.False(Core.TokenNeedUpData);

            // A payload in URL-safe Base64, as such tokens are usually written, reads the same.
            var exp = DateTimeOffset.Now.AddDays(3).ToUnixTimeSeconds();
            // Base64 is rewritten to the URL-safe form (padding trimmed, '+' to '-', '/' to '_').
            // The next line checks that an '_' is really present, so this tests a form that
            // Convert.FromBase64String would refuse.
            var body = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"exp\":" + exp + ",\"sub\":\"??>>~~\"}")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Assert.Contains("_", body);
            // The outer parts 'h' and 's' hold nothing decodable, yet the result matches, so exp
            // comes from the middle part, read as Unix seconds and turned into local time.
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(exp).LocalDateTime, Core.GetTokenExp("h." + body + ".s"));

            // An auth token within 5 minutes of its end is renewed before each call, so calls go on after it ends.
            s.AuthLifetime = TimeSpan.FromSeconds(2);
            // A 2 s auth token is already inside the renewal window. Sleeping 2.5 s lets it lapse,
            // so if LoadInfo succeeds, the token was renewed before the call.
            Core.UpAuth();
            Thread.Sleep(2500);
            MemberManager.Instance.LoadInfo();
            Assert.Equal("demo", MemberManager.Instance.Info.Name);
        }

        [Fact]
        public void OutLogin_DropsTokens()
        {
            LoginDemo();
            Core.OutLogin();
            Assert.Null(Core.Token);
            // Without a token the member call fails, and its error carries the load-failure
            // prefix.
            var ex = Assert.Throws<Exception>(() => MemberManager.Instance.LoadInfo());
            Assert.StartsWith("用户信息加载失败：", ex.Message);
        }

        [Fact]
        public void MemberInfo_AndAvatar()
        {
            var s = LoginDemo();
            var mm = MemberManager.Instance;
            mm.LoadInfo();
            Assert.Equal("demo", mm.Info.Name);
            Assert.Equal(s.Data.Members["demo"].Coin, mm.Info.Coin);
            Assert.Equal(s.Data.Members["demo"].MemberId, mm.Info.MemberId);

            // Cleared so that LoadAvatar must fetch again; the four bytes checked are the start of
            // the PNG file signature.
            mm.AvatarBytes = null;
            mm.LoadAvatar();
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, mm.AvatarBytes.Take(4));
        }

        [Fact]
        public void Notifies_StatusAndList_ReadOnesNoLongerNew()
        {
            var s = LoginDemo();
            // Every notice is marked unread (Status 0), so the status call has news to report.
            s.Data.Notifies["demo"].ForEach(n => n.Status = 0);
            var mm = MemberManager.Instance;

            Assert.True(mm.GetNotifyStutas());
            var list = mm.GetNotifys();
            Assert.Equal(3, list.Count);
            // GetNotifys keeps the very list it returns in MemberNotifies.
            Assert.Same(list, mm.MemberNotifies);
            Assert.Contains(list, n => n.Uri == "ixbenor://prize/form?id=1");
            // Once the list has been fetched, no notice counts as new.
            Assert.False(mm.GetNotifyStutas());
        }

        [Fact]
        public void Orders_CoinAndVip_AndRefusedAmount()
        {
            LoginDemo();
            var mm = MemberManager.Instance;
            Assert.Contains("alipay.trade.app.pay", mm.BuyCoin(100));
            // The order string is URL-escaped, so the expected JSON fragment is escaped the same
            // way before searching.
            Assert.Contains(Uri.EscapeDataString("\"total_amount\":\"30.00\""), mm.BuyVIP(3));

            // The server refuses 13, and the exception carries the payment-load prefix.
            var ex = Assert.Throws<Exception>(() => mm.BuyVIP(13));
            Assert.StartsWith("支付信息加载失败：", ex.Message);
        }

        [Fact]
        public void VersionInfo_AndroidAndWindows()
        {
            var s = TestEnv.Server;
            s.AndroidVersion = "1.0.1";
            var a = Core.GetAndroidVerInfo();
            Assert.Equal("1.0.1", a.Version);
            Assert.StartsWith(s.BaseUri.AbsoluteUri, a.Url);

            var w = Core.GetWinVerInfo();
            Assert.Equal(s.WinVersion, w.Version);
            Assert.False(string.IsNullOrEmpty(w.Url));
        }

        [Fact]
        public void WebUrls_AuthJumpCarriesKey_AndSignOut()
        {
            var s = LoginDemo();
            var home = Core.GetServerUrl("/app/home?a=1");
            var jump = Core.GetAuthJumpUrl(home);
            Assert.StartsWith(s.BaseUri.AbsoluteUri + "Login/Jump?ReturnUrl=" + Uri.EscapeDataString(home) + "&skey=", jump);

            // The key is the one GetWebSkey gave: the stand-in takes it and sends the page on to ReturnUrl.
            using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                // Redirects are off so that the 302 itself and its Location header can be read.
                var r = http.GetAsync(jump).Result;
                Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
                Assert.Equal(home, r.Headers.Location.OriginalString);
            }

            // Signing out needs no key; only ReturnUrl is appended.
            Assert.Equal(s.BaseUri.AbsoluteUri + "Login/SignOut?ReturnUrl=" + Uri.EscapeDataString(home), Core.GetSignOutUrl(home));
        }
    }
}
