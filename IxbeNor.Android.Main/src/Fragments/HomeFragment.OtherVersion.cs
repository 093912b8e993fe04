/*
 * Hosts the app's home page in a WebView and gives the page a native bridge. OnActivityCreated
 * configures the WebView, registers WebAPPInterface as the JavaScript object "app" and calls Init.
 * Init first expires the cookies held for the server host, then loads the home URL, passing it
 * through GetAuthJumpUrl when member info is loaded. The bridge methods answer the page from the
 * same member, server, QQ and task singletons that Init uses.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Interop;
using IxbeNor.App.Core;
using IxbeNor.App.Core.Definition;
using Newtonsoft.Json;
using IxbeNor.App.ToolCore;
using IxbeNor.App.ToolCore.Models;
using Exception = System.Exception;
using IxbeNor.App.ToolCore.D3.Tencent;

namespace IxbeNor.Android.Main.Fragments
{
    public class HomeFragment : Fragment, View.IOnClickListener
    {
        //webview
        private global::Android.Webkit.WebView webView;

        /// <summary>
        /// 配置只能在OnCreat中配置
        /// </summary>
        /// <param name="savedInstanceState"></param>
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            //初始化View组件
            var view = inflater.Inflate(Resource.Layout.Home, container, false);

            return view;
        }


        /// <summary>
        /// 生命周期：在Fragment的View加载完成时调用
        /// </summary>
        /// <param name="savedInstanceState"></param>
        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            // The WebView is looked up through the Activity, so the fragment's layout must already
            // be attached when this runs.
            webView = Activity.FindViewById<global::Android.Webkit.WebView>(Resource.Id.homewebview);
            webView.Settings.JavaScriptEnabled = true;//如果访问的页面中要与Javascript交互，则webview必须设置支持Javascript
            //支持js打开window.open
            webView.Settings.JavaScriptCanOpenWindowsAutomatically = true;
            //支持本地存储
            webView.Settings.DomStorageEnabled = true;
            // MixedContentMode exists only from API 21, so older versions keep their default
            // handling.
            if ((int)global::Android.OS.Build.VERSION.SdkInt >= 21)
                webView.Settings.MixedContentMode = global::Android.Webkit.MixedContentHandling.CompatibilityMode;
            // A plain WebViewClient makes clicked links load inside this WebView instead of
            // handing them to an external browser.
            webView.SetWebViewClient(new global::Android.Webkit.WebViewClient());
            //注册方法
            webView.AddJavascriptInterface(new WebAPPInterface(this.Activity), "app");
            Init();
        }
        public void Init()
        {
            //清除cookie
            CleanQQCookies(IxbeNorManager.Instance.ServerUri.Host);
            // With member info loaded, the home URL is wrapped by GetAuthJumpUrl. Otherwise it is
            // loaded unchanged.
            if (MemberManager.Instance.Info != null)
            {
                webView.LoadUrl(IxbeNorManager.Instance.GetAuthJumpUrl(IxbeNorManager.Instance.GetServerUrl(ServerUriPath.AppHome)));

            }
            else
            {
                webView.LoadUrl(IxbeNorManager.Instance.GetServerUrl(ServerUriPath.AppHome));
            }
        }

        /// <summary>
        /// 处理控件事件
        /// </summary>
        /// <param name="v"></param>
        public void OnClick(View v)
        {
            var id = v.Id;

        }
        //js调用原生 注入方法

        private class WebAPPInterface : Java.Lang.Object
        {
           

            /// <summary>
            /// The host activity, used for toasts, intents and the package lookup.
            /// </summary>
            Activity _activity;
            public WebAPPInterface(Activity activity)
            {
                _activity = activity;
            }
            [Export("ShowToast")]
            [global::Android.Webkit.JavascriptInterface]
            public void ShowToast(string Message)
            {
                Toast.MakeText(_activity.ApplicationContext, Message, ToastLength.Short).Show();
            }
            //获取后台首页地址
            [Export("GetLoginHomeUrl")]
            [global::Android.Webkit.JavascriptInterface]
            public string GetLoginHomeUrl()
            {
                // Empty is returned when no member info is loaded or when building the URL throws,
                // so the page always gets a string.
                string homeUrl = "";
                try
                {
                    if (MemberManager.Instance.Info != null)
                    {

                        homeUrl = IxbeNorManager.Instance.GetAuthJumpUrl(IxbeNorManager.Instance.GetServerUrl(ServerUriPath.AppHome));

                    }
                }
                catch (Exception ex)
                {

                }
                return homeUrl;
            }
            /// <summary>
            /// 重新加载用户信息
            /// </summary>
            [Export("ReloadInfo")]
            [global::Android.Webkit.JavascriptInterface]
            public void ReloadInfo()
            {
                MemberManager.Instance.LoadInfo();
            }

            /// <summary>
            /// 执行活动任务
            /// </summary>
            /// <param name="actid"></param>
            /// <param name="flowid"></param>
            [Export("ExeActTask")]
            [global::Android.Webkit.JavascriptInterface]
            public string ExeActTask(int actid,int flowid)
            {
                try
                {
                    // The result is JSON text: code 501 when QQ is not logged in, code 500 with
                    // the exception message when any step throws, and otherwise whatever BeginTask
                    // returns for the activity's task parameters.
                    if (QQHelper.Instance.IsLogin != "1")
                    {
                        return "{\"code\":501,\"msg\":\"未登录QQ，分享失败！\"}";
                    }
                    var param = IxbeNorToolManager.Instance.GetActivityTaskParameter(actid, flowid);
                    return IxbeNorToolManager.Instance.BeginTask(param, null);
                }
                catch (Exception ex)
                {
                    // JsonConvert.ToString quotes and escapes the text, so a message such as a"b
                    // still yields valid JSON: {"code":500,"msg":"参与失败：a\"b"}.
                    return "{\"code\":500,\"msg\":" + JsonConvert.ToString("参与失败：" + ex.Message) + "}";
                }
            }
            /// <summary>
            /// 开启内置浏览器
            /// </summary>
            /// <param name="url"></param>
            /// <param name="h"></param>
            /// <param name="w"></param>
            /// <returns></returns>
            [Export("OpenWind")]
            [global::Android.Webkit.JavascriptInterface]
            public void OpenWind(string url,int h=800,int w=1000)
            {
                // The URL becomes the intent's data, and BrowserActivity opens it as a new screen.
                var intent = new Intent(_activity, typeof(BrowserActivity));
                var uri = global::Android.Net.Uri.Parse(url);
                intent.SetData(uri);
                _activity.StartActivity(intent);
            }
            /// <summary>
            /// 获取客户端版本
            /// </summary>
            /// <returns></returns>
            [Export("GetVersion")]
            [global::Android.Webkit.JavascriptInterface]
            public  string GetVersion()
            {
               // A VersionName of 1.2 is returned as a-1.2.
               string  version = "a-" + _activity.ApplicationContext.PackageManager.GetPackageInfo(_activity.ApplicationContext.PackageName, 0).VersionName;
                return version;
            }

        }

        /// <summary>
        /// 清除cookie
        /// </summary>
        /// <param name="domain"></param>
        public void CleanQQCookies(string domain)
        {
            // The cookie string is read before session cookies are removed, so it still lists
            // those names too. Accepting cookies, including third-party ones for this WebView, is
            // switched on before anything is cleared.
            string cookiestring = global::Android.Webkit.CookieManager.Instance.GetCookie(domain);
            global::Android.Webkit.CookieManager.Instance.SetAcceptCookie(true);
            global::Android.Webkit.CookieManager.Instance.SetAcceptThirdPartyCookies(webView, true);
            global::Android.Webkit.CookieManager.Instance.RemoveSessionCookie();
            //设置cookie
            if (string.IsNullOrWhiteSpace(cookiestring)) return;
            // When nothing was stored, the method returns after removing session cookies and skips
            // the flush. Otherwise each name=value piece is overwritten with an empty value and an
            // expiry that has already passed, so the cookie manager drops it. For "sid=x; lang=en"
            // the names "sid" and " lang" are expired, and a piece without "=" is skipped.
            var cookies = cookiestring.Split(';');
            foreach (var cookie in cookies)
            {
                var cookiepair = cookie.Split('=');
                if (cookiepair.Length > 1)
                {
                    global::Android.Webkit.CookieManager.Instance.SetCookie(domain, cookiepair[0] + "=" + "; Expires=Wed, 31 Dec 2000 23:59:59 GMT");
                }
            }
            // The changes are written to storage with Flush from API 21 on, and through
            // CookieSyncManager on older versions.
            if ((int)global::Android.OS.Build.VERSION.SdkInt >= 21)
                global::Android.Webkit.CookieManager.Instance.Flush();
            else
            {
                global::Android.Webkit.CookieSyncManager.CreateInstance(this.Activity.ApplicationContext);
                global::Android.Webkit.CookieSyncManager.Instance.Sync();
            }
        }

    }
}
