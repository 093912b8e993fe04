/*
 * In-app browser that loads the URL passed as intent data into a WebView, in one of two modes
 * chosen by the int "type" extra. Normal mode keeps http/https navigation inside the WebView and
 * swallows other schemes. Login mode expires QQ cookies first, falls back to a default login page,
 * and when the page flow reaches one of two finish URLs reads the cookies and starts MainActivity
 * with them. A chrome client drives the progress bar for both modes. Downloads the page triggers
 * are confirmed in a dialog and then fetched by DownLoadHelper, with progress shown on the
 * notification channel created in OnCreate.
 */
using Android.App;
using Android.Webkit;
using Android.Widget;
using Android.OS;
using Android.Views;
using System;
using System.Linq;
using Android.Graphics;
using System.Threading.Tasks;
using System.IO;
using Java.IO;
using Android.Content;
using IxbeNor.Http;
using System.Net.NetworkInformation;

namespace IxbeNor.Android.Main
{
    [Activity(Label = "BrowserActivity")]
    public class BrowserActivity : Activity, global::Android.Views.View.IOnClickListener, IDownloadListener
    {
        /// <summary>
        /// The values match the int "type" extra. Any other number casts to an unnamed value, so
        /// neither case of the client switch runs and the WebView keeps its default client.
        /// </summary>
        public enum BrowersType
        {
            Normal=0,
            QQLogin=1
        }

        private WebView _webView;
        /// <summary>
        /// This stays empty unless the intent data has an http or https scheme. Login mode then
        /// falls back to QQloginurl, while Normal mode loads the empty string.
        /// </summary>
        string _browersurl="";
        string _aid = "";
        private BrowersType _browerstype;
        private global::Android.Widget.ProgressBar _progressbar;
        /// <summary>
        /// Start page for login mode when the intent carries no http(s) URL.
        /// </summary>
        private const string QQloginurl = "https://ui.ptlogin2.qq.com/cgi-bin/login?style=9&appid=YOUR_QQ_APP_ID&daid=5&low_login=0&s_url=https%3A%2F%2Fimgcache.qq.com%2Fqv%2Ffile%2Fqq%2Flogin.loginProxy_1.x.x.html";
        /// <summary>
        /// Channel id shared by CreateNotificationChannel (API 26+) and the download notification
        /// builder.
        /// </summary>
        private const string CHANNEL_ID = "downch";
        /// <summary>Known only inside this process: MainActivity takes QQ login cookies only from an intent that carries it.</summary>
        internal static readonly string IntentKey = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Only the right title icon closes the browser. The left side is registered in OnCreate
        /// but has no case here.
        /// </summary>
        public void OnClick(View v)
        {
            var id = v.Id;
            switch (id)
            {
                case Resource.Id.ivTitleRight:
                    Finish();
                    break;
            }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            CreateNotificationChannel();
            SetContentView(Resource.Layout.layout_webbrowser);

            _webView = FindViewById<WebView>(Resource.Id.webView);
            _progressbar = FindViewById<global::Android.Widget.ProgressBar>(Resource.Id.responseProgress);

            var qtb_titlebar = FindViewById<CustomTitleBar>(Resource.Id.qtb_titlebar);
            qtb_titlebar.SetLeftOnClickListener(this);
            qtb_titlebar.SetRightOnClickListener(this);

            // A missing "type" extra defaults to 0, which is Normal. "aid" may be null; it is
            // forwarded only in login mode.
            if (Intent != null)
            {
                var type = Intent.GetIntExtra("type", 0);
                _aid = Intent.GetStringExtra("aid");
                _browerstype = (BrowserActivity.BrowersType)type;
            }

            // Intent.Scheme is set only when the intent has data. new Uri throws if DataString is
            // not an absolute URI, and a non-http(s) scheme leaves _browersurl empty.
            if (!string.IsNullOrWhiteSpace(Intent.Scheme))
            {
                var uri = new Uri(Intent.DataString);
                if (uri.Scheme.Equals("http") || uri.Scheme.Equals("https"))
                {
                    this._browersurl = uri.AbsoluteUri;
                }

            }

            var settings = _webView.Settings;
            settings.JavaScriptEnabled = true;
            settings.JavaScriptCanOpenWindowsAutomatically = true;
            settings.DomStorageEnabled = true;
            settings.UseWideViewPort = true;
            settings.LoadWithOverviewMode = true;
            // MixedContentMode exists from API 21, so older versions skip it.
            if ((int)Build.VERSION.SdkInt >= 21)
            {
                settings.MixedContentMode = MixedContentHandling.AlwaysAllow;
            }

            switch (_browerstype)
            {
                case BrowersType.Normal:
                    var normalclient = new NormalWebClient();
                    _webView.SetWebViewClient(normalclient);
                    break;
                case BrowersType.QQLogin:

                    var client = new QQloginWebClient();
                    client.aid = _aid;
                    _webView.SetWebViewClient(client);

                    if (string.IsNullOrWhiteSpace(_browersurl))
                    {
                        _browersurl = QQloginurl;
                    }

                    // The listed domains are expired before the login page loads, so the login
                    // flow starts without a previous QQ session.
                    CleanQQCookies("graph.qq.com");
                    CleanQQCookies(".qq.com");
                    CleanQQCookies(".ptlogin2.qq.com");
                    CleanQQCookies(".game.qq.com");
                    break;
            }
            _webView.SetWebChromeClient(new NormalWebChromeClient(this._progressbar));

            // Pages that start a file download call back into OnDownloadStart below.
            _webView.SetDownloadListener(this);

            _webView.LoadUrl(_browersurl);
        }

        /// <summary>
        /// Enables cookies (including third-party cookies for this WebView) and removes all session
        /// cookies, not only this domain's. Then each "name=value" entry visible for the domain is
        /// rewritten with an empty value and a past expiry. For example, "a=1; b=2" becomes two
        /// writes, "a=" and " b=" (the second keeps its leading space). Entries without '=' are
        /// skipped, and an empty cookie string returns before the loop.
        /// </summary>
        public void CleanQQCookies(string domain)
        {
            var oldcookie = CookieManager.Instance.GetCookie(domain);
            CookieManager.Instance.SetAcceptCookie(true);
            CookieManager.Instance.SetAcceptThirdPartyCookies(_webView, true);
            CookieManager.Instance.RemoveSessionCookie();
            if (string.IsNullOrWhiteSpace(oldcookie))
            {
                return;
            }

            var oldcookies = oldcookie.Split(';');
            foreach (var item in oldcookies)
            {
                var cookievalue = item.Split('=');
                if (cookievalue.Length > 1)
                {
                    CookieManager.Instance.SetCookie(domain, cookievalue[0] + "=; Expires=Wed, 31 Dec 2000 23:59:59 GMT");
                }
            }
            // On API 21+ Flush writes the changes to storage. Older versions need
            // CookieSyncManager, which must be created before its Instance is used.
            if ((int)Build.VERSION.SdkInt >= 21)
            {
                CookieManager.Instance.Flush();
            }
            else
            {
                CookieSyncManager.CreateInstance(ApplicationContext);
                CookieSyncManager.Instance.Sync();
            }
        }

        /// <summary>
        /// Notification channels exist only from API 26. Calling this again in each OnCreate with
        /// the same id and values leaves the existing channel unchanged.
        /// </summary>
        private void CreateNotificationChannel()
        {
            if ((int)Build.VERSION.SdkInt < 26)
            {
                return;
            }

            var name = "下载消息通道";
            var description = "";
            var channel = new NotificationChannel(CHANNEL_ID, name, NotificationImportance.Default)
            {
                Description = description
            };
            var notificationManager = (NotificationManager)GetSystemService(Context.NotificationService);
            notificationManager.CreateNotificationChannel(channel);
        }

        private class NormalWebChromeClient : WebChromeClient
        {
            private readonly global::Android.Widget.ProgressBar _mprogressbar;

            public NormalWebChromeClient(global::Android.Widget.ProgressBar progressbar)
            {
                this._mprogressbar = progressbar;
            }

            /// <summary>
            /// The bar becomes visible as soon as progress is above 0, takes each new value, and
            /// hides again at 100, which marks a finished load.
            /// </summary>
            public override void OnProgressChanged(WebView view, int newProgress)
            {
                base.OnProgressChanged(view, newProgress);
                if (_mprogressbar != null)
                {
                    if (newProgress > 0)
                    {
                        _mprogressbar.Visibility = ViewStates.Visible;
                    }

                    _mprogressbar.SetProgress(newProgress, true);
                    if (newProgress == 100)
                    {
                        _mprogressbar.Visibility = ViewStates.Invisible;
                    }
                }
            }
        }

        private class NormalWebClient : WebViewClient
        {
            /// <summary>
            /// Returning true consumes the navigation and false lets the WebView load it. An
            /// http(s) URL with a null hit-test result is loaded directly and consumed. Other
            /// http(s) URLs fall through to the base, which returns false. Any other scheme is
            /// consumed, so it opens nothing.
            /// </summary>
            [Obsolete]
            public override bool ShouldOverrideUrlLoading(WebView view, string url)
            {
                // Return true to break, false to continue
                var result = view.GetHitTestResult();
                var uri = new Uri(url);
                if (uri.Scheme.Equals("http") || uri.Scheme.Equals("https"))
                {
                    if (result == null)
                    {
                        view.LoadUrl(url);
                        return true;
                    }
                }
                else
                {
                    return true;
                }

                return base.ShouldOverrideUrlLoading(view, url);

            }
        }

        /// <summary>
        /// OnCreate sets aid before installing this client; it is forwarded only with the Type 2
        /// result.
        /// </summary>
        private class QQloginWebClient : WebViewClient
        {
            public string aid = "";

            /// <summary>
            /// Matching is by prefix (IndexOf == 0). Reaching the proxy page sends the qzone.qq.com
            /// cookies with Type 1. Reaching the oauth login_jump page sends the graph.qq.com
            /// cookies with Type 2 and aid. Both intents carry IntentKey and need NewTask because
            /// they start from the application context, not an activity.
            /// </summary>
            public override void OnPageFinished(WebView view, string url)
            {
                if (url.IndexOf("https://imgcache.qq.com/qv/file/qq/login.loginProxy_1.x.x.html") == 0)
                {
                    var qqcookie = CookieManager.Instance.GetCookie("https://qzone.qq.com/");
                    var intent = new Intent(global::Android.App.Application.Context, typeof(MainActivity));
                    intent.PutExtra("Cookies", qqcookie);
                    intent.PutExtra("Key", IntentKey);
                    intent.PutExtra("Type", 1);
                    intent.AddFlags(ActivityFlags.NewTask);
                    global::Android.App.Application.Context.StartActivity(intent);
                }
                if (url.IndexOf("https://graph.qq.com/oauth2.0/login_jump") == 0)
                {
                    var qqcookie = CookieManager.Instance.GetCookie("https://graph.qq.com/");
                    var intent = new Intent(global::Android.App.Application.Context, typeof(MainActivity));
                    intent.PutExtra("Cookies", qqcookie);
                    intent.PutExtra("Key", IntentKey);
                    intent.PutExtra("Type", 2);
                    intent.PutExtra("aid", aid);
                    intent.AddFlags(ActivityFlags.NewTask);
                    global::Android.App.Application.Context.StartActivity(intent);
                }
                base.OnPageFinished(view, url);
            }

            [Obsolete]
            public override bool ShouldOverrideUrlLoading(WebView view, string url)
            {
                // Return true to break, false to continue
                var result = view.GetHitTestResult();
                var uri = new Uri(url);
                if (uri.Scheme.Equals("http") || uri.Scheme.Equals("https"))
                {
                    // Logs each http(s) URL this login client is asked about under the debug tag.
                    global::Android.Util.Log.Debug("加载url：", url);
                    if (result == null)
                    {
                        view.LoadUrl(url);
                        return true;
                    }
                }
                else
                {
                    // The wtloginmqq scheme is handed to the system as ACTION_VIEW. If no app
                    // handles it, StartActivity throws and a toast reports the failure. Either way
                    // the WebView never loads it, and any other non-http(s) scheme is consumed
                    // silently.
                    if (uri.Scheme.Equals("wtloginmqq"))
                    {
                        var Browserintent = global::Android.Net.Uri.Parse(url);
                        var intentqq = new Intent(Intent.ActionView, Browserintent);
                        intentqq.AddFlags(ActivityFlags.NewTask);
                        try
                        {
                            global::Android.App.Application.Context.StartActivity(intentqq);
                        }
                        catch (Exception)
                        {
                            Toast.MakeText(global::Android.App.Application.Context, "打开QQ失败！", ToastLength.Short).Show();
                        }
                        return true;
                    }

                    return true;
                }
                return base.ShouldOverrideUrlLoading(view, url);

            }
        }

        /// <summary>
        /// Asks for confirmation first. Below API 26 the URL is handed to another app through
        /// ACTION_VIEW. From API 26 it is saved in Downloads under the URL's last path segment
        /// (".../files/app.apk" becomes app.apk) and reported through notification id 0, so a later
        /// download reuses that same notification.
        /// </summary>
        public void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength)
        {

            var dialog = new AlertDialog.Builder(this).Create();
            dialog.SetTitle("下载提示！");
            dialog.SetMessage("是否下载" + url);
            dialog.SetButton("OK", (sender, args) =>
            {
                if ((int)Build.VERSION.SdkInt < 26)
                {
                    Intent intent = new Intent(Intent.ActionView);
                    intent.SetData(global::Android.Net.Uri.Parse(url));
                    intent.AddFlags(ActivityFlags.NewTask);
                    global::Android.App.Application.Context.StartActivity(intent);
                    return;
                }

                var builder = new global::Android.Support.V4.App.NotificationCompat.Builder(this, CHANNEL_ID);
                builder.SetContentTitle("下载0%")
                .SetContentText("正在下载" + url)
                .SetSmallIcon(Resource.Drawable.ic_notification)
                .SetProgress(100, 0, false).SetAutoCancel(true);
                builder.SetOnlyAlertOnce(true);
                var notification = builder.Build();
                var notificationManager = this.GetSystemService(Context.NotificationService) as NotificationManager;
                // The first post shows 0% with a determinate bar before the download task starts.
                notificationManager.Notify(0, notification);


                var uri = new Uri(url);

                var savepath = System.IO.Path.Combine(global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryDownloads).AbsolutePath, uri.Segments[uri.Segments.Count() - 1]);
                new Task(() =>
                {
                    var saveFilePath = global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryDownloads).AbsolutePath;
                    var file = new Java.IO.File(saveFilePath);
                    if (!file.Exists())
                    {
                        file.Mkdirs();
                    }

                    try
                    {
                        // Throttles notification updates. The deadline starts 500 ms ahead and
                        // intermediate updates return early until it passes; each update that gets
                        // through pushes it 500 ms further. The 100% update is never skipped. For
                        // example, x = 300 and y = 1000 posts "30%" only if the deadline has
                        // passed.
                        var dateTime = DateTime.Now.AddMilliseconds(500);
                        DownLoadHelper.GetFile(
                            savepath,
                            null,
                            (x, y) =>
                            {
                                if ((int)(x * 1.0 / y * 100) == 100)
                                {
                                    builder.SetContentTitle("下载完成！");
                                    builder.SetContentText(savepath);
                                    builder.SetAutoCancel(false);
                                }
                                else
                                {
                                    if (dateTime > DateTime.Now)
                                    {
                                        return;
                                    }

                                    dateTime = DateTime.Now.AddMilliseconds(500);
                                    builder.SetContentTitle($"下载{(int)(x * 1.0 / y * 100)}%");

                                }
                                builder.SetProgress(100, (int)(x * 1.0 / y * 100), false)
                                ;// Displays the progress bar for the first time
                                notification = builder.Build();
                                notificationManager.Notify(0, notification);
                            },
                            uri);
                    }
                    catch (Exception ex)
                    {
                        // Auto-cancel is turned off so the error title stays in the shade until
                        // the user dismisses it.
                        builder.SetContentTitle("下载出错：" + ex.Message);
                        builder.SetAutoCancel(false);
                        notification = builder.Build();
                        notificationManager.Notify(0, notification);
                    }
                }).Start();

            });
            // Cancel has an empty handler, so it only closes the dialog and nothing is downloaded.
            dialog.SetButton2("取消", (sender, args) => { });
            dialog.Show();
        }
    }
}
