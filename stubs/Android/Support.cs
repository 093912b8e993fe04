// Stand-in for the Android support libraries (Android.Support.V4/V7/Design) the app calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Support.V7.App
{
    public class AppCompatActivity : Activity { }
}

namespace Android.Support.V4.App
{
    public static class ActivityCompat
    {
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) => Device.RequestPermissions(activity, permissions, requestCode);
    }

    public class NotificationCompat : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            private readonly Notification _n = new Notification();

            public Builder(Context context, string channelId) { _n.Channel = channelId; }

            public Builder SetContentTitle(string title) { _n.Title = title; return this; }
            public Builder SetContentText(string text) { _n.Text = text; return this; }
            /// <summary>
            /// The icon, progress, auto-cancel and alert-once settings are dropped; only the
            /// channel, title and text reach the built Notification.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetProgress(int max, int progress, bool indeterminate) => this;
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetOnlyAlertOnce(bool onlyAlertOnce) => this;
            public Notification Build() => new Notification { Channel = _n.Channel, Title = _n.Title, Text = _n.Text };
        }
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) => Device.Granted(permission) ? Permission.Granted : Permission.Denied;
        public static int GetColor(Context context, int id) => AppRes.Color(id);
        public static Drawable GetDrawable(Context context, int id) => context.GetDrawable(id);
    }

    /// <summary>content:// URIs for files under the roots that the manifest's provider names in its paths XML.</summary>
    public static class FileProvider
    {
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            var provider = AppRes.Manifest.Descendants("provider").FirstOrDefault(p => (string)p.Attribute(AppRes.AndroidNs + "authorities") == authority)
                ?? throw new ArgumentException("Couldn't find meta-data for provider with authority " + authority);
            var paths = (string)provider.Element("meta-data")?.Attribute(AppRes.AndroidNs + "resource")
                ?? throw new ArgumentException("Missing android.support.FILE_PROVIDER_PATHS meta-data");
            foreach (var p in AppRes.Xml(AppRes.Ref(paths)).Elements())
            {
                // Every external-* element maps to the data folder, and every other element except
                // root-path maps to its home folder, so cache-path and files-path share one root
                // here, unlike FileProvider, which uses the cache and files directories.
                var root = p.Name.LocalName.StartsWith("external") ? Device.DataDir : p.Name.LocalName == "root-path" ? "/" : Path.Combine(Device.DataDir, "home");
                var dir = Path.GetFullPath(Path.Combine(root, (string)p.Attribute("path") ?? "")).TrimEnd('/') + "/";
                // The first matching element in file order wins here, where FileProvider picks the
                // matching root with the longest path. Names after the root are not URL-encoded.
                if (file.AbsolutePath.StartsWith(dir))
                    return Android.Net.Uri.Parse("content://" + authority + "/" + (string)p.Attribute("name") + "/" + file.AbsolutePath.Substring(dir.Length));
            }
            throw new ArgumentException("Failed to find configured root that contains " + file.AbsolutePath);
        }
    }
}

namespace Android.Support.V4.View
{
    public static class GravityCompat
    {
        public const int Start = 8388611;
        public const int End = 8388613;
    }
}

namespace Android.Support.V4.Widget
{
    using View = Android.Views.View;

    /// <summary>The first child is the content; the others are drawers at their layout_gravity (start/left or end/right).</summary>
    public class DrawerLayout : ViewGroup
    {
        private readonly List<IDrawerListener> _listeners = new List<IDrawerListener>();
        private readonly HashSet<View> _open = new HashSet<View>();

        public DrawerLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public void AddDrawerListener(IDrawerListener listener) => _listeners.Add(listener);

        public bool IsDrawerOpen(int gravity) => Drawer(gravity) is View d && _open.Contains(d);

        public void OpenDrawer(int gravity)
        {
            var d = Drawer(gravity) ?? throw new ArgumentException("No drawer view found with gravity " + gravity);
            // Listeners hear only opened and closed, at once. OnDrawerSlide and
            // OnDrawerStateChanged are never called here, while the support library reports both
            // as the drawer animates.
            if (_open.Add(d)) foreach (var l in _listeners.ToList()) l.OnDrawerOpened(d);
        }

        public void CloseDrawer(int gravity)
        {
            var d = Drawer(gravity) ?? throw new ArgumentException("No drawer view found with gravity " + gravity);
            if (_open.Remove(d)) foreach (var l in _listeners.ToList()) l.OnDrawerClosed(d);
        }

        internal bool IsOpen(View child) => Kids.IndexOf(child) < 1 || _open.Contains(child);

        private View Drawer(int gravity)
        {
            var end = (gravity & 7) == 5;
            return Kids.Skip(1).FirstOrDefault(k => k.LayoutGravity != null && (k.LayoutGravity.Contains("end") || k.LayoutGravity.Contains("right")) == end);
        }

        public interface IDrawerListener
        {
            void OnDrawerClosed(View drawerView);
            void OnDrawerOpened(View drawerView);
            void OnDrawerSlide(View drawerView, float slideOffset);
            void OnDrawerStateChanged(int newState);
        }
    }

    public class SwipeRefreshLayout : ViewGroup
    {
        private IOnRefreshListener _listener;

        public SwipeRefreshLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public bool Refreshing { get; set; }
        public void SetOnRefreshListener(IOnRefreshListener listener) => _listener = listener;
        public void SetColorSchemeColors(params int[] colors) { }

        /// <summary>The user pulls the list down.</summary>
        internal void Pull()
        {
            Refreshing = true;
            _listener?.OnRefresh();
        }

        internal override string Describe() => Refreshing ? "refreshing" : null;

        public interface IOnRefreshListener { void OnRefresh(); }
    }
}

namespace Android.Support.Design.Widget
{
    using MenuItem = Android.Views.MenuItem;

    /// <summary>A drawer's panel: app:headerLayout on top, then the app:menu items.</summary>
    public class NavigationView : ViewGroup, IMenuHost
    {
        private readonly Views.Menu _items = new Views.Menu();
        private IOnNavigationItemSelectedListener _listener;

        public NavigationView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public void SetNavigationItemSelectedListener(IOnNavigationItemSelectedListener listener) => _listener = listener;

        Views.Menu IMenuHost.Items => _items;

        bool IMenuHost.Select(MenuItem item)
        {
            var selected = _listener?.OnNavigationItemSelected(item) ?? false;
            if (selected) foreach (var i in _items.Items) i.Checked = i == item;
            return selected;
        }

        internal override void Apply(XmlAttrs a)
        {
            base.Apply(a);
            if (a.Get("headerLayout", true) is string header) LayoutInflater.From(Context).Inflate(AppRes.Ref(header), this, true);
            if (a.Get("menu", true) is string menu) new MenuInflater().Inflate(AppRes.Ref(menu), _items);
        }

        public interface IOnNavigationItemSelectedListener { bool OnNavigationItemSelected(IMenuItem menuItem); }
    }

    /// <summary>Tabs from app:menu; the first is selected until the listener accepts another.</summary>
    public class BottomNavigationView : ViewGroup, IMenuHost
    {
        private readonly Views.Menu _items = new Views.Menu();
        private IOnNavigationItemSelectedListener _listener;

        public BottomNavigationView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public void SetOnNavigationItemSelectedListener(IOnNavigationItemSelectedListener listener) => _listener = listener;

        Views.Menu IMenuHost.Items => _items;

        bool IMenuHost.Select(MenuItem item)
        {
            var selected = _listener?.OnNavigationItemSelected(item) ?? true;
            if (selected) foreach (var i in _items.Items) i.Checked = i == item;
            return selected;
        }

        internal override void Apply(XmlAttrs a)
        {
            base.Apply(a);
            if (a.Get("menu", true) is not string menu) return;
            new MenuInflater().Inflate(AppRes.Ref(menu), _items);
            if (_items.Items.Count > 0) _items.Items[0].Checked = true;
        }

        public interface IOnNavigationItemSelectedListener { bool OnNavigationItemSelected(IMenuItem item); }
    }

    /// <summary>Wraps an EditText with a hint and an error line.</summary>
    public class TextInputLayout : LinearLayout
    {
        private bool _errorEnabled;
        private string _error, _hint;

        public TextInputLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public EditText EditText => Kids.OfType<EditText>().FirstOrDefault();

        public bool ErrorEnabled
        {
            get => _errorEnabled;
            set { _errorEnabled = value; if (!value) _error = null; }
        }

        public string Error
        {
            get => _error;
            set { _error = value; if (value != null) _errorEnabled = true; }
        }

        internal override void Apply(XmlAttrs a)
        {
            base.Apply(a);
            _hint = AppRes.Resolve(a.Get("hint")) ?? _hint;
        }

        internal override string Describe() => _hint == null && _error == null ? null
            : ((_hint == null ? "" : "hint=" + Device.Quote(_hint) + " ") + (_error == null ? "" : "error=" + Device.Quote(_error))).Trim();
    }

    public class TextInputEditText : EditText
    {
        public TextInputEditText(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }
}
