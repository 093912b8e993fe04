// Stand-in for Android's Android.App: activities, fragments, dialogs, notifications and the app's attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public string Theme { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string[] DataSchemes { get; set; }
    }

    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

    /// <summary>The running app; Application.Context is its context.</summary>
    public class Application : Context
    {
        public static Context Context => Device.App;
    }

    public class Activity : Context
    {
        private FragmentManager _fragments;
        internal ViewGroup Decor;
        internal View Focused;
        internal bool Finished;
        internal readonly List<Fragment> Fragments = new List<Fragment>();

        public Intent Intent { get; set; }
        public FragmentManager FragmentManager => _fragments ??= new FragmentManager(this);
        public LayoutInflater LayoutInflater => LayoutInflater.From(this);
        public IWindowManager WindowManager { get; } = new ScreenManager();
        public bool IsDestroyed { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState) => OnCreate(savedInstanceState);
        protected virtual void OnResume() { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }
        public virtual void OnBackPressed() => Finish();

        public virtual bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            if (keyCode != Keycode.Back) return false;
            OnBackPressed();
            return true;
        }

        public void SetContentView(int layoutResID)
        {
            Decor = new ViewGroup(this) { TypeName = "Window" };
            LayoutInflater.Inflate(layoutResID, Decor, true);
        }

        public T FindViewById<T>(int id) where T : View => Decor?.FindViewById<T>(id);
        public void RunOnUiThread(Action action) => Device.Run(action, App);
        public virtual void Finish() => Device.Finish(this);

        internal void Create() => OnCreate(null);
        internal void Resume() => OnResume();
        internal void NewIntent(Intent intent) => OnNewIntent(intent);

        /// <summary>Once finished: its fragments are destroyed, then the activity.</summary>
        internal void Destroy()
        {
            Fragments.ToList().ForEach(f => f.Destroy());
            IsDestroyed = true;
            OnDestroy();
        }

        private sealed class ScreenManager : Java.Lang.Object, IWindowManager
        {
            public Display DefaultDisplay { get; } = new Display();
        }
    }

    public class Fragment : Java.Lang.Object
    {
        private bool _added, _hidden;

        public Activity Activity { get; private set; }
        public View View { get; private set; }
        public bool IsVisible => _added && !_hidden && View?.ParentGroup != null && View.Visibility == ViewStates.Visible;

        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnActivityCreated(Bundle savedInstanceState) { }
        public virtual void OnHiddenChanged(bool hidden) { }
        public virtual void OnDestroy() { }
        public string GetString(int resId) => Activity.GetString(resId);
        public void StartActivity(Intent intent) => Activity.StartActivity(intent);

        internal void Add(Activity activity, int containerViewId)
        {
            Activity = activity;
            _added = true;
            activity.Fragments.Add(this);
            OnCreate(null);
            var container = activity.FindViewById<ViewGroup>(containerViewId);
            View = OnCreateView(activity.LayoutInflater, container, null);
            if (View != null) container.AddView(View);
            OnActivityCreated(null);
        }

        internal void SetHidden(bool hidden)
        {
            if (_hidden == hidden) return;
            _hidden = hidden;
            if (View != null) View.Visibility = hidden ? ViewStates.Gone : ViewStates.Visible;
            OnHiddenChanged(hidden);
        }

        internal void Remove()
        {
            View?.ParentGroup?.RemoveView(View);
            _added = false;
            Destroy();
        }

        internal void Destroy()
        {
            if (Activity.Fragments.Remove(this)) OnDestroy();
        }
    }

    public class FragmentManager : Java.Lang.Object
    {
        private readonly Activity _activity;
        internal FragmentManager(Activity activity) { _activity = activity; }
        public FragmentTransaction BeginTransaction() => new FragmentTransaction(_activity);
    }

    /// <summary>Collects fragment operations; Commit runs them on the UI thread.</summary>
    public class FragmentTransaction : Java.Lang.Object
    {
        private readonly Activity _activity;
        private readonly List<Action> _ops = new List<Action>();
        internal FragmentTransaction(Activity activity) { _activity = activity; }

        private FragmentTransaction Op(Action op) { _ops.Add(op); return this; }
        public FragmentTransaction Add(int containerViewId, Fragment fragment) => Op(() => fragment.Add(_activity, containerViewId));
        public FragmentTransaction Hide(Fragment fragment) => Op(() => fragment.SetHidden(true));
        public FragmentTransaction Show(Fragment fragment) => Op(() => fragment.SetHidden(false));
        public FragmentTransaction Remove(Fragment fragment) => Op(fragment.Remove);

        public int Commit()
        {
            Device.Run(() => _ops.ForEach(op => op()), _activity.App);
            return 0;
        }
    }

    public class Dialog : Java.Lang.Object
    {
        internal readonly Context Owner;
        internal View Content;
        internal string Title;
        internal bool Cancelable = true;

        public Dialog(Context context, int themeResId) { Owner = context; }

        public Window Window { get; } = new Window();
        public bool IsShowing => Device.Showing(this);

        public void SetContentView(int layoutResID) => Content = LayoutInflater.From(Owner).Inflate(layoutResID, null);
        public T FindViewById<T>(int id) where T : View => Content?.FindViewById<T>(id);
        public void SetTitle(string title) => Title = title;
        public void SetCancelable(bool flag) => Cancelable = flag;
        public void SetCanceledOnTouchOutside(bool cancel) { }
        public virtual void Show() => Device.ShowWindow(this, Owner);
        public void Hide() => Device.HideWindow(this);
        public void Dismiss() => Device.HideWindow(this);
        public virtual bool OnTouchEvent(MotionEvent e) => false;

        public virtual bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            if (keyCode != Keycode.Back) return false;
            if (Cancelable) Dismiss();
            return true;
        }

        /// <summary>The line printed when it shows: title, message (the texts of its content) and buttons.</summary>
        internal virtual string Line() => $"dialog: {Title} | {Device.Texts(Content)} | ";
    }

    public class AlertDialog : Dialog
    {
        private string _message;
        private readonly SortedDictionary<int, (EventHandler<DialogClickEventArgs> Handler, Button View)> _buttons =
            new SortedDictionary<int, (EventHandler<DialogClickEventArgs>, Button)>(Comparer<int>.Create((a, b) => b.CompareTo(a)));

        protected AlertDialog(Context context) : base(context, 0) { }

        public void SetMessage(string message) => _message = message;
        public void SetButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton((int)DialogButtonType.Positive, text, handler);
        public void SetButton2(string text, EventHandler<DialogClickEventArgs> handler) => SetButton((int)DialogButtonType.Negative, text, handler);
        public void SetButton(int whichButton, string text, EventHandler<DialogClickEventArgs> handler) => _buttons[whichButton] = (handler, new Button(Owner) { Text = text });
        public Button GetButton(int whichButton) => _buttons.TryGetValue(whichButton, out var b) ? b.View : null;

        /// <summary>A tap on a shown button: its handler runs, then the dialog closes.</summary>
        internal bool Press(int which)
        {
            if (!_buttons.TryGetValue(which, out var b) || b.View.Visibility != ViewStates.Visible) return false;
            b.Handler?.Invoke(this, new DialogClickEventArgs(which));
            Dismiss();
            return true;
        }

        internal virtual string Message => _message;

        internal override string Line() => $"dialog: {Title} | {Message} | " + string.Join(", ", _buttons
            .Where(b => b.Value.View.Visibility == ViewStates.Visible)
            .Select(b => ((DialogButtonType)b.Key).ToString().ToLowerInvariant() + "=" + b.Value.View.Text));

        public class Builder : Java.Lang.Object
        {
            private readonly Context _context;
            private string _title, _message;
            private bool _cancelable = true;
            private readonly Dictionary<int, (string, EventHandler<DialogClickEventArgs>)> _buttons = new Dictionary<int, (string, EventHandler<DialogClickEventArgs>)>();

            public Builder(Context context) { _context = context; }

            public Builder SetTitle(string title) { _title = title; return this; }
            public Builder SetMessage(string message) { _message = message; return this; }
            public Builder SetCancelable(bool cancelable) { _cancelable = cancelable; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { _buttons[(int)DialogButtonType.Positive] = (text, handler); return this; }
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { _buttons[(int)DialogButtonType.Neutral] = (text, handler); return this; }

            public AlertDialog Create()
            {
                var dialog = new AlertDialog(_context);
                dialog.SetTitle(_title);
                dialog.SetMessage(_message);
                dialog.SetCancelable(_cancelable);
                foreach (var b in _buttons) dialog.SetButton(b.Key, b.Value.Item1, b.Value.Item2);
                return dialog;
            }

            public AlertDialog Show()
            {
                var dialog = Create();
                dialog.Show();
                return dialog;
            }
        }
    }

    public enum ProgressDialogStyle { Spinner = 0, Horizontal = 1 }

    public class ProgressDialog : AlertDialog
    {
        private ProgressDialogStyle _style;

        public ProgressDialog(Context context) : base(context) { }

        public int Progress { get; set; }
        public int SecondaryProgress { get; set; }
        public void SetProgressStyle(ProgressDialogStyle style) => _style = style;

        internal override string Message => base.Message + (_style == ProgressDialogStyle.Horizontal ? $" {Progress}%" : "");
    }

    public enum NotificationImportance { Default = 3 }

    public class Notification : Java.Lang.Object
    {
        internal string Channel, Title, Text;
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; }
        public string Id { get; }
        public string Description { get; set; }
    }

    /// <summary>Prints each notification as it is posted to a channel that exists.</summary>
    public class NotificationManager : Java.Lang.Object
    {
        private readonly HashSet<string> _channels = new HashSet<string>();
        private readonly Application _app = Device.App;

        public void CreateNotificationChannel(NotificationChannel channel) { lock (_channels) _channels.Add(channel.Id); }

        public void Notify(int id, Notification notification)
        {
            lock (_channels) if (!_channels.Contains(notification.Channel)) return;
            Device.Print($"notify: {id} {notification.Title} | {notification.Text}", _app);
        }
    }
}
