// Stand-in for Android's Android.Widget: text views, buttons, images, lists and adapters, toasts, popup menus and windows.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public class TextView : View
    {
        private string _text = "";
        internal string Hint, InputType;

        public TextView(Context context) : base(context) { }
        public TextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public string Text
        {
            get => _text;
            set
            {
                var before = _text.Length;
                _text = value ?? "";
                TextChanged?.Invoke(this, new TextChangedEventArgs(_text, 0, before, _text.Length));
            }
        }

        public IMovementMethod MovementMethod { get; set; }
        public int LineCount => _text.Split('\n').Length;
        public int LineHeight => 0;
        public void Append(string text) => Text = _text + text;
        public void SetTypeface(Typeface tf, TypefaceStyle style) { }
        public void SetCompoundDrawables(Drawable left, Drawable top, Drawable right, Drawable bottom) { }

        internal override void Apply(XmlAttrs a)
        {
            base.Apply(a);
            if (a.Get("text") != null) Text = AppRes.Resolve(a.Get("text"));
            Hint = AppRes.Resolve(a.Get("hint")) ?? Hint;
            InputType = a.Get("inputType") ?? InputType;
        }

        internal override string Describe() => _text.Length > 0
            ? Device.Quote(InputType != null && InputType.Contains("Password") ? new string('*', _text.Length) : _text)
            : Hint != null ? "hint=" + Device.Quote(Hint) : null;
    }

    public class EditText : TextView
    {
        internal int Selection;
        public EditText(Context context) : base(context) { }
        public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public void SetSelection(int index) => Selection = index;
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
        public Button(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class CompoundButton : Button
    {
        public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public bool Checked { get; set; }

        internal override bool PerformClick()
        {
            if (this is RadioButton)
                foreach (var other in ParentGroup?.Kids.OfType<RadioButton>() ?? Enumerable.Empty<RadioButton>()) other.Checked = other == this;
            else
                Checked = !Checked;
            base.PerformClick();
            return true;
        }

        internal override void Apply(XmlAttrs a)
        {
            base.Apply(a);
            Checked = a.Get("checked") == "true" || a.Get("checked") == null && Checked;
        }

        internal override string Describe() => (Checked ? "[x] " : "[ ] ") + base.Describe();
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class RadioButton : CompoundButton
    {
        public RadioButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class ImageView : View
    {
        private string _image;
        public ImageView(Context context) : base(context) { }
        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public void SetImageResource(int resId) => _image = "@" + AppRes.Kind(resId) + "/" + AppRes.Name(resId);
        public void SetImageBitmap(Bitmap bm) => _image = bm == null ? null : $"bitmap {bm.Width}x{bm.Height}";
        public void SetImageDrawable(Drawable drawable) => _image = drawable?.Name;

        internal override void Apply(XmlAttrs a)
        {
            base.Apply(a);
            _image = a.Get("src") ?? _image;
        }

        internal override string Describe() => _image == null ? null : "image=" + _image;
    }

    public class ProgressBar : View
    {
        private int _progress;
        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public void SetProgress(int progress, bool animate) => _progress = progress;
        internal override string Describe() => "progress=" + _progress;
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public IOnItemClickListener OnItemClickListener { get; set; }
        public IOnItemLongClickListener OnItemLongClickListener { get; set; }

        public interface IOnItemClickListener { void OnItemClick(AdapterView parent, View view, int position, long id); }

        public interface IOnItemLongClickListener { bool OnItemLongClick(AdapterView parent, View view, int position, long id); }
    }

    /// <summary>Shows one row view per adapter item, made again (recycled) when the data changes.</summary>
    public class ListView : AdapterView
    {
        private BaseAdapter _adapter;
        public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public BaseAdapter Adapter
        {
            get => _adapter;
            set
            {
                _adapter?.Lists.Remove(this);
                _adapter = value;
                _adapter?.Lists.Add(this);
                foreach (var row in Kids.ToList()) RemoveView(row);
                Refresh();
            }
        }

        internal void Refresh()
        {
            var old = Kids.ToList();
            foreach (var row in old) RemoveView(row);
            for (var i = 0; i < (_adapter?.Count ?? 0); i++) AddView(_adapter.GetView(i, i < old.Count ? old[i] : null, this));
        }

        internal override string Describe() => Kids.Count + " rows";
    }

    public abstract class BaseAdapter : Java.Lang.Object
    {
        internal readonly List<ListView> Lists = new List<ListView>();

        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public virtual bool AreAllItemsEnabled() => true;

        public void NotifyDataSetChanged()
        {
            foreach (var list in Lists.ToList()) list.Refresh();
        }

        public void NotifyDataSetInvalidated() => NotifyDataSetChanged();
    }

    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast : Java.Lang.Object
    {
        private readonly Context _context;
        private readonly string _text;
        private Toast(Context context, string text) { _context = context; _text = text; }

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(context, text);
        public void Show() => Device.Print("toast: " + _text, _context?.App);
    }

    /// <summary>Something the device can pick a menu item from.</summary>
    internal interface IMenuHost
    {
        Views.Menu Items { get; }
        bool Select(Views.MenuItem item);
    }

    public class PopupMenu : Java.Lang.Object, IMenuHost
    {
        private readonly View _anchor;
        private IOnMenuItemClickListener _listener;

        public PopupMenu(Context context, View anchor) { _anchor = anchor; }

        private readonly Views.Menu _items = new Views.Menu();

        public IMenu Menu => _items;
        public MenuInflater MenuInflater => new MenuInflater();
        Views.Menu IMenuHost.Items => _items;

        public void SetOnMenuItemClickListener(IOnMenuItemClickListener listener) => _listener = listener;
        public void Show() => Device.ShowWindow(this, _anchor.Context);
        public void Dismiss() => Device.HideWindow(this);

        bool IMenuHost.Select(Views.MenuItem item)
        {
            Dismiss();
            return _listener?.OnMenuItemClick(item) ?? false;
        }

        public interface IOnMenuItemClickListener { bool OnMenuItemClick(IMenuItem item); }
    }

    public class PopupWindow : Java.Lang.Object
    {
        internal int X, Y;

        public PopupWindow(View contentView) { ContentView = contentView; }

        public View ContentView { get; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool Focusable { get; set; }
        public bool OutsideTouchable { get; set; }
        public bool IsShowing => Device.Showing(this);

        public void SetBackgroundDrawable(Drawable background) { }

        public void ShowAsDropDown(View anchor, int xoff, int yoff)
        {
            X = xoff; Y = yoff;
            Device.ShowWindow(this, anchor.Context);
        }

        public void ShowAtLocation(View parent, GravityFlags gravity, int x, int y)
        {
            X = x; Y = y;
            Device.ShowWindow(this, parent.Context);
        }

        public void Update(int x, int y, int width, int height, bool force)
        {
            X = x; Y = y;
            if (width >= 0) Width = width;
            if (height >= 0) Height = height;
        }

        public void Dismiss() => Device.HideWindow(this);
    }
}
