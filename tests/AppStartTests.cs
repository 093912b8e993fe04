using Android.App;
using Android.Webkit;
using Android.Widget;
using IxbeNor.Android.Main;
using Xunit;

namespace IxbeNor.Tests
{
    /// <summary>The app's start path on the device: splash, main screen, update offer, drawer, login-only tab, exit.</summary>
    public class AppStartTests
    {
        [Fact]
        public void Start_ReachesHomePage_AndBackTwiceExits()
        {
            AppDriver.Launch();
            Assert.True(Device.WaitFor("activity: MainActivity"));
            Assert.IsType<MainActivity>(Device.Top);
            Assert.Equal(new Uri(TestEnv.Server.BaseUri, "app/home").AbsoluteUri, ((WebView)Device.FindView("webview")).Url);

            // The stand-in's version differs from the manifest's: the update offer shows and 先不更新 closes it.
            Assert.True(Device.WaitFor("dialog: 版本更新信息"));
            Device.Execute("button neutral");

            Device.Execute("click ivTitleLeft");
            Assert.Equal("点击头像登陆", ((TextView)Device.FindView("membername")).Text);
            Assert.Contains("toast: 请先登录！", Device.Execute("menu navigation_taskmarket"));

            Assert.DoesNotContain("toast:", Device.Execute("back")); // closes the drawer
            Assert.Null(Device.FindView("membername"));
            Assert.Contains("toast: 再按一次退出程序", Device.Execute("back"));
            Device.Execute("back");
            Assert.Null(Device.Top);
        }
    }
}
