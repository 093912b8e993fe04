/*
 * Shows the about/help screen with the installed app version and handles taps on its rows.
 * OnCreate registers this activity as the click listener for both title bar sides and both rows,
 * so every tap arrives in OnClick and is dispatched on the tapped view's id: one row starts an
 * update check off the UI thread, one opens the server's site in the in-app browser, and the right
 * title icon closes the screen.
 */
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using IxbeNor.App.Core;

using IxbeNor.Android.Main;

namespace IxbeNor.Android.Main
{
    [Activity(Label = "AboutHelpActivity")]
    public class AboutHelpActivity : Activity, global::Android.Views.View.IOnClickListener
    {

        /// <summary>
        /// Left title bar views also report here, but no case matches their ids, so tapping them
        /// does nothing.
        /// </summary>
        public void OnClick(global::Android.Views.View v)
        {
            var id = v.Id;
            switch (id)
            {
                case Resource.Id.llApkUpdata:
                    // A new helper is made for each tap, so cached update info and its
                    // cancellation source are not shared between taps. ShowUpdataInfo runs on a
                    // pool thread because it fetches from the server, and the helper posts its
                    // dialogs back through RunOnUiThread.
                    var at = new AutoUpDataHelper(this);
                    Task.Run(at.ShowUpdataInfo);
                    break;
                case Resource.Id.llWebSite:
                    // The URI goes in as intent data. BrowserActivity reads it back from
                    // Intent.DataString, and with no "type" extra it opens the page in Normal
                    // mode.
                    var uri = global::Android.Net.Uri.Parse(IxbeNorManager.Instance.ServerUri.AbsoluteUri);
                    var intent = new Intent(this, typeof(BrowserActivity));
                    intent.SetData(uri);
                    StartActivity(intent);
                    break;
                case Resource.Id.ivTitleRight:
                    Finish();
                    break;

            }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.layout_abouthelp);

            var qtb_titlebar = FindViewById<CustomTitleBar>(Resource.Id.qtb_titlebar);
            qtb_titlebar.SetLeftOnClickListener(this);
            qtb_titlebar.SetRightOnClickListener(this);


            FindViewById<LinearLayout>(Resource.Id.llApkUpdata).SetOnClickListener(this);
            FindViewById<LinearLayout>(Resource.Id.llWebSite).SetOnClickListener(this);


            // Flag 0 asks PackageManager for no extra package details; only VersionName is used.
            var appversion = ApplicationContext.PackageManager.GetPackageInfo(ApplicationContext.PackageName, 0).VersionName;

            FindViewById<TextView>(Resource.Id.tvAppVersion).Text = "版本号：" + appversion;
        }
    }
}
