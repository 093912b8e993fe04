/*
 * Hosts the app's main screen: a drawer with the member's profile, a bottom navigation bar
 * switching between cached page fragments, and a toolbar. It also handles incoming links and
 * extras. Web links and custom-scheme links are routed to BrowserActivity. QQ sign-in callbacks
 * write tokens into the shared WebView cookie store and into ConfigHelper. OnCreate shows the
 * "home" fragment before it replays a launch link, because later handlers look fragments up in
 * mainfdic. A single background task polls for member notifications every 30 seconds, and drawer
 * views stay null until the drawer is first opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Support.V4.View;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Telephony;
using Android.Views;
using Android.Webkit;
using Android.Widget;

using IxbeNor.App.Core;
using IxbeNor.App.Core.Definition;
using IxbeNor.App.Core.Models;
using IxbeNor.App.ToolCore.D3.Tencent;
using IxbeNor.Android.Main.Fragments;
using Com.Tencent.Tauth;
using Newtonsoft.Json;
using Org.Json;

namespace IxbeNor.Android.Main
{
    // IntentFilterAttribute 为 HTTP/HTTPS 链接启动程序添加 Intent 支持
    [IntentFilter(new string[] { Intent.ActionView },
                  DataSchemes = new string[] { "http", "https", "ixbenor" },
                  Categories = new string[] { Intent.CategoryDefault, Intent.CategoryBrowsable })]
    [Activity(
         Label = "@string/app_name",
         Theme = "@style/AppTheme",
         LaunchMode = LaunchMode.SingleTask
     )]
    public partial class MainActivity : AppCompatActivity, BottomNavigationView.IOnNavigationItemSelectedListener, NavigationView.IOnNavigationItemSelectedListener, View.IOnClickListener, IUiListener, DrawerLayout.IDrawerListener
    {
        // Used both for opening and closing the side drawer and as the root in which the drawer's
        // member views are looked up.
        private DrawerLayout _drawerLayout;
        // The drawer member views below stay null until OnDrawerOpened binds them on the first
        // open. InitMember and OnResume test _memberavatar for null before they touch any of them.
        private ImageView _memberavatar;
        private TextView _membername;
        private TextView _membercoin;
        private TextView _vipicon;
        private TextView _msgicon;
        // Red-dot view next to the message icon. CheckNotify's dialog buttons show or hide it.
        private TextView _msgdoticon;
        private Tencent mtencent;
        private const String app_id = "YOUR_QQ_APP_ID";
        // Time of the first Back press. A second press within two seconds of it closes the
        // activity, and null means no press is pending.
        private DateTime? lastBackKeyDownTime;
        // The notification polling task. InitMember creates and starts it only while this field is
        // null, so at most one poller runs per activity instance.
        private Task _notifytask;
        // Cached notification list. CheckNotify fetches it again when it is still null or when the
        // server reports new messages.
        private List<MemberNotify> _notifys;
        // Page fragments already added to the page_content container, keyed by "home",
        // "taskmarket", "itasktree" or "d3user". MainShow hides and shows these entries instead of
        // creating new fragments, and OnNewIntent reads "home" and "d3user" from here.
        private Dictionary<String,global::Android.App.Fragment> mainfdic=new Dictionary<String, global::Android.App.Fragment>();

        // Wires the toolbar, both navigation views and the drawer listener to this activity, then
        // shows the home page. It replays a launch link and asks for missing runtime permissions,
        // and finally checks for updates and loads the member panel in the background.
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_main);
            var toolbar = FindViewById<CustomTitleBar>(Resource.Id.toolbar);
            toolbar.SetLeftOnClickListener(this);
            toolbar.SetRightOnClickListener(this);
            var bottom_navigation = FindViewById<BottomNavigationView>(Resource.Id.bottom_navigation);
            bottom_navigation.SetOnNavigationItemSelectedListener(this);
            var nav_view = FindViewById<NavigationView>(Resource.Id.nav_view);
            nav_view.SetNavigationItemSelectedListener(this);
            _drawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
            _drawerLayout.AddDrawerListener(this);

            // Must run before the launch intent is replayed, so that the "home" entry exists in
            // mainfdic for the handlers that read it.
            MainShow("home");
            // A singleTask activity receives later links through OnNewIntent, but the link that
            // first starts it arrives only here, so it is passed through the same handler.
            if (!String.IsNullOrWhiteSpace(Intent.Scheme)) OnNewIntent(Intent);

            //申请权限
            var permissionlist = new List<string>();
            // Only permissions still denied are collected, so the system prompt lists just the
            // missing ones.
            if (ContextCompat.CheckSelfPermission(this, global::Android.Manifest.Permission.WriteExternalStorage) == Permission.Denied)//判断是否使用过系统提示
            {
                permissionlist.Add(global::Android.Manifest.Permission.WriteExternalStorage);
            }
            if (ContextCompat.CheckSelfPermission(this, global::Android.Manifest.Permission.ReadPhoneState) == Permission.Denied)//判断是否使用过系统提示
            {
                permissionlist.Add(global::Android.Manifest.Permission.ReadPhoneState);
            }
            if (permissionlist.Count > 0)
            {
                // Request code 1 is the value OnRequestPermissionsResult checks for.
                ActivityCompat.RequestPermissions(this, permissionlist.ToArray(), 1);//有权限没有通过，需要申请
            }


            var ath = new AutoUpDataHelper(this);
            // The update check and the member-info test run off the UI thread. InitMember is
            // posted back to the UI thread because it touches views.
            Task.Run(() =>
            {
                if (ath.IsNeedUpData())
                {
                    ath.ShowUpdataInfo();
                }
                if (MemberManager.Instance.Info != null)
                {
                    RunOnUiThread(InitMember);
                }
            });

            var tm = (TelephonyManager)GetSystemService(TelephonyService);
        }
        // Walks the permissions and grantResults arrays in parallel by index and shows a warning
        // toast for each requested permission the user refused. Other request codes are ignored.
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            if (requestCode == 1)
            {
                for (int i = 0; i < permissions.Length; i++)
                {
                    switch (permissions[i])
                    {
                        case global::Android.Manifest.Permission.WriteExternalStorage:
                            if (grantResults[i] == Permission.Denied)//权限拒绝
                            {
                                Toast.MakeText(ApplicationContext, "手机外部读写权限"+ global::Android.Manifest.Permission.WriteExternalStorage+"获取失败，将会影响软件的部分功能！", ToastLength.Short).Show();
                            }
                            break;
                        case global::Android.Manifest.Permission.ReadPhoneState:
                            if (grantResults[i] == Permission.Denied)//权限拒绝
                            {
                                Toast.MakeText(ApplicationContext, "手机状态读取权限" + global::Android.Manifest.Permission.ReadPhoneState + "获取失败，将会影响软件的部分功能！", ToastLength.Short).Show();
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
        }
        // Passes the result to the Tencent SDK only for these two request codes, so that results
        // from other activities started by this one are not swallowed. The base handler is always
        // called afterwards.
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)//需回调
        {
            if (requestCode == 11101 || requestCode == 10102)//不加这个判断影响其他onActivityResult的执行
            {
                Tencent.OnActivityResultData(requestCode, (int)resultCode, data, this);//不可少
            }
            base.OnActivityResult(requestCode, resultCode, data);
        }
        // Routes an incoming intent. Links with a scheme are either handled as QQ authorization
        // callbacks or opened in BrowserActivity. Intents without a scheme carry cookie-login
        // results, a post-login refresh request, or else trigger a full reset of the page
        // fragments.
        protected override void OnNewIntent(Intent intent)
        {
            if (!String.IsNullOrWhiteSpace(intent.Scheme))
            {
                // DataString is expected to be a full absolute URI whenever a scheme is present; a
                // malformed one makes System.Uri throw here, outside any try block.
                var uri = new System.Uri(intent.DataString);
                switch (intent.Scheme)
                {
                    case "http":
                    case "https":
                        // Only the two ptlogin2 hosts get special handling. Every other http(s)
                        // link falls to the else branch and opens in BrowserActivity without
                        // extras.
                        if (uri.Host == "ptlogin2.qq.com" || uri.Host == "ssl.ptlogin2.qq.com")
                        {//qq电脑管家和qq游戏作为第三方登陆时的跳转处理方法
                            // A "pt_3rd_aid=" parameter marks an authorization callback. Any other
                            // ptlogin2 link is passed on to the browser with type 1.
                            if (uri.AbsoluteUri.IndexOf("pt_3rd_aid=") > -1)
                            {//授权
                                try
                                {
                                    // Authorization needs a signed-in main QQ account whose Uin
                                    // appears in the callback URL. Both checks throw, and the
                                    // catch below turns the exception message into a toast.
                                    if (QQHelper.Instance.IsLogin == "1")
                                    {
                                        if (uri.AbsoluteUri.IndexOf(QQHelper.Instance.Uin) > -1)
                                        {
                                            QQHelper.Instance.SetLinkAuth(intent.DataString);
                                            var cookiemanager = CookieManager.Instance;
                                            cookiemanager.SetAcceptCookie(true);
                                            // The three login branches in this method all repeat
                                            // this block and the Xinyue block below, so a change
                                            // must be made in all three places.
                                            if (QQHelper.Instance.GuanjiaIsLogin)
                                            {
                                                RunOnUiThread(() => {
                                                    Toast.MakeText(ApplicationContext, "电脑管家登陆成功", ToastLength.Short).Show();
                                                });

                                                // Writes the token into this account's entry in
                                                // ConfigHelper and saves only when the stored
                                                // "GJCookies" value is missing or differs, which
                                                // avoids a save on every callback.
                                                if (!((Dictionary<string, object>)ConfigHelper.Instance.ConfInfo[QQHelper.Instance.Uin]).ContainsKey("GJCookies") || ((Dictionary<string, object>)ConfigHelper.Instance.ConfInfo[QQHelper.Instance.Uin])["GJCookies"].ToString() != QQHelper.Instance.GuanjiaToken)
                                                {
                                                    ((Dictionary<string, object>)ConfigHelper.Instance.ConfInfo[QQHelper.Instance.Uin])["GJCookies"] = QQHelper.Instance.GuanjiaToken;
                                                    ConfigHelper.Instance.SaveConfig();
                                                }

                                                // The token is split on '+': part 0 becomes the
                                                // openid cookie and part 1 the second cookie value.
                                                // A token without a '+' makes Cookies[1] throw, and
                                                // the catch reports that as a toast.
                                                var Cookies = QQHelper.Instance.GuanjiaToken.Split('+');
                                                cookiemanager.SetCookie("https://guanjia.qq.com/", "__qc__openid=" + Cookies[0]);
                                                cookiemanager.SetCookie("https://guanjia.qq.com/", "__qc__k=TC_MK=" + Cookies[1]);
                                            }
                                            if (QQHelper.Instance.XinyueIsLogin)
                                            {
                                                RunOnUiThread(() => {
                                                    Toast.MakeText(ApplicationContext, "心悦登陆成功", ToastLength.Short).Show();
                                                });

                                                // The same store-if-changed rule as for "GJCookies",
                                                // applied under the "XYCookies" key.
                                                if (!((Dictionary<string, object>)ConfigHelper.Instance.ConfInfo[QQHelper.Instance.Uin]).ContainsKey("XYCookies") || ((Dictionary<string, object>)ConfigHelper.Instance.ConfInfo[QQHelper.Instance.Uin])["XYCookies"].ToString() != QQHelper.Instance.XinyueToken)
                                                {
                                                    ((Dictionary<string, object>)ConfigHelper.Instance.ConfInfo[QQHelper.Instance.Uin])["XYCookies"] = QQHelper.Instance.XinyueToken;
                                                    ConfigHelper.Instance.SaveConfig();
                                                }

                                                // Part 0 and part 1 of the '+'-split token are set
                                                // as openid and access_token on both act.game.qq.com
                                                // and xinyue.qq.com, next to fixed acctype and appid
                                                // cookies, so pages on either host see the same
                                                // login.
                                                var Cookies = QQHelper.Instance.XinyueToken.Split('+');
                                                cookiemanager.SetCookie("https://act.game.qq.com/", "acctype=qc");
                                                cookiemanager.SetCookie("https://act.game.qq.com/", "openid=" + Cookies[0]);
                                                cookiemanager.SetCookie("https://act.game.qq.com/", "access_token=" + Cookies[1]);
                                                cookiemanager.SetCookie("https://act.game.qq.com/", "appid=YOUR_XINYUE_APP_ID");
                                                cookiemanager.SetCookie("https://xinyue.qq.com/", "acctype=qc");
                                                cookiemanager.SetCookie("https://xinyue.qq.com/", "openid=" + Cookies[0]);
                                                cookiemanager.SetCookie("https://xinyue.qq.com/", "access_token=" + Cookies[1]);
                                                cookiemanager.SetCookie("https://xinyue.qq.com/", "appid=YOUR_XINYUE_APP_ID");
                                            }


                                            // From API 21 on, CookieManager.Flush writes the
                                            // cookies to persistent storage. Older versions need
                                            // CookieSyncManager to be created and synced instead.
                                            if ((int)global::Android.OS.Build.VERSION.SdkInt >= 21)//5.0以上处理跨进程的webview内存同步方法
                                            {
                                                cookiemanager.Flush();
                                            }
                                            else
                                            {
                                                CookieSyncManager.CreateInstance(ApplicationContext);
                                                CookieSyncManager.Instance.Sync();
                                            }
                                            // The d3user page is refreshed only if it has already
                                            // been created. A page created later starts from the
                                            // new state anyway.
                                            if (mainfdic.ContainsKey("d3user"))
                                            {
                                                var df = (D3UserAndSettingFragment)mainfdic["d3user"];
                                                df.InitAuthStatu();
                                            }
                                        }
                                        else
                                        {
                                            throw new Exception("授权账号与主账号不一致！！！");
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception("QQ主账号未登录！！！");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    RunOnUiThread(() => {
                                        Toast.MakeText(ApplicationContext, "错误：" + ex.Message, ToastLength.Short).Show();
                                    });
                                }

                            }
                            else
                            {//普通跳转
                                // Non-authorization ptlogin2 links are marked with extra "type" =
                                // 1 for BrowserActivity.
                                var dfdata = global::Android.Net.Uri.Parse(intent.DataString);
                                var intent2 = new Intent(ApplicationContext, typeof(BrowserActivity));
                                intent2.PutExtra("type", 1);
                                intent2.SetData(dfdata);
                                // Start the activity
                                StartActivity(intent2);
                            }
                        }
                        else
                        {
                            var data = global::Android.Net.Uri.Parse(intent.DataString);
                            var intent2 = new Intent(this, typeof(BrowserActivity));
                            intent2.SetData(data);
                            // Start the activity
                            StartActivity(intent2);
                        }
                        break;
                    case "ixbenor":
                        var url = uri.Host;
                        switch (url)
                        {
                            case "prize":
                                url = uri.AbsolutePath;
                                switch (url)
                                {
                                    case "/form":
                                        url = IxbeNorManager.Instance.GetAuthJumpUrl(IxbeNorManager.Instance.GetServerUrl(ServerUriPath.AppHomePrize) + uri.Query);
                                        var data = global::Android.Net.Uri.Parse(url);
                                        var intent2 = new Intent(this, typeof(BrowserActivity));
                                        intent2.SetData(data);
                                        StartActivity(intent2);
                                        break;
                                }
                                break;
                        }
                        break;
                }
            }
            else
            {//跳转处理
                // Cookie results come back only when the "Key" extra equals
                // BrowserActivity.IntentKey. "Type" 1 applies the cookie alone, and "Type" 2 also
                // passes the "aid" extra.
                if (intent.HasExtra("Type") && intent.HasExtra("Cookies") && intent.GetStringExtra("Key") == BrowserActivity.IntentKey)
                {
                    var type = intent.Extras.GetInt("Type");
                    var cookie = intent.Extras.GetString("Cookies");
                    switch (type)
                    {
                        case 1:
                            // Runs on a worker thread, so every toast in this block is posted
                            // through RunOnUiThread.
                            Task.Run(() => {
                                try
                                {
                                    if (QQHelper.Instance.IsLogin != "1")
                                    {
                                        RunOnUiThread(() => {
                                            Toast.MakeText(ApplicationContext, "请先登陆QQ账户！", ToastLength.Short).Show();
                                        });
                                        return;
                                    }

                                    // The cookie is applied to QQHelper first, because the
                                    // GuanjiaIsLogin, XinyueIsLogin and token values read below
                                    // come from it.
                                    QQHelper.Instance.SetLoginCookieAuth(cookie);

                                    // Unlike the link branch above, this branch refreshes the
                                    // d3user page before it writes any WebView cookies.
                                    if (mainfdic.ContainsKey("d3user"))
                                    {
                                        var df = (D3UserAndSettingFragment)mainfdic["d3user"];
                                        df.InitAuthStatu();
                                    }

                                    var cookiemanager = CookieManager.Instance;
                                    cookiemanager.SetAcceptCookie(true);
                                    if (QQHelper.Instance.GuanjiaIsLogin)
                                    {
                                        RunOnUiThread(() => {
                                            Toast.MakeText(ApplicationContext, "电脑管家登陆成功", ToastLength.Short).Show();
                                        });

                                        if (!((Dictionary<string, object>)ConfigHelper.Instance.ConfInfo[QQHelper.Instance.Uin]).ContainsKey("GJCookies") || ((Dictionary<string, object>)ConfigHelper.Instance.ConfInfo[QQHelper.Instance.Uin])["GJCookies"].ToString() != QQHelper.Instance.GuanjiaToken)
                                        {
                                            ((Dictionary<string, object>)ConfigHelper.Instance.ConfInfo[QQHelper.Instance.Uin])["GJCookies"] = QQHelper.Instance.GuanjiaToken;
                                            ConfigHelper.Instance.SaveConfig();
                                        }

                                        string[] Cookies = QQHelper.Instance.GuanjiaToken.Split('+');
                                        cookiemanager.SetCookie("https://guanjia.qq.com/", "__qc__openid=" + Cookies[0]);
                                        cookiemanager.SetCookie("https://guanjia.qq.com/", "__qc__k=TC_MK=" + Cookies[1]);
                                    }
                                    if (QQHelper.Instance.XinyueIsLogin)
                                    {
                                        RunOnUiThread(() => {
                                            Toast.MakeText(ApplicationContext, "心悦登陆成功", ToastLength.Short).Show();
                                        });
                                        if (!((Dictionary<string, object>)ConfigHelper.Instance.ConfInfo[QQHelper.Instance.Uin]).ContainsKey("XYCookies") || ((Dictionary<string, object>)ConfigHelper.Instance.ConfInfo[QQHelper.Instance.Uin])["XYCookies"].ToString() != QQHelper.Instance.XinyueToken)
                                        {
                                            ((Dictionary<string, object>)ConfigHelper.Instance.ConfInfo[QQHelper.Instance.Uin])["XYCookies"] = QQHelper.Instance.XinyueToken;
                                            ConfigHelper.Instance.SaveConfig();
                                        }

                                        var Cookies = QQHelper.Instance.XinyueToken.Split('+');
                                        cookiemanager.SetCookie("https://act.game.qq.com/", "acctype=qc");
                                        cookiemanager.SetCookie("https://act.game.qq.com/", "openid=" + Cookies[0]);
                                        cookiemanager.SetCookie("https://act.game.qq.com/", "access_token=" + Cookies[1]);
                                        cookiemanager.SetCookie("https://act.game.qq.com/", "appid=YOUR_XINYUE_APP_ID");
                                        cookiemanager.SetCookie("https://xinyue.qq.com/", "acctype=qc");
                                        cookiemanager.SetCookie("https://xinyue.qq.com/", "openid=" + Cookies[0]);
                                        cookiemanager.SetCookie("https://xinyue.qq.com/", "access_token=" + Cookies[1]);
                                        cookiemanager.SetCookie("https://xinyue.qq.com/", "appid=YOUR_XINYUE_APP_ID");
                                    }


                                    if ((int)global::Android.OS.Build.VERSION.SdkInt >= 21)//5.0以上处理跨进程的webview内存同步方法
                                    {
                                        cookiemanager.Flush();
                                    }
                                    else
                                    {
                                        CookieSyncManager.CreateInstance(ApplicationContext);
                                        CookieSyncManager.Instance.Sync();
                                    }

                                }
                                catch (Exception ex)
                                {
                                    RunOnUiThread(() => {
                                        Toast.MakeText(ApplicationContext, "错误：" + ex.Message, ToastLength.Short).Show();
                                    });
                                }
                            });
                            break;
                        case 2:
                            // Read on the calling thread before Task.Run, because the lambda only
                            // captures the string.
                            var aid = intent.Extras.GetString("aid");
                            Task.Run(() => {
                                try
                                {
                                    if (QQHelper.Instance.IsLogin != "1")
                                    {
                                        RunOnUiThread(() => {
                                            Toast.MakeText(ApplicationContext, "请先登陆QQ账户！", ToastLength.Short).Show();
                                        });
                                        return;
                                    }

                                    // Same flow as type 1, except that the extra "aid" value is
                                    // passed to SetLoginCookieAuth.
                                    QQHelper.Instance.SetLoginCookieAuth(cookie, aid);

                                    if (mainfdic.ContainsKey("d3user"))
                                    {
                                        var df = (D3UserAndSettingFragment)mainfdic["d3user"];
                                        df.InitAuthStatu();
                                    }
                                    var cookiemanager = CookieManager.Instance;
                                    cookiemanager.SetAcceptCookie(true);
                                    if (QQHelper.Instance.GuanjiaIsLogin)
                                    {
                                        RunOnUiThread(() => {
                                            Toast.MakeText(ApplicationContext, "电脑管家登陆成功", ToastLength.Short).Show();
                                        });
                                        if (!((Dictionary<string, object>)ConfigHelper.Instance.ConfInfo[QQHelper.Instance.Uin]).ContainsKey("GJCookies") || ((Dictionary<string, object>)ConfigHelper.Instance.ConfInfo[QQHelper.Instance.Uin])["GJCookies"].ToString() != QQHelper.Instance.GuanjiaToken)
                                        {
                                            ((Dictionary<string, object>)ConfigHelper.Instance.ConfInfo[QQHelper.Instance.Uin])["GJCookies"] = QQHelper.Instance.GuanjiaToken;
                                            ConfigHelper.Instance.SaveConfig();
                                        }

                                        string[] Cookies = QQHelper.Instance.GuanjiaToken.Split('+');
                                        cookiemanager.SetCookie("https://guanjia.qq.com/", "__qc__openid=" + Cookies[0]);
                                        cookiemanager.SetCookie("https://guanjia.qq.com/", "__qc__k=TC_MK=" + Cookies[1]);
                                    }
                                    if (QQHelper.Instance.XinyueIsLogin)
                                    {
                                        RunOnUiThread(() => {
                                            Toast.MakeText(ApplicationContext, "心悦登陆成功", ToastLength.Short).Show();
                                        });
                                        if (!((Dictionary<string, object>)ConfigHelper.Instance.ConfInfo[QQHelper.Instance.Uin]).ContainsKey("XYCookies") || ((Dictionary<string, object>)ConfigHelper.Instance.ConfInfo[QQHelper.Instance.Uin])["XYCookies"].ToString() != QQHelper.Instance.XinyueToken)
                                        {
                                            ((Dictionary<string, object>)ConfigHelper.Instance.ConfInfo[QQHelper.Instance.Uin])["XYCookies"] = QQHelper.Instance.XinyueToken;
                                            ConfigHelper.Instance.SaveConfig();
                                        }

                                        var Cookies = QQHelper.Instance.XinyueToken.Split('+');
                                        cookiemanager.SetCookie("https://act.game.qq.com/", "acctype=qc");
                                        cookiemanager.SetCookie("https://act.game.qq.com/", "openid=" + Cookies[0]);
                                        cookiemanager.SetCookie("https://act.game.qq.com/", "access_token=" + Cookies[1]);
                                        cookiemanager.SetCookie("https://act.game.qq.com/", "appid=YOUR_XINYUE_APP_ID");
                                        cookiemanager.SetCookie("https://xinyue.qq.com/", "acctype=qc");
                                        cookiemanager.SetCookie("https://xinyue.qq.com/", "openid=" + Cookies[0]);
                                        cookiemanager.SetCookie("https://xinyue.qq.com/", "access_token=" + Cookies[1]);
                                        cookiemanager.SetCookie("https://xinyue.qq.com/", "appid=YOUR_XINYUE_APP_ID");
                                    }


                                    if ((int)global::Android.OS.Build.VERSION.SdkInt >= 21)//5.0以上处理跨进程的webview内存同步方法
                                    {
                                        cookiemanager.Flush();
                                    }
                                    else
                                    {
                                        CookieSyncManager.CreateInstance(ApplicationContext);
                                        CookieSyncManager.Instance.Sync();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    RunOnUiThread(() => {
                                        Toast.MakeText(ApplicationContext, "错误：" + ex.Message, ToastLength.Short).Show();
                                    });
                                }
                            });
                            break;
                    }
                }
                else if (intent.GetBooleanExtra("Login", false))
                {
                    try
                    {
                        MemberManager.Instance.LoadInfo();
                        InitMember();
                        ConfigHelper.Instance.ConfInfo["Token"] = IxbeNorManager.Instance.Token;
                        ConfigHelper.Instance.SaveConfig();
                        (mainfdic["home"] as HomeFragment).Init();
                    }
                    catch (Exception ex)
                    {
                        RunOnUiThread(() => {
                            Toast.MakeText(ApplicationContext, "错误：" + ex.Message, ToastLength.Short).Show();
                        });
                    }
                }
                else
                {
                    // Any other intent without a scheme refreshes the member panel. It then
                    // removes every cached page fragment and rebuilds the home page from scratch.
                    InitMember();

                    foreach (var item in mainfdic)
                    {
                        FragmentManager.BeginTransaction().Remove(item.Value).Commit();
                    }
                    // Clearing the cache makes MainShow create new fragment instances instead of
                    // reusing the removed ones.
                    mainfdic.Clear();
                    MainShow("home");
                }
            }
        }

        // Starts the notification poller if it is not running yet, then fills the drawer with the
        // member's name, coins, VIP badge and avatar, or with placeholders when nobody is logged
        // in. If the drawer has never been opened it returns right after starting the poller.
        public void InitMember()
        {
            if (_notifytask == null)
            {
                // The poller loops until the activity is destroyed. It checks notifications only
                // while a member is logged in, sleeps 30 seconds between rounds, and swallows
                // errors so one failed check does not end the loop.
                _notifytask = new Task(() => {
                    while (!IsDestroyed)
                    {
                        if (MemberManager.Instance.Info != null)
                        {
                            try
                            {
                                CheckNotify();
                            }
                            catch (Exception)
                            {
                            }
                        }
                        Java.Lang.Thread.Sleep(30 * 1000);
                    }
                });
                _notifytask.Start();
            }

            if (_memberavatar == null)
            {
                return;
            }

            if (MemberManager.Instance.Info != null)
            {
                _membername.Text = MemberManager.Instance.Info.Nickname;
                _membercoin.Text = MemberManager.Instance.Info.Coin.ToString() + " " + GetString(Resource.String.mbcoinname);
                // The VIP badge is visible only while the expiry time lies in the future. A null
                // expiry or a past expiry hides it.
                if (MemberManager.Instance.Info.Vipexptime != null && MemberManager.Instance.Info.Vipexptime > DateTime.Now)
                {
                    _vipicon.Visibility = ViewStates.Visible;
                }
                else
                {
                    _vipicon.Visibility = ViewStates.Gone;
                }
                if (!String.IsNullOrWhiteSpace(MemberManager.Instance.Info.Avatar))
                {
                    // Cached avatar bytes are decoded right away. Otherwise they are downloaded in
                    // the background and decoded once loaded, and a load error shows a toast
                    // instead.
                    if (MemberManager.Instance.AvatarBytes != null)
                    {
                        RunOnUiThread(() => {
                            _memberavatar.SetImageBitmap(BitmapFactory.DecodeByteArray(MemberManager.Instance.AvatarBytes, 0, MemberManager.Instance.AvatarBytes.Length));
                        });
                    }
                    else
                    {
                        Task.Run(() =>{
                            try
                            {
                                MemberManager.Instance.LoadAvatar();
                                RunOnUiThread(() => {
                                    _memberavatar.SetImageBitmap(BitmapFactory.DecodeByteArray(MemberManager.Instance.AvatarBytes, 0, MemberManager.Instance.AvatarBytes.Length));
                                });
                            }
                            catch (Exception ex)
                            {
                                RunOnUiThread(() => {
                                    Toast.MakeText(ApplicationContext, "用户头像加载错误：" + ex.Message, ToastLength.Short).Show();
                                });
                            }
                        });
                    }
                }
            }
            else
            {
                _membername.Text = "点击头像登陆";
                _membercoin.Text = "-- " + GetString(Resource.String.mbcoinname);
                _memberavatar.SetImageDrawable(GetDrawable(Resource.Mipmap.icon_member));
                _vipicon.Visibility = ViewStates.Gone;
            }
        }

        // Asks the server whether new messages exist and refreshes the cached list on the first
        // call or when there are new ones. When there are new messages it shows a dialog that
        // either opens the message screen or leaves the red dot showing. Errors are reported as a
        // toast.
        public void CheckNotify()
        {
            try
            {
                var hasnewmsg = MemberManager.Instance.GetNotifyStutas();
                // The non-short-circuit '|' evaluates both sides. The result is the same as '||'
                // here, since both operands are plain values.
                if (_notifys == null | hasnewmsg)
                {
                    _notifys = MemberManager.Instance.GetNotifys();
                }
                if (hasnewmsg)
                {
                    // This method is called from the polling thread, so the dialog is built and
                    // shown on the UI thread.
                    new Task(() => {
                        this.RunOnUiThread(() => {
                            global::Android.App.AlertDialog.Builder alert = new global::Android.App.AlertDialog.Builder(this);
                            alert.SetTitle("提醒");
                            alert.SetMessage("您有新的消息！！！");
                            alert.SetPositiveButton("查看", (senderAlert, args) => {
                                if (_msgdoticon != null)
                                {
                                    _msgdoticon.Visibility = ViewStates.Gone;
                                }
                                OpenMsgActivity();
                            });
                            alert.SetNeutralButton("忽略", (senderAlert, args) => {
                                if (_msgdoticon != null)
                                {
                                    // The dialog is built only when hasnewmsg is true, so choosing
                                    // "Ignore" always shows the red dot.
                                    if (hasnewmsg)
                                    {
                                        _msgdoticon.Visibility = ViewStates.Visible;
                                    }
                                    else
                                    {
                                        _msgdoticon.Visibility = ViewStates.Gone;
                                    }
                                }
                            });
                            alert.Show();
                        }
                        );
                    }).Start();
                }
            }
            catch (Exception ex)
            {
                RunOnUiThread(() => {
                    Toast.MakeText(ApplicationContext, ex.Message, ToastLength.Short).Show();
                });
            }
        }
        // Handles both the bottom navigation bar and the drawer menu. Bottom tabs return true to
        // become selected and false when no member is logged in, so the tab does not switch.
        // Drawer entries start another activity and fall through to return false; if no member is
        // logged in they show a toast and return true.
        public bool OnNavigationItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.navigation_home:
                    MainShow("home");
                    return true;
                case Resource.Id.navigation_taskmarket:             //任务市场
                    if (MemberManager.Instance.Info == null)
                    {
                        Toast.MakeText(ApplicationContext, "请先登录！", ToastLength.Short).Show();
                        return false;
                    }
                    MainShow("taskmarket");
                    return true;
                case Resource.Id.navigation_itasktree:            //认证任务树
                    if (MemberManager.Instance.Info == null)
                    {
                        Toast.MakeText(ApplicationContext, "请先登录！", ToastLength.Short).Show();
                        return false;
                    }
                    MainShow("itasktree");
                    return true;
                case Resource.Id.navigation_d3user:            //D3用户
                    if (MemberManager.Instance.Info == null)
                    {
                        Toast.MakeText(ApplicationContext, "请先登录！", ToastLength.Short).Show();
                        return false;
                    }
                    MainShow("d3user");
                    return true;
                case Resource.Id.menu_vipcenter:            //vip特权中心		
                    if (MemberManager.Instance.Info == null)
                    {
                        Toast.MakeText(ApplicationContext, "请先登录！", ToastLength.Short).Show();
                        return true;
                    }
                    var innintentvip = new Intent(this, typeof(VIPCenterActivity));
                    StartActivity(innintentvip);
                    break;
                case Resource.Id.menu_voucher:              //礼券中心
                    if (MemberManager.Instance.Info == null)
                    {
                        Toast.MakeText(ApplicationContext, "请先登录！", ToastLength.Short).Show();
                        return true;
                    }
                    var innintentvoucher = new Intent(this, typeof(VoucherCenterActivity));
                    StartActivity(innintentvoucher);
                    break;
                case Resource.Id.menu_suggest:              //意见建议
                    if (MemberManager.Instance.Info == null)
                    {
                        Toast.MakeText(ApplicationContext, "请先登录！", ToastLength.Short).Show();
                        return true;
                    }
                    var url = IxbeNorManager.Instance.GetAuthJumpUrl(IxbeNorManager.Instance.GetServerUrl(ServerUriPath.AppSuggest));
                    var intent = new Intent(this, typeof(BrowserActivity));
                    var data = global::Android.Net.Uri.Parse(url);
                    intent.SetData(data);
                    StartActivity(intent);
                    break;
                case Resource.Id.menu_setting:              //设置
                    var intent2 = new Intent(this, typeof(SetActivity));
                    StartActivity(intent2);
                    break;
            }
            return false;
        }

        #region 元素加载
        // Makes the named page the only visible fragment, creating it and adding it to mainfdic on
        // first use. Names other than the four known pages leave the screen unchanged.
        public void MainShow(String fname)
        {
            if (mainfdic.ContainsKey(fname))
            {
                // If the page is already visible, no transaction is run; OnHiddenChanged(false) is
                // called directly so the fragment can refresh itself, for example when its tab is
                // tapped again.
                if (mainfdic[fname].IsVisible)
                {
                    mainfdic[fname].OnHiddenChanged(false);
                    return;
                }
                foreach (var item in mainfdic)
                {
                    if (item.Key != fname && item.Value.IsVisible)
                    {
                        FragmentManager.BeginTransaction().Hide(item.Value).Commit();
                    }
                }
                FragmentManager.BeginTransaction().Show(mainfdic[fname]).Commit();
            }
            else
            {
                global::Android.App.Fragment fragment = null;
                switch (fname)
                {
                    case "home":
                        fragment = new HomeFragment();
                        break;
                    case "taskmarket":
                        fragment = new TreeListFragment();
                        break;
                    case "itasktree":
                        fragment = new ITreeListFragment();
                        break;
                    case "d3user":
                        fragment = new D3UserAndSettingFragment();
                        break;
                }
                if (fragment != null)
                {
                    FragmentManager.BeginTransaction().Add(Resource.Id.page_content, fragment).Commit();
                    mainfdic.Add(fname, fragment);

                    // The new fragment's add has only been committed, not executed, so it is not
                    // visible yet and this loop hides only the page that was showing before.
                    foreach (var item in mainfdic)
                    {
                        if (item.Value.IsVisible)
                        {
                            FragmentManager.BeginTransaction().Hide(item.Value).Commit();
                        }
                    }
                    FragmentManager.BeginTransaction().Show(fragment).Commit();
                }
            }
        }
        #endregion

        // Receives clicks from the toolbar's left and right parts and from the drawer's member and
        // message views. Tapping the avatar or name opens the login screen only while no member is
        // logged in.
        public void OnClick(View v)
        {
            switch (v.Id)
            {
                case Resource.Id.toolbar_iv_msg:
                case Resource.Id.toolbar_iv_msgdot:
                    OpenMsgActivity();
                    break;

                case Resource.Id.memberavatar:
                case Resource.Id.membername:
                    if (MemberManager.Instance.Info == null)
                    {
                        var innintent = new Intent(this, typeof(LoginActivity));
                        StartActivity(innintent);
                        return;
                    }
                    break;
                case Resource.Id.ivTitleLeft:
                    _drawerLayout.OpenDrawer(GravityCompat.Start);
                    break;
            }
        }

        // Opens the notification list, or shows a login toast when no member is logged in.
        public void OpenMsgActivity()
        {
            if (MemberManager.Instance.Info == null)
            {
                Toast.MakeText(ApplicationContext, "请先登录！", ToastLength.Short).Show();
                return;
            }
            var innintent = new Intent(this, typeof(NotifyActivity));
            StartActivity(innintent);
        }

        public void OnCancel()
        {
            Toast.MakeText(ApplicationContext, "QQ取消了授权", ToastLength.Short).Show();
        }

        // Casts the SDK response to a JSONObject and reads the access token, expiry and openid.
        // org.json's GetString throws if one of these keys is missing.
        public void OnComplete(Java.Lang.Object p0)
        {
            JSONObject jsonObj = (JSONObject)p0;
            var AccessToken = jsonObj.GetString("access_token");
            var ExpiresIn = jsonObj.GetString("expires_in");
            var Openid = jsonObj.GetString("openid");
        }

        public void OnError(UiError p0)
        {
            Toast.MakeText(ApplicationContext, $"QQ授权出错：{p0.ErrorCode}-- {p0.ErrorDetail}", ToastLength.Short).Show();
        }

        public void OnDrawerClosed(View drawerView)
        {
        }

        // Drawer views are looked up on the first open and then kept in fields. After that, every
        // open refreshes the member panel while someone is logged in.
        public void OnDrawerOpened(View drawerView)
        {
            if (_memberavatar == null)
            {
                _memberavatar = _drawerLayout.FindViewById<ImageView>(Resource.Id.memberavatar);
                _memberavatar.SetOnClickListener(this);
                _membername = _drawerLayout.FindViewById<TextView>(Resource.Id.membername);
                _membername.SetOnClickListener(this);
                _membercoin = _drawerLayout.FindViewById<TextView>(Resource.Id.membercoin);
                _vipicon = _drawerLayout.FindViewById<TextView>(Resource.Id.member_iv_vip);
                _msgicon = _drawerLayout.FindViewById<TextView>(Resource.Id.toolbar_iv_msg);
                _msgicon.SetOnClickListener(this);
                _msgdoticon = _drawerLayout.FindViewById<TextView>(Resource.Id.toolbar_iv_msgdot);
                _msgdoticon.SetOnClickListener(this);
            }
            if (MemberManager.Instance.Info != null)
            {
                InitMember();
            }
        }

        public void OnDrawerSlide(View drawerView, float slideOffset)
        {
        }

        public void OnDrawerStateChanged(int newState)
        {
        }

        // Back first closes an open drawer. Otherwise the first press shows a hint and stores the
        // time, and a second press within two seconds finishes the activity. For example, presses
        // at 0 s and 1.5 s exit, while presses at 0 s and 3 s show the hint again and restart the
        // window.
        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back)
            {
                if (_drawerLayout.IsDrawerOpen(GravityCompat.Start))
                {
                    _drawerLayout.CloseDrawer((int)GravityFlags.Left);
                    return true;
                }
                else
                {
                    if (!lastBackKeyDownTime.HasValue || (DateTime.Now - lastBackKeyDownTime.Value) > new TimeSpan(0, 0, 2))
                    {
                        Toast.MakeText(ApplicationContext, "再按一次退出程序", ToastLength.Short).Show();
                        lastBackKeyDownTime = DateTime.Now;
                    }
                    else
                    {
                        Finish();
                    }
                    return true;
                }
            }
            return base.OnKeyDown(keyCode, e);
        }

        // When the activity returns to the foreground, it refreshes the name, coin count and VIP
        // badge from the current member info, provided the drawer views are bound. The avatar is
        // not reloaded here.
        protected override void OnResume()
        {
            base.OnResume();
            if (_memberavatar != null && MemberManager.Instance.Info != null)
            {
                _membername.Text = MemberManager.Instance.Info.Nickname;
                _membercoin.Text = MemberManager.Instance.Info.Coin.ToString() + " " + GetString(Resource.String.mbcoinname);
                if (MemberManager.Instance.Info.Vipexptime != null && MemberManager.Instance.Info.Vipexptime > DateTime.Now)
                {
                    _vipicon.Visibility = ViewStates.Visible;
                }
                else
                {
                    _vipicon.Visibility = ViewStates.Gone;
                }
            }
        }
    }
}
