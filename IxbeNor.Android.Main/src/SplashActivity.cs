/*
 * Launcher splash screen that restores a saved login and then opens MainActivity. Each OnResume
 * starts a task that loads the config, copies a stored token into IxbeNorManager, and loads member
 * info with one retry. The task writes the token back if loading changed it and, after a short
 * delay, starts MainActivity. NoHistory keeps the splash out of the back stack. An error is shown
 * as a toast, and startup still proceeds to MainActivity.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V7.App;
using Android.Util;
using Android.Widget;
using IxbeNor.App.Core;
using AppCompatActivity = Android.Support.V7.App.AppCompatActivity;

namespace IxbeNor.Android.Main
{
    [Activity(MainLauncher = true, Theme = "@style/MyTheme.Splash", NoHistory = true)]
    public class SplashActivity : AppCompatActivity
    {
        static readonly string TAG = "X:" + typeof(SplashActivity).Name;

        private bool IsEnd { get; set; }

        async void SimulateStartup()
        {

            try
            {
                ConfigHelper.Instance.LoadConfig();
                if (ConfigHelper.Instance.ConfInfo.ContainsKey("Token") && ConfigHelper.Instance.ConfInfo["Token"] != null)
                {
                    IxbeNorManager.Instance.Token = ConfigHelper.Instance.ConfInfo["Token"].ToString();
                    try
                    {
                        // One retry after 500 ms; if the second LoadInfo also throws, the outer
                        // catch shows its message and the config is not touched.
                        MemberManager.Instance.LoadInfo();
                    }
                    catch (Exception)
                    {
                        System.Threading.Thread.Sleep(500);
                        MemberManager.Instance.LoadInfo();
                    }

                    // If loading member info left a different token in IxbeNorManager, the new one
                    // is saved so the next start restores it.
                    if (IxbeNorManager.Instance.Token != ConfigHelper.Instance.ConfInfo["Token"].ToString())
                    {
                        ConfigHelper.Instance.ConfInfo["Token"] = IxbeNorManager.Instance.Token;
                        ConfigHelper.Instance.SaveConfig();
                    }
                }
            }
            catch (Exception ex)
            {
                RunOnUiThread(delegate
                {
                    Toast.MakeText(ApplicationContext, "错误：" + ex.Message, ToastLength.Short).Show();
                });
            }

            await Task.Delay(200);

            StartActivity(new Intent(Application.Context, typeof(MainActivity)));
        }

        public override void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState)
        {
            base.OnCreate(savedInstanceState, persistentState);
            Log.Debug(TAG, "SplashActivity.OnCreate");
        }
        
        protected override void OnResume()
        {
            base.OnResume();

            // SimulateStartup is async void, so this task ends at its first await; the 200 ms
            // delay and StartActivity run after the task has already completed.
            Task startupWork = new Task(delegate
            {
                SimulateStartup();
            });
            startupWork.Start();
            
        }
    }
}
