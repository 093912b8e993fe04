// Stand-in for an Android device: one UI thread, the activity stack and its windows, and the device program's commands.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Com.Alipay.Sdk.App;

namespace Android.App
{
    /// <summary>
    /// The device the app runs on, for the device program and the tests alike: Start, Launch, Execute commands,
    /// and read what is printed as it happens (activity:, toast:, dialog:, notify:, outside: lines).
    /// </summary>
    public static class Device
    {
        private static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        private static readonly List<string> PrintedLines = new List<string>();
        private static readonly List<Activity> Stack = new List<Activity>();
        private static readonly List<(object Window, Activity Owner)> Windows = new List<(object, Activity)>();
        private static readonly HashSet<string> Grants = new HashSet<string>();
        private static Thread _ui;
        private static int _busy, _http;
        private static DateTime _lastWork = DateTime.UtcNow;
        private static readonly Dictionary<MethodInfo, DateTime> LastRun = new Dictionary<MethodInfo, DateTime>();
        private static bool _repeat;

        public const string Help = "commands: screen | click ID [N] | text ID VALUE | item ID N | longitem ID N | menu ID | button positive|negative|neutral"
            + " | back | refresh ID | drag ID DX DY | view URL | web URL | cookie URL NAME=VALUE[; ...] | js NAME ARGS... | download URL | wait MS | help | quit"
            + "\n(ID is a view's id name; N counts from 0; a TextInputLayout id means its EditText)";

        /// <summary>Each printed line (or screen) as it happens.</summary>
        public static event Action<string> Printed;

        /// <summary>The device's data folder: home (HOME, the app's files) and Download.</summary>
        public static string DataDir { get; private set; }

        /// <summary>Everything printed since the last reset.</summary>
        public static IReadOnlyList<string> Lines { get { lock (PrintedLines) return PrintedLines.ToArray(); } }

        /// <summary>The activity on top, or null when the app has ended.</summary>
        public static Activity Top { get { lock (Stack) return Stack.LastOrDefault(); } }

        internal static Application App { get; private set; }
        internal static NotificationManager Notifications { get; private set; }
        internal static CookieManager Cookies { get; private set; }

        /// <summary>Powers the device on with its data folder (HOME is DIR/home, downloads go to DIR/Download) and resets it.</summary>
        public static void Start(string dataDir)
        {
            DataDir = Path.GetFullPath(dataDir);
            var home = Path.Combine(DataDir, "home");
            Directory.CreateDirectory(Path.Combine(home, "Documents")); // .NET's SpecialFolder.Personal is HOME/Documents, empty if missing
            Directory.CreateDirectory(Path.Combine(DataDir, "Download"));
            System.Environment.SetEnvironmentVariable("HOME", home);
            if (_ui == null)
            {
                _ui = new Thread(Loop) { IsBackground = true, Name = "main" };
                _ui.Start();
                DiagnosticListener.AllListeners.Subscribe(new HttpWatch());
            }
            Reset();
        }

        /// <summary>Finishes every activity and clears windows, grants, cookies, notifications and the printed lines.</summary>
        public static void Reset()
        {
            Call(() =>
            {
                lock (Stack) { Stack.ForEach(a => a.Finished = true); Stack.Clear(); }
                lock (Windows) Windows.Clear();
                lock (Grants) Grants.Clear();
                App = new Application();
                Notifications = new NotificationManager();
                Cookies = new CookieManager();
                PayTask.Paid = false;
                OS.Build.VERSION.SdkInt = OS.BuildVersionCodes.P;
                return 0;
            });
            lock (PrintedLines) PrintedLines.Clear();
        }

        /// <summary>Starts an activity of the app as the launcher does, and waits until the device is quiet.</summary>
        public static Activity Launch(Type activity)
        {
            AppRes.Init(activity.Assembly);
            var started = Call(() => Open(new Intent(App, activity).AddFlags(ActivityFlags.NewTask)));
            WaitIdle();
            return started;
        }

        /// <summary>Launches the app's activity marked MainLauncher = true.</summary>
        public static Activity LaunchMain(Assembly app) =>
            Launch(app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true));

        /// <summary>The first shown view with this id name on top (dialogs and popups first, then the activity), or null.</summary>
        public static View FindView(string idName) => Call(() => Visible(Top).FirstOrDefault(v => v.Id != 0 && v.Id == AppRes.Id("id", idName)));

        /// <summary>Waits until a printed line since the reset (from line index <paramref name="from"/>) contains the text.</summary>
        public static bool WaitFor(string contains, int timeoutMs = 10000, int from = 0)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                lock (PrintedLines) if (PrintedLines.Skip(from).Any(l => l.Contains(contains))) return true;
                if (DateTime.UtcNow > until) return false;
                Thread.Sleep(20);
            }
        }

        /// <summary>Runs one device command (see <see cref="Help"/>), waits until the device is quiet, and returns what was printed meanwhile.</summary>
        public static string Execute(string commandLine)
        {
            int start;
            lock (PrintedLines) start = PrintedLines.Count;
            var line = (commandLine ?? "").Trim();
            var cmd = line.Split(' ')[0];
            var rest = line.Substring(cmd.Length).Trim();
            try
            {
                switch (cmd)
                {
                    case "": case "quit": break;
                    case "help": Print(Help); break;
                    case "wait": Thread.Sleep(int.Parse(rest)); break;
                    case "js": Js(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)); break;
                    default: Call(() => Command(cmd, rest)); break;
                }
            }
            catch (Exception e)
            {
                Print("error: " + e.Message);
            }
            WaitIdle();
            lock (PrintedLines) return string.Join("\n", PrintedLines.Skip(start));
        }

        private static int Command(string cmd, string rest)
        {
            var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string Arg(int i) => i < args.Length ? args[i] : throw new ArgumentException("usage: " + Help.Split('|').First(h => h.Trim().StartsWith(cmd)).Trim());
            if (cmd == "view")
            {
                Open(new Intent(Intent.ActionView, Net.Uri.Parse(Arg(0))).AddFlags(ActivityFlags.NewTask));
                return 0;
            }
            var top = Top ?? throw new InvalidOperationException("the app is not running");
            switch (cmd)
            {
                case "screen":
                    Print(Screen(top));
                    break;
                case "click":
                    if (!Target(Arg(0), args.Length > 1 ? int.Parse(args[1]) : 0).PerformClick()) Print("(nothing handles a click on " + args[0] + ")");
                    break;
                case "text":
                    var field = Target(Arg(0));
                    var edit = (field as Support.Design.Widget.TextInputLayout)?.EditText ?? field as EditText ?? throw new InvalidOperationException(args[0] + " is no text field");
                    if (top.Focused != edit) { top.Focused?.Focus(false); top.Focused = edit; edit.Focus(true); }
                    edit.Text = rest.Substring(args[0].Length).TrimStart();
                    break;
                case "item":
                case "longitem":
                    var list = Target(Arg(0)) as ListView ?? throw new InvalidOperationException(args[0] + " is no list");
                    var n = int.Parse(Arg(1));
                    var row = n < list.Kids.Count ? list.Kids[n] : throw new InvalidOperationException($"{args[0]} has {list.Kids.Count} rows");
                    if (cmd == "item") list.OnItemClickListener?.OnItemClick(list, row, n, list.Adapter.GetItemId(n));
                    else list.OnItemLongClickListener?.OnItemLongClick(list, row, n, list.Adapter.GetItemId(n));
                    break;
                case "menu":
                    var id = AppRes.Id("id", Arg(0));
                    var hosts = WindowsOf(top).OfType<IMenuHost>().Reverse().Concat(TopDialog(top) == null ? Shown(top.Decor).OfType<IMenuHost>() : Enumerable.Empty<IMenuHost>());
                    var host = hosts.FirstOrDefault(h => h.Items.Items.Any(i => i.Visible && i.ItemId == id && id != 0)) ?? throw new InvalidOperationException(TopDialog(top) is Dialog over ? "a dialog covers it: " + over.Line() : "no shown menu has " + args[0]);
                    host.Select(host.Items.Items.First(i => i.ItemId == id));
                    break;
                case "button":
                    var which = Arg(0) switch { "positive" => DialogButtonType.Positive, "negative" => DialogButtonType.Negative, "neutral" => DialogButtonType.Neutral, _ => throw new ArgumentException("button positive|negative|neutral") };
                    if (!(TopDialog(top) is AlertDialog dialog && dialog.Press((int)which))) Print("(no " + args[0] + " button is shown)");
                    break;
                case "back":
                    switch (WindowsOf(top).LastOrDefault(w => w is Dialog || w is PopupMenu || w is PopupWindow p && p.Focusable))
                    {
                        case Dialog d:
                            d.OnKeyDown(Keycode.Back, new KeyEvent(Keycode.Back));
                            if (Showing(d)) Print("(the dialog stays: it cannot be cancelled)");
                            break;
                        case PopupMenu m: m.Dismiss(); break;
                        case PopupWindow p: p.Dismiss(); break;
                        default: top.OnKeyDown(Keycode.Back, new KeyEvent(Keycode.Back)); break;
                    }
                    break;
                case "refresh":
                    (Target(Arg(0)) as SwipeRefreshLayout ?? throw new InvalidOperationException(args[0] + " is no SwipeRefreshLayout")).Pull();
                    break;
                case "drag":
                    var v = Target(Arg(0));
                    float dx = float.Parse(Arg(1), CultureInfo.InvariantCulture), dy = float.Parse(Arg(2), CultureInfo.InvariantCulture);
                    v.Touch?.OnTouch(v, new MotionEvent(MotionEventActions.Down, 0, 0));
                    v.Touch?.OnTouch(v, new MotionEvent(MotionEventActions.Move, dx, dy));
                    v.Touch?.OnTouch(v, new MotionEvent(MotionEventActions.Up, dx, dy));
                    break;
                case "web":
                    Page(top).Navigate(Arg(0));
                    break;
                case "cookie":
                    foreach (var c in rest.Substring(Arg(0).Length).Split(';').Select(c => c.Trim()).Where(c => c.Length > 0)) Cookies.SetCookie(args[0], c);
                    break;
                case "download":
                    Page(top).Downloads?.OnDownloadStart(Arg(0), "Mozilla/5.0 (Linux; Android 9)", "", "application/octet-stream", -1);
                    break;
                default:
                    Print("unknown command: " + cmd + " (see help)");
                    break;
            }
            return 0;
        }

        /// <summary>The page's script calls an [Export] method of an AddJavascriptInterface object (on a worker, as the JS bridge does).</summary>
        private static void Js(string[] args)
        {
            if (args.Length == 0) throw new ArgumentException("usage: js NAME ARGS...");
            var (target, method) = Call(() => Page(Top).Interfaces.Values
                .SelectMany(o => o.GetType().GetMethods().Select(m => (o, m)))
                .FirstOrDefault(x => x.m.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name == args[0]));
            if (method == null) throw new InvalidOperationException("the page's script interface has no " + args[0]);
            var ps = method.GetParameters();
            var values = ps.Select((p, i) =>
                i + 1 >= args.Length ? (p.HasDefaultValue ? p.DefaultValue : throw new ArgumentException("missing " + p.Name))
                : p.ParameterType == typeof(string) ? string.Join(" ", args.Skip(i + 1).Take(i == ps.Length - 1 ? args.Length : 1))
                : Convert.ChangeType(args[i + 1], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            var result = method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, values, null);
            Print("returned: " + (method.ReturnType == typeof(void) ? "(nothing)" : result ?? "null"));
        }

        #region activities
        internal static void StartActivity(Context from, Intent intent)
        {
            if (from != null && !(from is Activity) && !intent.Flags.HasFlag(ActivityFlags.NewTask))
                throw new InvalidOperationException("AndroidRuntimeException: Calling startActivity() from outside of an Activity context requires the FLAG_ACTIVITY_NEW_TASK flag.");
            Post(() => Open(intent), from?.App);
        }

        /// <summary>Starts the intent's activity (or the one whose intent filter takes an ACTION_VIEW scheme); any other intent leaves the app.</summary>
        private static Activity Open(Intent intent)
        {
            // Only a VIEW intent with no MIME type is matched, and only by the filter's action and
            // data scheme. Android also checks the filter's categories and MIME types.
            var type = intent.Component ?? (intent.Action == Intent.ActionView && intent.Type == null && intent.Scheme != null
                ? AppRes.App.GetTypes().FirstOrDefault(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action) && f.DataSchemes?.Contains(intent.Scheme) == true))
                : null);
            // An intent that no activity of the app takes only prints an outside line and returns
            // null. Android would hand it to another app, or throw ActivityNotFoundException when
            // nothing takes it.
            if (type == null)
            {
                Print($"outside: {intent.Action} {intent.DataString} {intent.Type}".TrimEnd());
                return null;
            }
            var attr = type.GetCustomAttribute<ActivityAttribute>();
            var below = Top;
            // Only SingleTask reuses a running activity; SingleTop and SingleInstance start a new
            // instance like Multiple. Android instead delivers the intent through NewIntent to a
            // SingleTop activity that is already on top.
            var running = attr?.LaunchMode == LaunchMode.SingleTask ? Stack.LastOrDefault(a => a.GetType() == type) : null;
            if (running != null)
            {
                while (Top != running) Remove(Top);
                Print("activity: " + type.Name);
                running.NewIntent(intent);
                running.Resume();
                return running;
            }
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            lock (Stack) Stack.Add(activity);
            Print("activity: " + type.Name);
            activity.Create();
            activity.Resume();
            if (below != null && below.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true) Remove(below);
            return activity;
        }

        internal static void Finish(Activity activity) => Run(() =>
        {
            if (activity.Finished) return;
            var wasTop = activity == Top;
            Remove(activity);
            if (!wasTop) return;
            if (Top is Activity next)
            {
                Print("activity: " + next.GetType().Name);
                next.Resume();
            }
            else Print("app: ended (no activity left)");
        }, activity.App);

        private static void Remove(Activity activity)
        {
            activity.Finished = true;
            lock (Stack) Stack.Remove(activity);
            lock (Windows) Windows.RemoveAll(w => w.Owner == activity);
            activity.Destroy();
        }

        /// <summary>Grants the permissions the manifest declares (uses-permission), then answers the activity.</summary>
        internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode) => Post(() =>
        {
            var declared = AppRes.Manifest.Descendants("uses-permission").Select(e => (string)e.Attribute(AppRes.AndroidNs + "name")).ToList();
            lock (Grants) Grants.UnionWith(permissions.Where(declared.Contains));
            activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Granted(p) ? Permission.Granted : Permission.Denied).ToArray());
        }, activity.App);

        internal static bool Granted(string permission) { lock (Grants) return Grants.Contains(permission); }
        #endregion

        #region windows
        /// <summary>A dialog, popup window or popup menu shows over its activity; a dialog's line prints once it is drawn.</summary>
        internal static void ShowWindow(object window, Context owner) => Run(() =>
        {
            var activity = owner as Activity ?? Top;
            lock (Windows)
            {
                if (Windows.Any(w => w.Window == window)) return;
                Windows.Add((window, activity));
            }
            if (window is Dialog d) Post(() => { if (Showing(d)) Print(d.Line(), activity?.App); });
        }, owner?.App);

        internal static void HideWindow(object window) { lock (Windows) Windows.RemoveAll(w => w.Window == window); }
        internal static bool Showing(object window) { lock (Windows) return Windows.Any(w => w.Window == window); }
        private static List<object> WindowsOf(Activity a) { lock (Windows) return Windows.Where(w => w.Owner == a).Select(w => w.Window).ToList(); }
        private static Dialog TopDialog(Activity a) => WindowsOf(a).OfType<Dialog>().LastOrDefault();
        #endregion

        #region views
        /// <summary>Shown views top-down: the windows over the activity (last first), then the activity unless a dialog covers it.</summary>
        private static IEnumerable<View> Shown(Activity a)
        {
            if (a == null) return Enumerable.Empty<View>();
            var windows = WindowsOf(a);
            var roots = windows.Select(w => w is Dialog d ? d.Content : (w as PopupWindow)?.ContentView).Reverse().ToList();
            if (TopDialog(a) == null) roots.Add(a.Decor);
            return roots.SelectMany(Shown);
        }

        private static IEnumerable<View> Shown(View v)
        {
            if (v == null || v.Visibility != ViewStates.Visible) return Enumerable.Empty<View>();
            return new[] { v }.Concat(v.Children.Where(c => !(v is DrawerLayout d) || d.IsOpen(c)).SelectMany(Shown));
        }

        private static View Target(string idName, int index = 0)
        {
            var id = AppRes.Id("id", idName);
            if (id == 0) throw new InvalidOperationException("no id named " + idName);
            var found = Shown(Top).Where(v => v.Id == id).ElementAtOrDefault(index);
            if (found != null) return found;
            var dialog = TopDialog(Top);
            throw new InvalidOperationException(dialog != null && Shown(Top.Decor).Any(v => v.Id == id) ? "a dialog covers it: " + dialog.Line() : "no shown view " + idName);
        }

        /// <summary>Every shown view, also those a dialog covers.</summary>
        private static IEnumerable<View> Visible(Activity a) => a == null ? Enumerable.Empty<View>() : Shown(a).Concat(TopDialog(a) != null ? Shown(a.Decor) : Enumerable.Empty<View>());

        /// <summary>The shown page (its own script and links act whatever covers the activity).</summary>
        private static WebView Page(Activity a) => Visible(a).OfType<WebView>().FirstOrDefault() ?? throw new InvalidOperationException("no page is shown");

        internal static string Texts(View v) => v == null ? "" : string.Join(" ", Shown(v).OfType<TextView>().Select(t => t.Text).Where(t => t.Length > 0));

        internal static string Quote(string s) => "\"" + string.Concat(s.Select(c => c == '\n' ? "\\n" : c >= '\ue000' && c <= '\uf8ff' ? $"\\u{(int)c:X4}" : c.ToString())) + "\"";

        /// <summary>The top activity's name, each shown view (id name, type, text...), then its dialogs, popups and menus.</summary>
        private static string Screen(Activity a)
        {
            var sb = new StringBuilder("screen: " + a.GetType().Name);
            Tree(sb, a.Decor, 1);
            foreach (var w in WindowsOf(a))
            {
                if (w is Dialog d) { sb.Append("\n  ").Append(d.Line()); Tree(sb, d.Content, 2); }
                else if (w is PopupWindow p) { sb.Append($"\n  popup at {p.X},{p.Y}"); Tree(sb, p.ContentView, 2); }
                else if (w is IMenuHost m) { sb.Append("\n  popup menu"); Items(sb, m, 2); }
            }
            return sb.ToString();
        }

        private static void Tree(StringBuilder sb, View v, int depth)
        {
            if (v == null || v.Visibility != ViewStates.Visible) return;
            var name = v.Id != 0 && AppRes.Kind(v.Id) == "id" ? AppRes.Name(v.Id) : null;
            var text = v.Describe();
            var row = v.ParentGroup is ListView list ? $"[{list.Kids.IndexOf(v)}] " : null;
            if (name != null || text != null || row != null)
            {
                var pad = new string(' ', depth * 2);
                sb.Append('\n').Append(pad).Append(row).Append(name ?? "-").Append(' ').Append(v.TypeName ?? v.GetType().Name);
                if (text != null) sb.Append(' ').Append(text.Replace("\n", "\n" + pad));
                depth++;
            }
            foreach (var c in v.Children)
                if (!(v is DrawerLayout d) || d.IsOpen(c)) Tree(sb, c, depth);
            if (v is IMenuHost m) Items(sb, m, depth);
        }

        private static void Items(StringBuilder sb, IMenuHost m, int depth)
        {
            foreach (var i in m.Items.Items.Where(i => i.Visible))
                sb.Append('\n').Append(' ', depth * 2).Append("item ").Append(AppRes.Name(i.ItemId) ?? "-").Append(' ').Append(Quote(i.Title ?? "")).Append(i.Checked ? " *" : "");
        }
        #endregion

        #region UI thread
        private static void Loop()
        {
            foreach (var action in Queue.GetConsumingEnumerable())
            {
                // An exception thrown by queued work is printed as an error line, and the loop
                // goes on to the next action. On Android an uncaught exception on the main thread
                // ends the app.
                try { action(); }
                catch (Exception e) { Print($"error: {e.GetType().Name}: {e.Message} (in {e.TargetSite?.DeclaringType?.Name}.{e.TargetSite?.Name})"); }
                if (!_repeat) _lastWork = DateTime.UtcNow;
                Interlocked.Decrement(ref _busy);
            }
        }

        /// <summary>Queues work for the UI thread; work of an app that a reset ended is dropped.</summary>
        internal static void Post(Action action, Application app = null)
        {
            Interlocked.Increment(ref _busy);
            Queue.Add(() => { _repeat = app != null && Repeats(action.Method); if (app == null || app == App) action(); });
        }

        /// <summary>True when the app posted the same code within the last 300 ms (a ticking clock): such a tick is no fresh work to wait for.</summary>
        private static bool Repeats(MethodInfo code)
        {
            var now = DateTime.UtcNow;
            var seen = LastRun.TryGetValue(code, out var last) && now - last < TimeSpan.FromMilliseconds(300);
            LastRun[code] = now;
            return seen;
        }

        /// <summary>Runs on the UI thread: at once when already on it, else queued.</summary>
        internal static void Run(Action action, Application app = null)
        {
            if (Thread.CurrentThread == _ui) action();
            else Post(action, app);
        }

        private static T Call<T>(Func<T> f)
        {
            if (Thread.CurrentThread == _ui) return f();
            T result = default;
            ExceptionDispatchInfo error = null;
            using var done = new ManualResetEventSlim();
            Post(() =>
            {
                try { result = f(); }
                catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                finally { done.Set(); }
            });
            done.Wait();
            error?.Throw();
            return result;
        }

        /// <summary>Waits until the UI thread and the app's HTTP calls have been quiet for 300 ms (5 s at most).</summary>
        public static void WaitIdle()
        {
            var until = DateTime.UtcNow.AddSeconds(5);
            while (DateTime.UtcNow < until && (_busy > 0 || _http > 0 || DateTime.UtcNow - _lastWork < TimeSpan.FromMilliseconds(300))) Thread.Sleep(20);
        }

        internal static void Print(string line, Application app = null)
        {
            if (app != null && app != App) return;
            lock (PrintedLines)
            {
                PrintedLines.Add(line);
                Printed?.Invoke(line);
            }
        }

        /// <summary>Counts the HTTP requests in flight (from HttpClient's diagnostic events), so WaitIdle waits for answers.</summary>
        private sealed class HttpWatch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
        {
            public void OnNext(DiagnosticListener listener)
            {
                if (listener.Name == "HttpHandlerDiagnosticListener") listener.Subscribe(this);
            }

            public void OnNext(KeyValuePair<string, object> e)
            {
                if (e.Key.EndsWith("HttpRequestOut.Start")) Interlocked.Increment(ref _http);
                else if (e.Key.EndsWith("HttpRequestOut.Stop"))
                {
                    Interlocked.Decrement(ref _http);
                    _lastWork = DateTime.UtcNow;
                }
            }

            public void OnCompleted() { }
            public void OnError(Exception error) { }
        }
        #endregion
    }
}
