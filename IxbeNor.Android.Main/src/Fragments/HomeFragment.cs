/*
 * Shows the app's home page in a WebView with a JavaScript bridge and limits where that WebView
 * navigates. OnActivityCreated configures the WebView, installs HomeWebClient, registers
 * WebAPPInterface as "app" and calls Init, which expires the server host's cookies and loads the
 * home URL. HomeWebClient lets only the first http or https URL, and repeats of it, load in place.
 * It sends any other http or https URL to BrowserActivity. The bridge methods answer the page from
 * the member, server, QQ and task singletons.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using IxbeNor.App.Core;
using IxbeNor.App.Core.Definition;
using IxbeNor.App.ToolCore;
using IxbeNor.App.ToolCore.D3.Tencent;
using IxbeNor.App.ToolCore.Models;
using Environment = System.Environment;
using Int32 = System.Int32;
using String = System.String;
using Uri = Android.Net.Uri;
using WebView = Android.Webkit.WebView;

namespace IxbeNor.Android.Main.Fragments
{
    public class HomeFragment : Fragment, View.IOnClickListener
    {
        private WebView webView;
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.home, container, false);
            return view;
        }
        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            // Found through the Activity, so the fragment's layout has to be attached before this
            // call.
            webView = Activity.FindViewById<WebView>(Resource.Id.webview);
            WebSettings webSettings = webView.Settings;
            webSettings.JavaScriptEnabled = true;//支持js
            webSettings.JavaScriptCanOpenWindowsAutomatically = true;
            webSettings.DomStorageEnabled = true;

            // MixedContentMode is only available from API 21.
            if ((int)global::Android.OS.Build.VERSION.SdkInt >= 21)
            {
                webSettings.MixedContentMode = MixedContentHandling.CompatibilityMode;
            }
            // Installed before the first LoadUrl, so the very first page load is already recorded
            // by HomeWebClient.
            HomeWebClient mWebViewClient = new HomeWebClient();
            webView.SetWebViewClient(mWebViewClient);

            // Scripts on the page call these methods through window.app.
            webView.AddJavascriptInterface(new WebAPPInterface(Activity), "app");

            Init();
        }
        public void Init()
        {
            CleanQQCookies(IxbeNorManager.Instance.ServerUri.Host);
            // A loaded member gets the home URL through GetAuthJumpUrl, and otherwise the plain
            // home URL is loaded.
            if (MemberManager.Instance.Info != null)
            {
                webView.LoadUrl(IxbeNorManager.Instance.GetAuthJumpUrl(IxbeNorManager.Instance.GetServerUrl(ServerUriPath.AppHome)));
            }
            else
            {
                webView.LoadUrl(IxbeNorManager.Instance.GetServerUrl(ServerUriPath.AppHome));
            }
        }
        public void OnClick(View v)
        {
            switch (v.Id)
            {
            }
        }

        public void CleanQQCookies(string domain)
        {
            // remove cookies
            string currentCookie = CookieManager.Instance.GetCookie(domain);
            // Read before session cookies are removed, so the string still holds their names.
            CookieManager.Instance.SetAcceptCookie(true);
            CookieManager.Instance.SetAcceptThirdPartyCookies(webView, true);
            CookieManager.Instance.RemoveSessionCookie();
            // With no stored cookies there is nothing to expire, and the flush is skipped as well.
            if (string.IsNullOrWhiteSpace(currentCookie))
                return;
            var dicCookies = currentCookie.Split(';');

            foreach (var cookie in dicCookies)
            {
                var dic = cookie.Split('=');
                if (dic.Length > 1)
                {
                    // An empty value with a past expiry makes the cookie manager delete the
                    // cookie. For "sid=x; lang=en" both "sid" and " lang" are expired, and pieces
                    // without "=" are skipped.
                    CookieManager.Instance.SetCookie(domain, dic[0] + "=; Expires=Wed, 31 Dec 2000 23:59:59 GMT");
                }
            }

            // Persisted with Flush from API 21, and through CookieSyncManager on older versions.
            if ((int)Build.VERSION.SdkInt >= 21)
            {
                CookieManager.Instance.Flush();
            }
            else
            {
                CookieSyncManager.CreateInstance(Activity.ApplicationContext);
                CookieSyncManager.Instance.Sync();
            }
        }
        private class WebAPPInterface : Java.Lang.Object
        {
            global::Android.App.Activity _activity;
            public WebAPPInterface(Activity activity)
            {
                _activity = activity;
            }
            [Java.Interop.Export("ShowToast")]
            [JavascriptInterface]
            public void ShowToast(String Message)
            {
                Toast.MakeText(_activity.ApplicationContext, Message, ToastLength.Short).Show();
            }
            [Java.Interop.Export("GetLoginHomeUrl")]
            [JavascriptInterface]
            public String GetLoginHomeUrl()
            {
                // Stays empty when no member info is loaded or when building the URL throws.
                string url = "";
                try
                {
                    if (MemberManager.Instance.Info != null)
                    {
                        url = IxbeNorManager.Instance.GetAuthJumpUrl(IxbeNorManager.Instance.GetServerUrl(ServerUriPath.AppHome));
                    }
                }
                catch (Exception)
                { }

                return url;
            }
            [Java.Interop.Export("ReloadInfo")]
            [JavascriptInterface]
            public void ReloadInfo()
            {
                MemberManager.Instance.LoadInfo();
            }
            [Java.Interop.Export("ExeActTask")]
            [JavascriptInterface]
            public string ExeActTask(int actid, int flowid)
            {
                try
                {
                    // IsLogin must equal the string "1". Otherwise a JSON error with code 501 is
                    // returned without fetching any task parameters.
                    if (QQHelper.Instance.IsLogin != "1")
                        return "{\"code\":501,\"msg\":\"未登录QQ，分享失败！\"}";
                    List<TaskParameter> taskList = IxbeNorToolManager.Instance.GetActivityTaskParameter(actid, flowid);

                    return IxbeNorToolManager.Instance.BeginTask(taskList, null, null);
                }
                catch (Exception ex)
                {
                    // JsonConvert.ToString quotes and escapes the message, so the reply stays
                    // valid JSON whatever the exception text holds.
                    return "{\"code\":500,\"msg\":" + Newtonsoft.Json.JsonConvert.ToString("参与失败：" + ex.Message) + "}";
                }
            }

            [Java.Interop.Export("OpenWind")]
            [JavascriptInterface]
            public void OpenWind(string url, int h = 800, int w = 1000)
            {
                // The page's URL becomes the intent data, so BrowserActivity opens it as a
                // separate screen.
                Intent intent = new Intent(_activity, typeof(BrowserActivity));
                Uri content_url = Uri.Parse(url);
                intent.SetData(content_url);
                _activity.StartActivity(intent);
            }

            [Java.Interop.Export("GetVersion")]
            [JavascriptInterface]
            public string GetVersion()
            {
                // A VersionName of 1.2 is returned to the page as a-1.2.
                string versionName = "a-" + _activity.ApplicationContext.PackageManager.GetPackageInfo(_activity.ApplicationContext.PackageName, 0).VersionName;
                return versionName;
            }
        }

        private class HomeWebClient : WebViewClient
        {
            /// <summary>
            /// Static, so the recorded URL is shared by every HomeWebClient and stays set for the
            /// life of the process, even when the fragment is recreated.
            /// </summary>
            public static string firsturl = string.Empty;
            [Obsolete]
            public override bool ShouldOverrideUrlLoading(WebView view, string url)
            {
                var result = view.GetHitTestResult();
                // System.Uri is used only to read the scheme, which is compared against lowercase
                // http and https.
                var uri = new System.Uri(url);
                if (uri.Scheme.Equals("http") || uri.Scheme.Equals("https"))
                {
                    Log.Debug("加载url：", url);
                    if (string.IsNullOrEmpty(firsturl) || firsturl == url)
                    {
                        firsturl = url;
                    }
                    else
                    {
                        Intent intent = new Intent(view.Context, typeof(BrowserActivity));
                        Uri content_url = Uri.Parse(url);
                        intent.SetData(content_url);
                        view.Context.StartActivity(intent);
                        return true;
                    }
                }
                else
                {
                    // Any other scheme is consumed without anything being loaded.
                    return true;
                }

                // Reached only for the recorded URL, which leaves the load to the default
                // handling.
                return base.ShouldOverrideUrlLoading(view, url);
            }
        }
    }
}
