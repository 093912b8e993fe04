using Android.App;
using IxbeNor.Android.Main;
using IxbeNor.App.Core;
using IxbeNor.App.ToolCore.D3.Tencent;

namespace IxbeNor.Tests
{
    /// <summary>Starts the app on the stand-in's Device the way the device program does, for the app tests.</summary>
    public static class AppDriver
    {
        /// <summary>The device's data folder (HOME is its home/, downloads go to its Download/).</summary>
        public static readonly string DataDir = Path.Combine(TestEnv.Home, "device");

        /// <summary>
        /// A fresh device (empty data folder, nothing printed yet), the app's singletons logged out and pointed at
        /// TestEnv.Server, then the MainLauncher activity launched. Keep <paramref name="keepData"/> to restart with the saved files.
        /// </summary>
        public static void Launch(bool keepData = false)
        {
            var server = TestEnv.Server;
            if (!keepData && Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
            Device.Start(DataDir);
            QQHelper.Instance.TencentUri = server.BaseUri;
            IxbeNorManager.Instance.OutLogin();
            MemberManager.Instance.Info = null;
            MemberManager.Instance.MemberNotifies = null;
            ConfigHelper.Instance.ConfInfo = new Dictionary<string, object>();
            Device.LaunchMain(typeof(SplashActivity).Assembly);
        }
    }
}
