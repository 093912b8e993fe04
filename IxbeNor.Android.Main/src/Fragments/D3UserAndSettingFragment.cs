/*
 * Shows and changes third-party account state: the user logs into QQ with an account number and
 * password, then opens authorization pages for two apps. Button clicks are routed through OnClick.
 * The login runs on a thread-pool task and, once it returns, refreshes the status labels through
 * InitAuthStatu, which works from either thread because it posts its view writes to the UI thread.
 * Login state is read from QQHelper.Instance, and per-account settings live in ConfigHelper's
 * ConfInfo, keyed by the account's Uin.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using IxbeNor.Android.Main.MyView;
using IxbeNor.App.ToolCore.D3.Tencent;
using Newtonsoft.Json.Linq;

namespace IxbeNor.Android.Main.Fragments
{
    /// <summary>
    /// 第三方用户：QQ账户登陆，电脑管家与心悦的授权
    /// </summary>
    public class D3UserAndSettingFragment : Fragment, View.IOnClickListener
    {
        /// <summary>
        /// Status labels for the QQ account and the two app authorizations; InitAuthStatu rewrites
        /// all three together.
        /// </summary>
        private TextView _qqstatu;
        private TextView _gjstatu;
        private TextView _xystatu;
        private EditText _qquin;
        private EditText _qqpassword;
        private CustomProgressDialog _cpdialog;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_d3user, container, false);
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            _qqstatu = View.FindViewById<TextView>(Resource.Id.d3user_qq_statu);
            _gjstatu = View.FindViewById<TextView>(Resource.Id.d3user_gj_statu);
            _xystatu = View.FindViewById<TextView>(Resource.Id.d3user_xy_statu);
            _qquin = View.FindViewById<EditText>(Resource.Id.d3user_qq_uin);
            _qqpassword = View.FindViewById<EditText>(Resource.Id.d3user_qq_password);
            View.FindViewById<Button>(Resource.Id.d3user_qq_login).SetOnClickListener(this);
            View.FindViewById<Button>(Resource.Id.d3user_gj_auth).SetOnClickListener(this);
            View.FindViewById<Button>(Resource.Id.d3user_xy_auth).SetOnClickListener(this);

            // Created once here, shown by the login click and hidden by Login on both its success
            // and failure paths.
            _cpdialog = new CustomProgressDialog(Activity, 10000);

            // Runs on the UI thread here, so the labels show the state left by any earlier login
            // as soon as the view exists.
            InitAuthStatu();
        }

        public void OnClick(View v)
        {
            switch (v.Id)
            {
                case Resource.Id.d3user_qq_login:
                    // The texts are read on the UI thread before the task starts, so the worker
                    // never touches the EditTexts.
                    var uin = _qquin.Text;
                    var password = _qqpassword.Text;
                    _cpdialog.Show("登录中…");
                    // The login call blocks, so it runs on a pool thread, and the dialog stays up
                    // until Login hides it.
                    Task.Run(() => Login(uin, password));
                    break;
                case Resource.Id.d3user_gj_auth:
                    Authorize(QQHelper.GuanjiaAppId);
                    break;
                case Resource.Id.d3user_xy_auth:
                    Authorize(QQHelper.XinyueAppId);
                    break;
            }
        }

        /// <summary>
        /// QQ账户登陆（工作线程）
        /// </summary>
        private void Login(string uin, string password)
        {
            try
            {
                // If this throws, the status refresh is skipped and the exception's message is
                // shown in the toast instead.
                QQHelper.Instance.Login(uin, password);
                // Runs before the toast, so the labels and the account's config entry are updated
                // as soon as the login call returns.
                InitAuthStatu();
                Activity.RunOnUiThread(() =>
                {
                    _cpdialog.Hide();
                    Toast.MakeText(Activity.ApplicationContext, "QQ登陆成功", ToastLength.Short).Show();
                });
            }
            catch (Exception ex)
            {
                Activity.RunOnUiThread(() =>
                {
                    _cpdialog.Hide();
                    Toast.MakeText(Activity.ApplicationContext, ex.Message, ToastLength.Short).Show();
                });
            }
        }

        /// <summary>
        /// 以QQ登陆模式打开该应用的授权页面，结束后由 MainActivity 取得授权
        /// </summary>
        private void Authorize(string aid)
        {
            // IsLogin is a string, and only the value "1" counts as logged in, here and in
            // InitAuthStatu.
            if (QQHelper.Instance.IsLogin != "1")
            {
                Toast.MakeText(Activity.ApplicationContext, "请先登陆QQ账户！", ToastLength.Short).Show();
                return;
            }
            var intent = new Intent(Activity, typeof(BrowserActivity));
            // The browser gets the login mode, the app id and, as its data, the OAuth URL built
            // for that id.
            intent.PutExtra("type", (int)BrowserActivity.BrowersType.QQLogin);
            intent.PutExtra("aid", aid);
            intent.SetData(global::Android.Net.Uri.Parse(QQHelper.Instance.GetOAuthUrl(aid)));
            StartActivity(intent);
        }

        /// <summary>
        /// 准备QQ账号的本地配置并显示授权状态（可在工作线程调用）
        /// </summary>
        public void InitAuthStatu()
        {
            var qq = QQHelper.Instance;
            if (qq.IsLogin == "1")
            {
                // A logged-in account always ends up with a Dictionary entry. A missing entry gets
                // an empty one, and a JObject, as left when the config was read from JSON, is
                // converted so later code can use it as a dictionary. An entry already of another
                // type is left as it is.
                if (!ConfigHelper.Instance.ConfInfo.ContainsKey(qq.Uin))
                {
                    ConfigHelper.Instance.ConfInfo[qq.Uin] = new Dictionary<string, object>();
                }
                else if (ConfigHelper.Instance.ConfInfo[qq.Uin].GetType() == typeof(JObject))
                {
                    ConfigHelper.Instance.ConfInfo[qq.Uin] = ((JObject)ConfigHelper.Instance.ConfInfo[qq.Uin]).ToObject<Dictionary<string, object>>();
                }
            }
            // The labels are views, so they are written on the UI thread even when this runs on
            // the login worker.
            Activity.RunOnUiThread(() =>
            {
                _qqstatu.Text = "QQ账户：" + (qq.IsLogin == "1" ? qq.Uin : "未登录");
                _gjstatu.Text = "电脑管家：" + (qq.GuanjiaIsLogin ? "已授权" : "未授权");
                _xystatu.Text = "心悦：" + (qq.XinyueIsLogin ? "已授权" : "未授权");
            });
        }
    }
}
