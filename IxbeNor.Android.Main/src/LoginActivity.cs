/*
 * Android login screen. OnCreate loads the layout, finds the username and password fields, creates
 * a progress dialog and routes every click through OnClick, which picks an action by view id. The
 * login button shows the dialog and runs Login on a background task. Login calls the shared
 * manager and, on success, closes this screen and starts MainActivity; an exception is shown as a
 * toast. Two other ids open server pages in BrowserActivity.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Support.Design.Widget;
using IxbeNor.App.Core;
using IxbeNor.App.Core.Definition;
using Android.Content;
using IxbeNor.App.Core.Models;
using System;
using IxbeNor.Android.Main.MyView;

namespace IxbeNor.Android.Main
{
    [Activity(Label = "LoginActivity")]
    public class LoginActivity : Activity, View.IOnClickListener
    {

        /// <summary>
        /// Both fields are TextInputLayouts; their text is read through the inner EditText.
        /// </summary>
        private TextInputLayout userName, passWord;
        private CustomProgressDialog _cpdialog;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.Login);

            userName = FindViewById<TextInputLayout>(Resource.Id.textInput_userName);
            passWord = FindViewById<TextInputLayout>(Resource.Id.textInput_password);

            _cpdialog = new CustomProgressDialog(this, 10000);
            var tv_register = FindViewById<TextView>(Resource.Id.tv_login_forget);
            tv_register.SetOnClickListener(this);

            userName.EditText.FocusChange += (s, e) =>
            {
                if (e.HasFocus) {
                }
            };

            passWord.EditText.TextChanged += (s, e) =>
            {
                // The error appears only above 20 characters, so 20 is accepted and 21 is flagged.
                // It is only a message and does not stop OnClick from logging in.
                if (passWord.EditText.Text.Length > 20) {
                    passWord.ErrorEnabled = true;
                    passWord.Error = "密码不能大于20位";
                }
                else {
                    passWord.ErrorEnabled = false;
                }
            };

            var btn_login = FindViewById<Button>(Resource.Id.btn_login_login);
            btn_login.SetOnClickListener(this);
            CustomTitleBar title = FindViewById<CustomTitleBar>(Resource.Id.customTitleBar_login);
            // Both title bar listeners lead to OnClick, which handles the ids ivTitleLeft and
            // tvTitleRight.
            title.SetLeftOnClickListener(this);
            title.SetRightOnClickListener(this);
        }

        public void OnClick(View v)
        {
            switch (v.Id) {
                case Resource.Id.btn_login_login:
                    {
                        _cpdialog.Show("登录中…");
                        // Login runs on a thread-pool task, so its UI work must go through
                        // RunOnUiThread.
                        var task = new System.Threading.Tasks.Task(() => Login());
                        task.Start();
                        break;
                    }
                case Resource.Id.ivTitleLeft:
                    {
                        Finish();
                        break;
                    }
                case Resource.Id.tvTitleRight:
                    {
                        // The relative Register path is resolved against the manager's ServerUri
                        // with System.Uri, then converted to an Android Uri for the intent data.
                        var uri = global::Android.Net.Uri.Parse(new Uri(IxbeNorManager.Instance.ServerUri, ServerUriPath.Register).AbsoluteUri);
                       
                        var intent = new Intent(this, typeof(BrowserActivity));
                        intent.SetData(uri);
                        intent.AddFlags(ActivityFlags.NewTask);
                        this.StartActivity(intent);
                    }
                    break;
                case Resource.Id.tv_login_forget:
                    {
                        var uri = global::Android.Net.Uri.Parse(new Uri(IxbeNorManager.Instance.ServerUri, ServerUriPath.Retrieve).AbsoluteUri);
                        var intent = new Intent(this, typeof(BrowserActivity));
                        intent.SetData(uri);
                        intent.AddFlags(ActivityFlags.NewTask);
                        this.StartActivity(intent);
                        break;
                    }
            }

        }

        public void Login()
        {
            try {
                // The third argument is always passed as an empty string.
                if (IxbeNorManager.Instance.Login(userName.EditText.Text, passWord.EditText.Text, "")) {
                    RunOnUiThread(() =>
                     {
                         _cpdialog.Hide();
                         Toast.MakeText(Application.Context, "登陆成功", ToastLength.Short).Show();
                         this.Finish();
                     });
                    // This runs on the background thread and starts the activity from the
                    // application context. That context is not an activity, so NewTask is
                    // required.
                    var intent = new Intent(Application.Context, typeof(MainActivity));
                    intent.PutExtra("Login", true);
                    intent.AddFlags(ActivityFlags.NewTask);
                    Application.Context.StartActivity(intent);
                }
            }
            catch (Exception ex) {
                // Any exception from the manager call or the activity start lands here. Its
                // message is shown as a short toast after the dialog is hidden.
                RunOnUiThread(() =>
                {
                    _cpdialog.Hide();
                    Toast.MakeText(Application.Context, ex.Message, ToastLength.Short).Show();
                });
            }

        }
    }
}
