// Stand-in for Android's Android.Webkit: a WebView without a renderer, and a real cookie store by host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Android.Webkit
{
    public enum MixedContentHandling { AlwaysAllow = 0, NeverAllow = 1, CompatibilityMode = 2 }

    public class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }
        public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
        public bool DomStorageEnabled { get; set; }
        public bool UseWideViewPort { get; set; }
        public bool LoadWithOverviewMode { get; set; }
        public MixedContentHandling MixedContentMode { get; set; }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
        public virtual void OnPageFinished(WebView view, string url) { }
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual void OnProgressChanged(WebView view, int newProgress) { }
    }

    public interface IDownloadListener
    {
        void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength);
    }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute { }

    /// <summary>Records the page it shows and the scripts run in it; loading ends at once (progress 100, page finished).</summary>
    public class WebView : View
    {
        internal readonly List<string> Scripts = new List<string>();
        internal readonly Dictionary<string, Java.Lang.Object> Interfaces = new Dictionary<string, Java.Lang.Object>();
        internal WebViewClient Client;
        internal WebChromeClient Chrome;
        internal IDownloadListener Downloads;

        public WebView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }

        public void SetWebViewClient(WebViewClient client) => Client = client;
        public void SetWebChromeClient(WebChromeClient client) => Chrome = client;
        public void SetDownloadListener(IDownloadListener listener) => Downloads = listener;
        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName) => Interfaces[interfaceName] = obj;
        public HitTestResult GetHitTestResult() => new HitTestResult();

        public void LoadUrl(string url)
        {
            Url = url;
            Scripts.Clear();
            Post(() =>
            {
                Chrome?.OnProgressChanged(this, 100);
                Client?.OnPageFinished(this, url);
            });
        }

        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            Scripts.Add(script);
            if (resultCallback != null) Post(() => resultCallback.OnReceiveValue("null"));
        }

        /// <summary>The page itself navigates: the client may take the URL, else it loads here.</summary>
        internal void Navigate(string url)
        {
            if (Client?.ShouldOverrideUrlLoading(this, url) != true) LoadUrl(url);
        }

        internal override string Describe() => "url=" + Url + string.Concat(Scripts.Select(s => "\n  script: " + s));

        /// <summary>What a tap hit; here always nothing in particular (the navigation came from the page).</summary>
        public class HitTestResult : Java.Lang.Object { }
    }

    public class CookieManager : Java.Lang.Object
    {
        private sealed class Cookie
        {
            public string Name, Value, Host;
            public bool HostOnly;
            public DateTimeOffset? Expires;
        }

        private readonly List<Cookie> _cookies = new List<Cookie>();
        private bool _accept = true;

        public static CookieManager Instance => Device.Cookies;

        public void SetAcceptCookie(bool accept) => _accept = accept;
        public void SetAcceptThirdPartyCookies(WebView webview, bool accept) { }
        public void Flush() { }

        public string GetCookie(string url)
        {
            var host = Host(url);
            lock (_cookies)
            {
                var now = DateTimeOffset.Now;
                var pairs = _cookies.Where(c => (c.Expires == null || c.Expires > now) && (c.Host == host || !c.HostOnly && host.EndsWith("." + c.Host)))
                    .Select(c => c.Name + "=" + c.Value).ToList();
                return pairs.Count > 0 ? string.Join("; ", pairs) : null;
            }
        }

        /// <summary>Sets one cookie, "name=value" with optional Domain, Expires and Max-Age; an expired one deletes it.</summary>
        public void SetCookie(string url, string value)
        {
            if (!_accept) return;
            var parts = value.Split(';');
            var pair = parts[0].Split('=', 2);
            var cookie = new Cookie { Name = pair[0].Trim(), Value = pair.Length > 1 ? pair[1].Trim() : "", Host = Host(url), HostOnly = true };
            foreach (var attr in parts.Skip(1).Select(p => p.Split('=', 2)).Where(p => p.Length == 2))
            {
                var v = attr[1].Trim();
                switch (attr[0].Trim().ToLowerInvariant())
                {
                    case "domain": cookie.Host = v.TrimStart('.').ToLowerInvariant(); cookie.HostOnly = false; break;
                    case "expires": if (DateTimeOffset.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var e)) cookie.Expires = e; break;
                    case "max-age": if (int.TryParse(v, out var s)) cookie.Expires = DateTimeOffset.Now.AddSeconds(s); break;
                }
            }
            lock (_cookies)
            {
                _cookies.RemoveAll(c => c.Name == cookie.Name && c.Host == cookie.Host && c.HostOnly == cookie.HostOnly);
                if (cookie.Expires == null || cookie.Expires > DateTimeOffset.Now) _cookies.Add(cookie);
            }
        }

        public void RemoveSessionCookie()
        {
            lock (_cookies) _cookies.RemoveAll(c => c.Expires == null);
        }

        /// <summary>The host of "https://host:port/path", "host/path" or ".domain".</summary>
        private static string Host(string url)
        {
            var s = url.Contains("://") ? url.Substring(url.IndexOf("://", StringComparison.Ordinal) + 3) : url;
            s = s.Split('/', '?', '#')[0];
            return s.Substring(s.IndexOf('@') + 1).Split(':')[0].ToLowerInvariant();
        }
    }

    public class CookieSyncManager : Java.Lang.Object
    {
        public static CookieSyncManager Instance { get; private set; }
        public static CookieSyncManager CreateInstance(Context context) => Instance ??= new CookieSyncManager();
        public void Sync() => CookieManager.Instance.Flush();
    }
}
