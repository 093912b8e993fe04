/*
 * Settings screen: the title bar's left button closes it, the help entry opens AboutHelpActivity,
 * and the logout button ends the session. Logout clears the session in IxbeNorManager, the cached
 * member info and the stored token, saves the config, and restarts MainActivity with "Login" set
 * to false.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using IxbeNor.App.Core;
using IxbeNor.App.Core.Models;

namespace IxbeNor.Android.Main
{
    [Activity(Label = "SetActivity")]
    public class SetActivity : Activity, View.IOnClickListener
    {
        private Button _out_but;

        public void OnClick(View v)
        {
            switch (v.Id)
            {
                case Resource.Id.abouthelp_but:
                    var intent = new Intent(this, typeof(AboutHelpActivity));
                    StartActivity(intent);
                    break;
                case Resource.Id.ivTitleLeft:
                    Finish();
                    break;
                // The token is nulled in the config before saving, so SplashActivity, which
                // restores a token only when the key holds a non-null value, finds nothing to
                // restore on the next start.
                case Resource.Id.out_but:
                    IxbeNorManager.Instance.OutLogin();
                    MemberManager.Instance.Info = null;
                    ConfigHelper.Instance.ConfInfo["Token"] = null;
                    ConfigHelper.Instance.SaveConfig();

                    var intent1 = new Intent(Application.Context, typeof (MainActivity));
                    intent1.PutExtra("Login", false);
                    // NewTask is needed because the activity is started from the application
                    // context rather than from an activity.
                    intent1.AddFlags(ActivityFlags.NewTask);
                    Application.Context.StartActivity(intent1);
                    break;
            }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.set);
            var _titlebar = FindViewById<CustomTitleBar>(Resource.Id.titleBar);
            _titlebar.SetLeftOnClickListener(this);
            _titlebar.SetRightOnClickListener(this);
            _out_but = FindViewById<Button>(Resource.Id.out_but);
            _out_but.SetOnClickListener(this);

            FindViewById<LinearLayout>(Resource.Id.abouthelp_but).SetOnClickListener(this);

            // Without a token there is no session to end, so the logout button is removed; Gone,
            // unlike Invisible, also frees its space in the layout.
            if (string.IsNullOrEmpty(IxbeNorManager.Instance.Token))
            {
                _out_but.Visibility = ViewStates.Gone;
            }
        }
    }
}
