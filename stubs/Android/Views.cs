// Stand-in for Android's Android.Views (views, layout inflation, menus), Android.Util, Android.Graphics and Android.Text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Util;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    [Flags]
    public enum GravityFlags { Left = 3, Right = 5, Center = 17, Start = 8388611, End = 8388613 }

    public enum Keycode { Back = 4 }

    public enum MotionEventActions { Down = 0, Up = 1, Move = 2 }

    public class KeyEvent : Java.Lang.Object
    {
        internal KeyEvent(Keycode keyCode) { KeyCode = keyCode; }
        public Keycode KeyCode { get; }
    }

    public sealed class MotionEvent : Java.Lang.Object
    {
        internal MotionEvent(MotionEventActions action, float x, float y) { Action = action; RawX = x; RawY = y; }
        public MotionEventActions Action { get; }
        public float RawX { get; }
        public float RawY { get; }
    }

    public class View : Java.Lang.Object
    {
        private IOnClickListener _click;
        internal IOnTouchListener Touch;
        internal ViewGroup ParentGroup;
        /// <summary>The layout tag of a view that has no stand-in type.</summary>
        internal string TypeName;
        internal string LayoutGravity;

        public View(Context context) { Context = context; }
        public View(Context context, IAttributeSet attrs) : this(context) { }
        public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context) { }

        public Context Context { get; }
        public int Id { get; set; }
        public Java.Lang.Object Tag { get; set; }
        public ViewStates Visibility { get; set; }
        /// <summary>
        /// Width and Height are always 0 because no layout pass runs, while Android reports the
        /// laid-out size.
        /// </summary>
        public int Width => 0;
        public int Height => 0;

        public event EventHandler<FocusChangeEventArgs> FocusChange;
        internal void Focus(bool hasFocus) => FocusChange?.Invoke(this, new FocusChangeEventArgs(hasFocus));

        public void SetOnClickListener(IOnClickListener l) => _click = l;
        public void SetOnTouchListener(IOnTouchListener l) => Touch = l;
        public bool Post(Action action) { Device.Post(action, Context?.App); return true; }
        /// <summary>
        /// BringToFront and ScrollTo change nothing here, so child order and scroll position stay
        /// as they were.
        /// </summary>
        public void BringToFront() { }
        public void ScrollTo(int x, int y) { }

        public T FindViewById<T>(int id) where T : View => (T)Find(id);

        internal virtual View Find(int id) => Id == id ? this : null;
        internal virtual IEnumerable<View> Children => Enumerable.Empty<View>();

        /// <summary>A tap: false when nothing handles it.</summary>
        internal virtual bool PerformClick()
        {
            _click?.OnClick(this);
            return _click != null;
        }

        internal virtual void Apply(XmlAttrs a)
        {
            if (a.Get("id") != null) Id = AppRes.Ref(a.Get("id"));
            var vis = a.Get("visibility");
            if (vis != null) Visibility = vis == "gone" ? ViewStates.Gone : vis == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
            LayoutGravity = a.Get("layout_gravity") ?? LayoutGravity;
        }

        /// <summary>What the screen shows of this view besides its id and type.</summary>
        internal virtual string Describe() => null;

        public interface IOnClickListener { void OnClick(View v); }

        public interface IOnTouchListener { bool OnTouch(View v, MotionEvent e); }

        public class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool hasFocus) { HasFocus = hasFocus; }
            public bool HasFocus { get; }
        }
    }

    public class ViewGroup : View
    {
        internal readonly List<View> Kids = new List<View>();

        public ViewGroup(Context context) : base(context) { }
        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }

        internal void AddView(View child)
        {
            // A child that already has a parent is moved silently, where Android throws
            // IllegalStateException.
            child.ParentGroup?.RemoveView(child);
            Kids.Add(child);
            child.ParentGroup = this;
        }

        internal void RemoveView(View child)
        {
            if (Kids.Remove(child)) child.ParentGroup = null;
        }

        internal override View Find(int id) => base.Find(id) ?? Kids.Select(k => k.Find(id)).FirstOrDefault(v => v != null);
        internal override IEnumerable<View> Children => Kids;
    }

    /// <summary>Builds views from Resources/layout/*.xml.</summary>
    public class LayoutInflater : Java.Lang.Object
    {
        private readonly Context _context;
        private LayoutInflater(Context context) { _context = context; }

        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var xml = AppRes.Xml(resource);
            // A merge root is added to root even when attachToRoot is false, and a null root
            // throws NullReferenceException. Android throws InflateException in both cases.
            if (xml.Name.LocalName == "merge")
            {
                foreach (var e in xml.Elements()) root.AddView(Build(e));
                return root;
            }
            var view = Build(xml);
            if (root == null || !attachToRoot) return view;
            root.AddView(view);
            return root;
        }

        private View Build(XElement e)
        {
            var attrs = new XmlAttrs(e);
            var tag = e.Name.LocalName;
            if (tag == "include")
            {
                var included = Inflate(AppRes.Ref((string)e.Attribute("layout")), null, false);
                included.Apply(attrs);
                return included;
            }
            var type = AppRes.ViewType(tag);
            View view;
            // An unknown tag becomes a plain ViewGroup that keeps the tag's simple name, where
            // Android throws InflateException.
            if (type == null)
                view = new ViewGroup(_context) { TypeName = tag.Substring(tag.LastIndexOf('.') + 1) };
            else if (type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) }) is ConstructorInfo ctor)
                view = (View)ctor.Invoke(BindingFlags.DoNotWrapExceptions, null, new object[] { _context, attrs }, null);
            else
                view = (View)Activator.CreateInstance(type, _context);
            view.Apply(attrs);
            if (view is ViewGroup group)
                foreach (var child in e.Elements()) group.AddView(Build(child));
            return view;
        }
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        IMenuItem SetVisible(bool visible);
    }

    public interface IMenu
    {
        IMenuItem GetItem(int index);
    }

    internal sealed class MenuItem : Java.Lang.Object, IMenuItem
    {
        public int ItemId { get; internal set; }
        internal string Title;
        internal bool Visible = true, Checked, TopLevel;
        public IMenuItem SetVisible(bool visible) { Visible = visible; return this; }
    }

    /// <summary>A menu's items in file order, submenu items included.</summary>
    internal sealed class Menu : Java.Lang.Object, IMenu
    {
        internal readonly List<MenuItem> Items = new List<MenuItem>();
        public IMenuItem GetItem(int index) => Items.Where(i => i.TopLevel).ElementAt(index);
    }

    public class MenuInflater : Java.Lang.Object
    {
        public void Inflate(int menuRes, IMenu menu)
        {
            var root = AppRes.Xml(menuRes);
            foreach (var e in root.Descendants().Where(x => x.Name.LocalName == "item"))
            {
                var a = new XmlAttrs(e);
                ((Menu)menu).Items.Add(new MenuItem
                {
                    ItemId = AppRes.Ref(a.Get("id")), Title = AppRes.Resolve(a.Get("title")),
                    Visible = a.Get("visible") != "false", Checked = a.Get("checked") == "true",
                    TopLevel = e.Parent == root || e.Parent.Name.LocalName == "group" && e.Parent.Parent == root
                });
            }
        }
    }

    public class WindowManagerLayoutParams : Java.Lang.Object
    {
        public GravityFlags Gravity { get; set; }
    }

    public class Window : Java.Lang.Object
    {
        public WindowManagerLayoutParams Attributes { get; } = new WindowManagerLayoutParams();
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    public class Display : Java.Lang.Object
    {
        /// <summary>A 1080x1920 xxhdpi screen.</summary>
        public void GetMetrics(DisplayMetrics outMetrics) => outMetrics.Density = 3f;
    }
}

namespace Android.Util
{
    public interface IAttributeSet
    {
        int AttributeCount { get; }
        string GetAttributeName(int index);
        string GetAttributeValue(int index);
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; }
    }

    public static class Log
    {
        public static int Debug(string tag, string msg)
        {
            System.Diagnostics.Debug.WriteLine(tag + ": " + msg);
            // Android's Log.d returns the number of bytes written; this always returns 0.
            return 0;
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }
}

namespace Android.Graphics
{
    public enum TypefaceStyle { Normal = 0 }

    public class Typeface : Java.Lang.Object
    {
        /// <summary>
        /// A missing font throws InvalidOperationException here, where Android throws
        /// RuntimeException. No font data is read.
        /// </summary>
        public static Typeface CreateFromAsset(AssetManager mgr, string path) =>
            File.Exists(Path.Combine(mgr.Root, path)) ? new Typeface() : throw new InvalidOperationException("RuntimeException: Font asset not found " + path);
    }

    public class Bitmap : Java.Lang.Object
    {
        internal int Width, Height;
    }

    public static class BitmapFactory
    {
        /// <summary>Reads a PNG's size; null when the bytes are no image it knows.</summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            // Only PNG headers are recognised and only the size is read. JPEG, GIF, WebP and BMP
            // data give null here, though Android decodes them.
            if (data == null || length < 24 || data[offset + 1] != 'P' || data[offset + 2] != 'N' || data[offset + 3] != 'G') return null;
            int Int(int at) => data[offset + at] << 24 | data[offset + at + 1] << 16 | data[offset + at + 2] << 8 | data[offset + at + 3];
            return new Bitmap { Width = Int(16), Height = Int(20) };
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        internal readonly string Name;
        internal Drawable(string name) { Name = name; }
        public void SetBounds(int left, int top, int right, int bottom) { }
    }
}

namespace Android.Text
{
    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(IEnumerable<char> text, int start, int before, int after)
        {
            Text = text; Start = start; BeforeCount = before; AfterCount = after;
        }
        public IEnumerable<char> Text { get; }
        public int Start { get; }
        public int BeforeCount { get; }
        public int AfterCount { get; }
    }
}

namespace Android.Text.Method
{
    public interface IMovementMethod { }

    public class ScrollingMovementMethod : Java.Lang.Object, IMovementMethod
    {
        public static IMovementMethod Instance { get; } = new ScrollingMovementMethod();
    }
}
