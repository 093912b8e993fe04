/*
 * Shows a drawer of task trees loaded through IxbeNorToolManager and lets the user override each
 * node's run settings, which are kept in the ConfigHelper config. It runs chosen nodes on
 * background tasks, tracking progress text per node and writing an HTML log into a WebView.
 * Tapping a group pushes a TaskTreeAdapter onto a stack, and the back icon pops to the parent
 * level. StartTask walks the tree recursively, merging a stored TaskSetting over the node's
 * defaults, checking the member's coin balance and repeating each leaf Times times, either in
 * sequence or concurrently. A second path schedules nodes: AddTimedTasks records a
 * TaskTimedSetting with Status 0, and a 100 ms timer starts any that are due, moving them through
 * 1 (running) to 2 (finished) or 3 (cancelled). The timed lists are shared between the UI thread
 * and timer pool threads under a lock on _timedtaskSettings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Widget;
using Android.Text.Method;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Newtonsoft.Json.Linq;
using IxbeNor.App.Core;
using IxbeNor.App.ToolCore;
using IxbeNor.App.ToolCore.Models;
using IxbeNor.Android.Main.Adspters;
using IxbeNor.Android.Main.MyView;

using Timer = System.Timers.Timer;
using IOPath = System.IO.Path;
using IOFile = System.IO.File;
using System.Security.Cryptography;
using IxbeNor.Http;
using Android.Net;

namespace IxbeNor.Android.Main.Fragments
{
    /// <summary>
    /// Implements every listener interface itself, so each OnClick, OnItemClick, OnItemLongClick
    /// and OnMenuItemClick is one switch on the view, list or menu id. All views and collections
    /// are set up in OnActivityCreated, and the handlers assume that has already run.
    /// </summary>
    public class ITreeListFragment : global::Android.App.Fragment, View.IOnClickListener, AdapterView.IOnItemClickListener, AdapterView.IOnItemLongClickListener, PopupMenu.IOnMenuItemClickListener, SwipeRefreshLayout.IOnRefreshListener, View.IOnTouchListener
    {
        SwipeRefreshLayout _swipeRefreshLayout;
        TextView _IcontextView;
        ListView _listView;
        ListView _tlistView;
        DrawerLayout _listdrawerLayout;
        CustomProgressDialog _cpdialog;

        PopupMenu _popupMenu;
        PopupWindow _setpopup;
        EditText _setpopup_times_editText;
        EditText _setpopup_interval_editText;
        CheckBox _setpopup_anync_checkBox;
        CheckBox _setpopup_auto_checkBox;
        View _selectview;
        /// <summary>
        /// TreeNodeId of the node last targeted by a row button, a context menu or a timed edit
        /// button. SetPopupSave, SetPopupClear, OnMenuItemClick and the start-time OK button all
        /// act on whichever of these set it last.
        /// </summary>
        Guid _setpopup_guid;
        /// <summary>
        /// The stored setting being edited, or null when the node has none yet. SetPopupSave treats
        /// null as the signal to create and add a new entry.
        /// </summary>
        TaskSetting _setpopup_setting;

        /// <summary>
        /// The same list object that is stored in ConfInfo["TaskSettings"], so
        /// ConfigHelper.SaveConfig writes every change made here.
        /// </summary>
        List<TaskSetting> _taskSettings;
        /// <summary>
        /// Token source for the single manual run held in _mtask. The start button cancels through
        /// it when CanRunNewTask is false.
        /// </summary>
        CancellationTokenSource _cts;
        Task _mtask;
        /// <summary>
        /// Progress text per TreeNodeId, which GetStateStr hands to the task adapter. Worker tasks
        /// write it while the UI reads it, hence the concurrent dictionary.
        /// </summary>
        ConcurrentDictionary<Guid, String> _taskState;

        TreeListAdapter _mlistadapter;
        TaskTreeAdapter _tlistadapter;
        /// <summary>
        /// One adapter per drilled-in level of the right drawer. The bottom entry is the level
        /// opened from the main list, and _tlistadapter always points to the top entry.
        /// </summary>
        Stack<TaskTreeAdapter> _taskTreeAdapters;

        //log
        WebView _logwebView;
        TextView _logtextview;

        Button _start_bt;

        //Settings
        PopupWindow _timedsetpopup;
        EditText _task_starttime_date_textView;
        EditText _task_starttime_h_textView;
        EditText _task_starttime_m_textView;
        EditText _task_starttime_s_textView;


        //Timed
        PopupWindow _timedtasklistpopup;
        /// <summary>
        /// Set to the current time whenever OnHiddenChanged does not start a reload.
        /// </summary>
        DateTime? lasthiddenTime;
        TextView _itimetask_tree_list_fonticon_close;
        TextView _showtime_textview;
        ListView _itimetlistview;
        /// <summary>
        /// Root nodes that have been scheduled, in the order they were added. Scheduling the same
        /// object again does not add a second entry.
        /// </summary>
        List<TaskTree> _itimedtasktreelist;
        /// <summary>
        /// Levels of the timed-task popup list; only the bottom level carries schedule entries.
        /// </summary>
        Stack<TaskTreeAdapter> _timedtaskTreeAdapters;
        /// <summary>
        /// Last started run per scheduled node, keyed by TreeNodeId. A later run of the same node
        /// overwrites the entry, as it does in _runtaskTokenSource.
        /// </summary>
        Dictionary<Guid, Task> _runtasks;
        Dictionary<Guid, CancellationTokenSource> _runtaskTokenSource;
        /// <summary>
        /// Schedule entries, at most one per node object added through AddTimedTasks. This list is
        /// also the lock object that guards all of the timed collections.
        /// </summary>
        List<TaskTimedSetting> _timedtaskSettings;

        /// <summary>
        /// Drag state for the timed popup: orgX and orgY hold the screen point of the touch-down,
        /// and the offsets are measured from that point.
        /// </summary>
        int orgX, orgY, offsetX, offsetY;
        //Timed Popup
        TextView _timedtask_close_btn;
        /// <summary>
        /// Polls the schedule; Timer_Elapsed runs on thread-pool threads, not on the UI thread.
        /// </summary>
        Timer _timer;
        
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

        }
        /// <summary>
        /// Only inflates the layout here. Wiring happens in OnActivityCreated, which looks views up
        /// through Activity once the activity's view tree exists.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.fragment_tree_list, container, false);
            return view;
        }
        /// <summary>
        /// Order matters here: views are looked up first, then the three popups are built (the
        /// timed list popup also starts the timer), then the collections are created and the saved
        /// settings are loaded, and only then is the main list fetched in the background.
        /// </summary>
        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            //获取顶级任务列表

            _swipeRefreshLayout = Activity.FindViewById<SwipeRefreshLayout>(Resource.Id.swipeRefreshLayout);
            _swipeRefreshLayout.SetOnRefreshListener(this);



            // The log page is loaded once. WriteLogHtml later calls a log() function inside it, so
            // JavaScript must stay enabled.
            _logwebView = Activity.FindViewById<WebView>(Resource.Id.log_webview);
            var ws = _logwebView.Settings;
            ws.JavaScriptEnabled = true;            //如果访问的页面中有Javascript，则WebView必须设置支持Javascript
            ws.JavaScriptCanOpenWindowsAutomatically = true;
            ws.DomStorageEnabled = true;
            // MixedContentMode exists only from API level 21, so older devices skip it.
            if ((int)Build.VERSION.SdkInt >= 21) ws.MixedContentMode = MixedContentHandling.AlwaysAllow;
            // LogWebClient routes link clicks inside the log away from this WebView.
            var logWebClient = new LogWebClient();
            _logwebView.SetWebViewClient(logWebClient);
            _logwebView.LoadUrl("file:///android_asset/Html/log.html");


            _logtextview = Activity.FindViewById<TextView>(Resource.Id.log_textview);
            // Lets the TextView scroll its own text, which WriteLog relies on when it calls
            // ScrollTo.
            _logtextview.MovementMethod = ScrollingMovementMethod.Instance;

            _swipeRefreshLayout.SetColorSchemeColors(global::Android.Support.V4.Content.ContextCompat.GetColor(Activity, Resource.Color.design_textinput_error_color_dark),
                global::Android.Support.V4.Content.ContextCompat.GetColor(Activity, Resource.Color.design_textinput_error_color_dark),
                global::Android.Support.V4.Content.ContextCompat.GetColor(Activity, Resource.Color.design_textinput_error_color_light),
                global::Android.Support.V4.Content.ContextCompat.GetColor(Activity, Resource.Color.design_fab_stroke_end_outer_color));

            // The main list only opens groups, while the task list below also uses long press to
            // open the action menu.
            _listView = Activity.FindViewById<ListView>(Resource.Id.list_drawer);
            _listView.OnItemClickListener = this;
            _tlistView = Activity.FindViewById<ListView>(Resource.Id.tlist_drawer);
            _tlistView.OnItemClickListener = this;
            _tlistView.OnItemLongClickListener = this;

            // The drawer is looked up in the fragment's own view, unlike the other views, which
            // are found through the Activity.
            _listdrawerLayout = View.FindViewById<DrawerLayout>(Resource.Id.drawer_layout);

            _IcontextView = Activity.FindViewById<TextView>(Resource.Id.itask_tree_list_fonticon);
            _IcontextView.SetOnClickListener(this);

            _start_bt = Activity.FindViewById<Button>(Resource.Id.start_bt);
            _start_bt.SetOnClickListener(this);
            TextView timedtask_bt = Activity.FindViewById<TextView>(Resource.Id.timedtask_btn);
            timedtask_bt.SetOnClickListener(this);

            _cpdialog = new CustomProgressDialog(Activity, 10000);

            // InitTimedTaskListPopup also starts the 100 ms timer.
            InitSetPopup();
            InitTimedTaskListPopup();
            InitTimedSetPopup();

            _itimedtasktreelist = new List<TaskTree>();
            _timedtaskTreeAdapters = new Stack<TaskTreeAdapter>();
            _taskTreeAdapters = new Stack<TaskTreeAdapter>();
            _runtasks = new Dictionary<Guid, Task>();
            _runtaskTokenSource = new Dictionary<Guid, CancellationTokenSource>();
            _timedtaskSettings = new List<TaskTimedSetting>();

            // The stored value can take three forms: absent, a JArray as read back from JSON, or a
            // list already converted earlier. The first two are replaced by a live
            // List<TaskSetting> so that later edits go into the saved config.
            if (!ConfigHelper.Instance.ConfInfo.ContainsKey("TaskSettings"))
            {
                _taskSettings = new List<TaskSetting>();
                ConfigHelper.Instance.ConfInfo["TaskSettings"] = _taskSettings;
            }
            else if (ConfigHelper.Instance.ConfInfo["TaskSettings"].GetType() == typeof(JArray))
            {
                // Each JSON element becomes a TaskSetting through ToObject before the list
                // replaces the raw array.
                _taskSettings = ((JArray)ConfigHelper.Instance.ConfInfo["TaskSettings"]).Select(t => t.ToObject<TaskSetting>()).ToList();
                ConfigHelper.Instance.ConfInfo["TaskSettings"] = _taskSettings;
            }
            else
            {
                _taskSettings = (List<TaskSetting>)ConfigHelper.Instance.ConfInfo["TaskSettings"];
            }


            _taskState = new ConcurrentDictionary<Guid, string>();

            // Copies the main manager's GET and POST delegates onto the tool manager before any
            // tool call is made.
            IxbeNorToolManager.Instance.MainSendDataByGET = IxbeNorManager.Instance.MainSendDataByGET;
            IxbeNorToolManager.Instance.MainSendDataByPost = IxbeNorManager.Instance.MainSendDataByPost;
            // Runs on a pool thread; InitializationMList marshals its own UI work back with
            // RunOnUiThread.
            Task.Run(() => { InitializationMList(); });
        }
        /// <summary>
        /// Builds the per-node settings popup with fields for Times, Interval and the async and
        /// auto flags. Its save and clear buttons go through OnClick to SetPopupSave and
        /// SetPopupClear.
        /// </summary>
        private void InitSetPopup()
        {
            var v = Activity.LayoutInflater.Inflate(Resource.Layout.task_tree_list_fonticon_set_popup, null);
            _setpopup = new PopupWindow(v);

            _setpopup.SetBackgroundDrawable(global::Android.Support.V4.Content.ContextCompat.GetDrawable(Activity.ApplicationContext, Resource.Drawable.background));
            //then create popupwindow,and set width and height.

            DisplayMetrics metrics = new DisplayMetrics();
            Activity.WindowManager.DefaultDisplay.GetMetrics(metrics);
            // The size is given in dp and converted to pixels using the screen density read just
            // above.
            _setpopup.Width = DensityUtil.dip2px(100, metrics.Density);
            _setpopup.Height = DensityUtil.dip2px(200, metrics.Density);

            //set status of outside touch allowed if popupwindow is focusable.
            _setpopup.Focusable = true;
            // A focusable popup lets its EditTexts take input, and OutsideTouchable lets a tap
            // outside dismiss it.
            _setpopup.OutsideTouchable = true;


            _setpopup_times_editText = v.FindViewById<EditText>(Resource.Id.task_tree_list_settings_times);
            _setpopup_interval_editText = v.FindViewById<EditText>(Resource.Id.task_tree_list_settings_interval);
            _setpopup_anync_checkBox = v.FindViewById<CheckBox>(Resource.Id.task_tree_list_settings_anync);
            _setpopup_auto_checkBox = v.FindViewById<CheckBox>(Resource.Id.task_tree_list_settings_auto);
            v.FindViewById<TextView>(Resource.Id.task_tree_list_settings_save).SetOnClickListener(this);
            v.FindViewById<TextView>(Resource.Id.task_tree_list_settings_clear).SetOnClickListener(this);
        }

        /// <summary>
        /// Builds the start-time popup with a date field and separate hour, minute and second
        /// fields. Its OK button goes through OnClick, and the time is read back by
        /// TryGetPopupTime.
        /// </summary>
        private void InitTimedSetPopup()
        {
            var v = Activity.LayoutInflater.Inflate(Resource.Layout.timedtaskset, null);
            _timedsetpopup = new PopupWindow(v);
            _timedsetpopup.SetBackgroundDrawable(global::Android.Support.V4.Content.ContextCompat.GetDrawable(Activity.ApplicationContext, Resource.Drawable.background));
            DisplayMetrics metrics = new DisplayMetrics();
            Activity.WindowManager.DefaultDisplay.GetMetrics(metrics);
            _timedsetpopup.Width = DensityUtil.dip2px(180, metrics.Density);
            _timedsetpopup.Height = DensityUtil.dip2px(160, metrics.Density);
            _timedsetpopup.Focusable = true;
            _timedsetpopup.OutsideTouchable = true;
            _task_starttime_date_textView = v.FindViewById<EditText>(Resource.Id.task_starttime_date);
            _task_starttime_h_textView = v.FindViewById<EditText>(Resource.Id.task_starttime_h);
            _task_starttime_m_textView = v.FindViewById<EditText>(Resource.Id.task_starttime_m);
            _task_starttime_s_textView = v.FindViewById<EditText>(Resource.Id.task_starttime_s);
            v.FindViewById<TextView>(Resource.Id.task_starttime_ok_btn).SetOnClickListener(this);
        }

        /// <summary>
        /// Fills the four fields so that TryGetPopupTime can parse them back. For example, a time
        /// of 9:05:00 gives the fields "9", "5" and "0".
        /// </summary>
        private void SetPopupTime(DateTime date)
        {
            _task_starttime_date_textView.Text = date.ToShortDateString();
            _task_starttime_h_textView.Text = date.Hour.ToString();
            _task_starttime_m_textView.Text = date.Minute.ToString();
            _task_starttime_s_textView.Text = date.Second.ToString();
        }

        /// <summary>
        /// Joins the fields as "date h:m:s" and parses the result with the current culture. For
        /// example, date text D with "9", "5" and "0" becomes "D 9:5:0". Returns false on text that
        /// cannot be parsed, and the caller then shows a format error.
        /// </summary>
        private bool TryGetPopupTime(out DateTime date)
        {
            var data = _task_starttime_date_textView.Text;
            var h = _task_starttime_h_textView.Text;
            var m = _task_starttime_m_textView.Text;
            var s = _task_starttime_s_textView.Text;
            return DateTime.TryParse(data + " " + h + ":" + m + ":" + s, out date);
        }

        /// <summary>
        /// Builds the floating timed-task list. It can be dragged by its move button through
        /// OnTouch, and its close button either pops a level or dismisses it.
        /// </summary>
        private void InitTimedTaskListPopup()
        {
            var v = Activity.LayoutInflater.Inflate(Resource.Layout.time_task_list, null);
            _timedtasklistpopup = new PopupWindow(v);
            DisplayMetrics metrics = new DisplayMetrics();
            Activity.WindowManager.DefaultDisplay.GetMetrics(metrics);
            _itimetask_tree_list_fonticon_close = v.FindViewById<TextView>(Resource.Id.timedtask_close_btn);
            _showtime_textview = v.FindViewById<TextView>(Resource.Id.timedtask_showtime);
            _itimetlistview = v.FindViewById<ListView>(Resource.Id.itimetlist_drawer);
            _itimetlistview.OnItemClickListener = this;
            _itimetlistview.OnItemLongClickListener = this;
            v.FindViewById<TextView>(Resource.Id.timedtask_move_btn).SetOnTouchListener(this);

            //Timedtask  popup close btn
            _timedtask_close_btn = v.FindViewById<TextView>(Resource.Id.timedtask_close_btn);
            _timedtask_close_btn.SetOnClickListener(this);

            // Ticks every 100 ms from now on. OnDestroy disposes the timer.
            _timer = new Timer();
            _timer.Interval = 100;
            _timer.Elapsed += Timer_Elapsed;
            _timer.Enabled = true;
        }

        /// <summary>
        /// Fills the settings popup for the node whose id is in the row button's tag. A stored
        /// setting wins over the node's own defaults, and _setpopup_setting is left null when no
        /// setting is stored.
        /// </summary>
        private void SetPopupShow(View v, string guid)
        {
            // Guid.Parse throws if the tag is not a Guid string.
            _setpopup_guid = Guid.Parse(guid);
            if (_taskSettings.Any(t => t.TreeNodeId == _setpopup_guid))
            {
                _setpopup_setting = _taskSettings.First(t => t.TreeNodeId == _setpopup_guid);
                _setpopup_times_editText.Text = _setpopup_setting.Times.ToString();
                _setpopup_interval_editText.Text = _setpopup_setting.Interval.ToString();
                _setpopup_anync_checkBox.Checked = _setpopup_setting.IsAnync;
                _setpopup_auto_checkBox.Checked = _setpopup_setting.IsAuto;
            }
            else
            {
                // The node must be in the current level's Tasks, because First throws when nothing
                // matches.
                var task = _tlistadapter.Tasks.First(t => t.TreeNodeId == _setpopup_guid);
                _setpopup_times_editText.Text = task.Times.ToString();
                _setpopup_interval_editText.Text = task.Interval.ToString();
                _setpopup_anync_checkBox.Checked = task.IsAnync;
                _setpopup_auto_checkBox.Checked = task.IsAuto;
                _setpopup_setting = null;
            }
            _setpopup.ShowAsDropDown(v, 0, 0);
        }

        /// <summary>
        /// Creates a stored setting on first save, then copies the node name and all four fields
        /// into it and persists the whole config.
        /// </summary>
        private void SetPopupSave()
        {
            if (_setpopup_setting == null)
            {
                _setpopup_setting = new TaskSetting() { Guid = Guid.NewGuid(), TreeNodeId = _setpopup_guid };
                _taskSettings.Add(_setpopup_setting);
            }
            _setpopup_setting.Name = _tlistadapter.Tasks.First(t => t.TreeNodeId == _setpopup_guid).Name;
            // A blank field becomes 0, and non-numeric text makes int.Parse throw. Times 0 means
            // StartTask runs the node zero times, because Enumerable.Range(0, 0) is empty.
            _setpopup_setting.Times = string.IsNullOrWhiteSpace(_setpopup_times_editText.Text) ? 0 : int.Parse(_setpopup_times_editText.Text);
            _setpopup_setting.Interval = string.IsNullOrWhiteSpace(_setpopup_interval_editText.Text) ? 0 : int.Parse(_setpopup_interval_editText.Text);
            _setpopup_setting.IsAnync = _setpopup_anync_checkBox.Checked;
            _setpopup_setting.IsAuto = _setpopup_auto_checkBox.Checked;
            // Saves the whole config, which already holds this setting because _taskSettings is
            // the same list object as the config entry.
            ConfigHelper.Instance.SaveConfig();
            Toast.MakeText(Activity.ApplicationContext, "保存本地设置成功", ToastLength.Short).Show();
            _setpopup.Dismiss();
        }
        /// <summary>
        /// Removes every stored setting for the node, so StartTask and GetSettingStr fall back to
        /// the node's own defaults.
        /// </summary>
        private void SetPopupClear()
        {
            _taskSettings.RemoveAll(t => t.TreeNodeId == _setpopup_guid);
            ConfigHelper.Instance.SaveConfig();
            Toast.MakeText(Activity.ApplicationContext, "清除本地设置成功！", ToastLength.Short).Show();
            _setpopup.Dismiss();
        }

        /// <summary>
        /// Schedules a node to run at starttime and rebuilds the popup's root adapter over all
        /// scheduled nodes. Called on the UI thread, both directly and through StartTask's
        /// callback.
        /// </summary>
        public void AddTimedTasks(TaskTree task, DateTime starttime)
        {
            // The timer reads these lists on a pool thread: it holds the same lock.
            lock (_timedtaskSettings)
            {
                // Nodes are compared by reference. Scheduling the same object again replaces its
                // schedule entry instead of listing the node twice.
                if (_itimedtasktreelist.Any(t => t == task))
                {
                    _timedtaskSettings.RemoveAll(t => t.TreeNodeId == task.TreeNodeId);
                }
                else
                {
                    _itimedtasktreelist.Add(task);
                }
                // A new entry is pending with Status 0. The timer starts it once RunTime is in the
                // past.
                _timedtaskSettings.Add(new TaskTimedSetting() { Guid = Guid.NewGuid(), TreeNodeId = task.TreeNodeId, Name = task.Name, Status = 0, RunTime = starttime, CreateTime = DateTime.Now });
            }
            // A fresh adapter over the whole list, and the stack is reset to that single level, so
            // any drilled-in view in the popup returns to the root.
            var tadapter = new TaskTreeAdapter(Activity, _itimedtasktreelist);
            tadapter.ButtonText = GetString(Resource.String.icon_edit);
            tadapter.ButtonOnClick = TimeTaskSetbtOnClick;
            tadapter.GetStateStr = GetTimedTaskStateStr;
            tadapter.GetButtonTextStr = GetTimedTaskButtonTextStr;
            _timedtaskTreeAdapters.Clear();
            _timedtaskTreeAdapters.Push(tadapter);
            _itimetlistview.Adapter = tadapter;
        }

        private void Timer_Elapsed(object sender, EventArgs e)
        {
            // Ticks come on pool threads and may overlap, while the timed lists change on the UI
            // thread: under this lock each due setting is picked up and started once.
            lock (_timedtaskSettings)
            {
                // Takes a snapshot of the due, pending entries. For example, an entry with RunTime
                // 10:00:00 is picked up by the first tick after that time, and setting Status 1
                // below keeps every later tick from matching it.
                var rtasks = _timedtaskSettings.Where(t => t.Status == 0 && t.RunTime < DateTime.Now).ToList();
                foreach (var item in rtasks)
                {
                    var src = new CancellationTokenSource();
                    // The scheduled node is found by TreeNodeId among the scheduled roots.
                    var se = _itimedtasktreelist.First(t => t.TreeNodeId == item.TreeNodeId);
                    // The task is created unstarted so that it and its token source are registered
                    // before it runs, which lets the stop menu and the edit button find the token.
                    // IsUse true runs the node whatever its auto flag is.
                    var runtask = new Task(() =>
                    {
                        StartTask(new List<TaskTree>() { se }, src.Token, true);
                        // After StartTask returns, a cancelled token marks the entry 3, otherwise
                        // 2.
                        if (src.IsCancellationRequested)
                        {
                            item.Status = 3;
                        }
                        else
                        {
                            item.Status = 2;
                        }
                        // Redraws only while the popup is showing. The ?. guards only against a
                        // null adapter, not against an empty stack.
                        if (_timedtasklistpopup.IsShowing)
                            Activity.RunOnUiThread(() => {
                                _timedtaskTreeAdapters.Peek()?.NotifyDataSetChanged();
                            });
                    });
                    _runtasks[item.TreeNodeId] = runtask;
                    _runtaskTokenSource[item.TreeNodeId] = src;
                    // Marked running while still under the lock and before Start, so an
                    // overlapping tick cannot start the same entry twice.
                    item.Status = 1;
                    runtask.Start();
                    if (_timedtasklistpopup.IsShowing)
                        Activity.RunOnUiThread(() => {
                            _timedtaskTreeAdapters.Peek()?.NotifyDataSetChanged();
                        });
                }
            }
            // Refreshes the clock line on every tick while the popup is visible.
            if (_timedtasklistpopup.IsShowing)
                Activity.RunOnUiThread(() => {
                    _showtime_textview.Text = "当前时间：" + DateTime.Now;
                });
        }

        
        /// <summary>
        /// Handles the button on a timed row, whose tag holds the TreeNodeId. For Status 0, 2 or 3
        /// it opens the start-time popup prefilled with the current RunTime, and OK then
        /// reschedules the node through AddTimedTasks. For Status 1 it cancels the running token,
        /// and the run's own task later sets Status 3.
        /// </summary>
        private void TimeTaskSetbtOnClick(View v)
        {
            _setpopup_guid = Guid.Parse(v.Tag.ToString());
            var timesetting = _timedtaskSettings.FirstOrDefault(t => t.TreeNodeId == _setpopup_guid);
            switch (timesetting.Status)
            {
                case 0:
                case 2:
                case 3:
                    // Raises the popup's content above the timed list popup it is opened from.
                    _timedsetpopup.ContentView.BringToFront();
                    SetPopupTime(timesetting.RunTime);
                    _timedsetpopup.ShowAtLocation(this.View, GravityFlags.Center, 0, 0);
                    break;
                case 1:
                    lock (_timedtaskSettings)
                    {
                        // Cancel is called at most once per token source.
                        if (!_runtaskTokenSource[timesetting.TreeNodeId].IsCancellationRequested)
                        {
                            _runtaskTokenSource[timesetting.TreeNodeId].Cancel();
                            Activity.RunOnUiThread(() => {
                                _timedtaskTreeAdapters.Peek()?.NotifyDataSetChanged();
                            });
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Row text for the timed list: a status label, plus the planned run time while the entry
        /// is pending. Returns null when the node has no schedule entry.
        /// </summary>
        private string GetTimedTaskStateStr(string arg)
        {
            var cid = Guid.Parse(arg);
            var st = _timedtaskSettings.FirstOrDefault(t=>t.TreeNodeId==cid);
            if (st == null) return null;
            var sb = new StringBuilder();
            switch (st.Status)
            {
                case 0:
                    sb.AppendLine("未执行");
                    sb.AppendLine("执行时间：" + st.RunTime);
                    break;
                case 1:
                    sb.AppendLine("执行中");
                    break;
                case 2:
                    sb.AppendLine("执行完毕");
                    break;
                case 3:
                    sb.AppendLine("已取消");
                    break;
            }
            return sb.ToString();
        }
        /// <summary>
        /// Picks the row button's icon glyph from the status. Returns an empty string when there is
        /// no entry or the status is unknown.
        /// </summary>
        private string GetTimedTaskButtonTextStr(string guid)
        {
            var cid = Guid.Parse(guid);
            var st = _timedtaskSettings.FirstOrDefault(t => t.TreeNodeId == cid);
            if (st == null) return "";

            switch (st.Status)
            {
                case 0:
                    return "\uE827";
                case 1:
                    return "\uE7B9";
                case 2:
                    return "\uE79B";
                case 3:
                    return "\uE79A";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Summary for a task row, built from the coin cost, the VIP coin cost and the effective
        /// auto, async, times and interval values. Values taken from a stored setting are marked
        /// with the icon_edit string. Returns an empty string when the node is not in the current
        /// level.
        /// </summary>
        private string GetSettingStr(string guid)
        {
            var id = Guid.Parse(guid);
            if (_tlistadapter.Tasks.Any(t => t.TreeNodeId == id))
            {
                var task = _tlistadapter.Tasks.First(t => t.TreeNodeId == id);
                if (_taskSettings.Any(t => t.TreeNodeId == id))
                {
                    var setting = _taskSettings.First(t => t.TreeNodeId == id);
                    return string.Format("{0} {1}\n{2}{3} {4}\n{5}{6}{7}执行\n{8}{9}次\n{10}间隔{11}毫秒",
                        task.Coin, GetString(Resource.String.tasktree_coin),
                        GetString(Resource.String.tasktree_vipcoin), task.Vipcoin, GetString(Resource.String.tasktree_coin),
                        GetString(Resource.String.icon_edit), setting.IsAuto ? "自动" : "", setting.IsAnync ? "异步" : "同步",
                        GetString(Resource.String.icon_edit), setting.Times,
                        GetString(Resource.String.icon_edit), setting.Interval);
                }
                else
                {
                    return string.Format("{0} {1}\n{2}{3} {4}\n{5}{6}执行\n{7}次\n间隔{8}毫秒",
                        task.Coin, GetString(Resource.String.tasktree_coin),
                        GetString(Resource.String.tasktree_vipcoin), task.Vipcoin, GetString(Resource.String.tasktree_coin),
                        task.IsAuto ? "自动" : "", task.IsAnync ? "异步" : "同步",
                        task.Times,
                        task.Interval);
                }
            }

            return "";
        }

        /// <summary>
        /// Returns the node's progress text, or null when no run has written any state for it.
        /// </summary>
        private string GetStateStr(string guid)
        {
            var id = Guid.Parse(guid);
            if (_taskState.ContainsKey(id))
            {
                return _taskState[id];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Fetches the top-level tree and installs it in the main list. It runs on a pool thread,
        /// so the dialog and adapter changes go through RunOnUiThread. Any exception is shown as a
        /// toast and still hides the dialog. Called from OnActivityCreated, OnHiddenChanged and
        /// OnRefresh.
        /// </summary>
        public void InitializationMList()
        {
            try
            {
                Activity.RunOnUiThread(() =>
                {
                    _cpdialog.Show();
                });
                // The adapter is built on this background thread; only the assignment to the
                // ListView happens on the UI thread.
                var treelist = IxbeNorToolManager.Instance.GetITaskTreeNode();
                _mlistadapter = new TreeListAdapter(Activity, treelist);
                Activity.RunOnUiThread(() =>
                {
                    _listView.Adapter = _mlistadapter;
                    _cpdialog.Hide();
                });
            }
            catch (Exception ex)
            {
                Activity.RunOnUiThread(() =>
                {
                    Toast.MakeText(Activity.ApplicationContext, ex.Message, ToastLength.Short).Show();
                    _cpdialog.Hide();
                });
            }
        }
        /// <summary>
        /// Routes every click by view id: drawer and popup navigation, the settings popup, the
        /// start and cancel toggle, and scheduling.
        /// </summary>
        public void OnClick(View v)
        {
            var id = v.Id;
            switch (id)
            {
                case Resource.Id.itask_tree_list_fonticon:
                    // With more than one level on the stack, the icon goes back one level. At the
                    // root level it closes the right drawer.
                    if (_taskTreeAdapters != null && _taskTreeAdapters.Count > 1)
                    {
                        _taskTreeAdapters.Pop();
                        _tlistadapter = _taskTreeAdapters.Peek();
                        _tlistView.Adapter = _tlistadapter;
                        RefreshIconTextView();
                    }
                    else
                    {
                        _listdrawerLayout.CloseDrawer((int)GravityFlags.Right);
                    }
                    break;

                case Resource.Id.timedtask_close_btn:
                    // The same back-or-close rule, applied to the timed popup's stack.
                    if (_timedtaskTreeAdapters != null && _timedtaskTreeAdapters.Count > 1)
                    {
                        _timedtaskTreeAdapters.Pop();
                        _itimetlistview.Adapter = _timedtaskTreeAdapters.Peek();
                        RefreshTimedCloseButton();
                    }
                    else
                    {
                        _timedtasklistpopup.Dismiss();
                    }
                    break;

                // The row button's tag holds the node's TreeNodeId as a string.
                case Resource.Id.taskTreelist_buttonTextView:
                    SetPopupShow(v, v.Tag.ToString());
                    break;
                case Resource.Id.task_tree_list_settings_save:
                    SetPopupSave();
                    // Redraws the list so GetSettingStr shows the saved or cleared values.
                    _tlistadapter.NotifyDataSetChanged();
                    break;
                case Resource.Id.task_tree_list_settings_clear:
                    SetPopupClear();
                    _tlistadapter.NotifyDataSetChanged();
                    break;

                // Acts as a toggle. With no active run it starts every node in the current level
                // with IsUse false, so only nodes whose effective setting is auto run; otherwise
                // it cancels the active run.
                case Resource.Id.start_bt:
                    if (_tlistadapter == null) return;
                    if (CanRunNewTask())
                    {
                        _cts = new CancellationTokenSource();
                        // The lambda reads the _cts field when it runs, and switches the button
                        // label to its cancel text for the length of the run.
                        _mtask = new Task(() =>
                        {
                            Activity.RunOnUiThread(() => { _start_bt.Text = "取消任务"; });
                            StartTask(_tlistadapter.Tasks, _cts.Token);
                            WriteLogHtml("info", "系统消息：任务执行结束！！！", "");
                            Activity.RunOnUiThread(() => { _start_bt.Text = "执行任务"; });
                        }, _cts.Token);
                        _mtask.Start();
                    }
                    else
                    {
                        // Cancelling only signals. StartTask checks the token between nodes and
                        // during interval waits.
                        if (!_cts.IsCancellationRequested) _cts.Cancel();
                    }

                    break;


                // Confirms a start time. On a valid time it shows the timed list popup, sized to
                // 80% of the fragment's width and as tall as that width, and schedules the node.
                case Resource.Id.task_starttime_ok_btn:
                    if (TryGetPopupTime(out var date))
                    {
                        _timedsetpopup.Dismiss();
                        if (!_timedtasklistpopup.IsShowing)
                        {
                            _timedtasklistpopup.Width = (int)(this.View.Width * 0.8);
                            _timedtasklistpopup.Height = this.View.Width;
                            _timedtasklistpopup.ShowAtLocation(this.View, GravityFlags.Center, 0, 0);
                        }
                        // Looks in the current task level first and falls back to the scheduled
                        // nodes. This covers rescheduling from the timed popup when that node is
                        // not in the open level. With no task level open, the ?. yields null and
                        // the fallback is used.
                        var task = _tlistadapter?.Tasks.FirstOrDefault(t => t.TreeNodeId == _setpopup_guid) ?? _itimedtasktreelist.First(t => t.TreeNodeId == _setpopup_guid);
                        AddTimedTasks(task, date);
                    }
                    else
                    {
                        Toast.MakeText(Activity.ApplicationContext, "时间格式错误！！！", ToastLength.Short).Show();
                    }
                    break;

                // Only opens the timed list popup; a second tap does nothing while it is showing.
                case Resource.Id.timedtask_btn:
                    if (!_timedtasklistpopup.IsShowing)
                    {
                        _timedtasklistpopup.Width = (int)(this.View.Width * 0.8);
                        _timedtasklistpopup.Height = this.View.Width;
                        _timedtasklistpopup.ShowAtLocation(this.View, GravityFlags.Center, 0, 0);
                    }
                    break;
            }
        }

        /// <summary>
        /// Shows the back icon when the stack is deeper than one level and the close icon at the
        /// root. Call it after every push or pop.
        /// </summary>
        public void RefreshIconTextView()
        {
            if (_taskTreeAdapters != null && _taskTreeAdapters.Count > 1)
            {
                _IcontextView.Text = GetString(Resource.String.icon_fanhduishangji);
            }
            else
            {
                _IcontextView.Text = GetString(Resource.String.icon_guanbi);
            }
        }
        public void RefreshTimedCloseButton()
        {
            if (_timedtaskTreeAdapters != null && _timedtaskTreeAdapters.Count > 1)
            {
                _timedtask_close_btn.Text = GetString(Resource.String.icon_fanhduishangji);
            }
            else
            {
                _timedtask_close_btn.Text = GetString(Resource.String.icon_guanbi);
            }
        }

        /// <summary>
        /// Handles taps on the main list, the task list and the timed list, told apart by the
        /// parent ListView's id.
        /// </summary>
        public void OnItemClick(AdapterView parent, View view, int position, long id)
        {

            var pid = parent.Id;
            switch (pid)
            {
                // Only groups with children react here. The new adapter becomes the only level on
                // the stack, and the right drawer opens.
                case Resource.Id.list_drawer:
                    var npid = _mlistadapter.GetItemNode(position).TreeNodeId;
                    string npidstr = npid.ToString();
                    if (_mlistadapter.GetItemNode(position).List != null && _mlistadapter.GetItemNode(position).List.Count > 0)
                    {
                        //刷新任务列表
                        _cpdialog.Show();
                        _tlistadapter = new TaskTreeAdapter(Activity, _mlistadapter.GetItemNode(position).List);
                        _tlistadapter.ButtonText = GetString(Resource.String.icon_edit);
                        _tlistadapter.ButtonOnClickListener = this;
                        _tlistadapter.GetSettingStr = GetSettingStr;
                        _tlistadapter.GetStateStr = GetStateStr;

                        //刷新当前开启任务显示树根菜单
                        _taskTreeAdapters.Clear();
                        _taskTreeAdapters.Push(_tlistadapter);
                        _tlistView.Adapter = _tlistadapter;
                        _cpdialog.Hide();

                        _listdrawerLayout.OpenDrawer((int)GravityFlags.Right);
                    }
                    break;
                // A group drills one level deeper. A leaf records its id and opens the action
                // menu.
                case Resource.Id.tlist_drawer:
                    var task = _tlistadapter.GetItemNode(position);
                    if (task.List != null && task.List.Count > 0)
                    {
                        _tlistadapter = new TaskTreeAdapter(Activity, task.List);
                        _tlistadapter.ButtonText = GetString(Resource.String.icon_edit);
                        _tlistadapter.ButtonOnClickListener = this;
                        _tlistadapter.GetSettingStr = GetSettingStr;
                        _tlistadapter.GetStateStr = GetStateStr;
                        _taskTreeAdapters.Push(_tlistadapter);
                        _tlistView.Adapter = _tlistadapter;
                        RefreshIconTextView();
                    }
                    else
                    {
                        _selectview = view;
                        _setpopup_guid = _tlistadapter.GetItemNode(position).TreeNodeId;
                        var ctask = _tlistadapter.GetItemNode(position);
                        // The second menu item is made visible only when the node has a Pcurl or
                        // Murl.
                        var pul = !string.IsNullOrWhiteSpace(ctask.Pcurl) || !string.IsNullOrWhiteSpace(ctask.Murl);
                        _popupMenu = new PopupMenu(Activity.ApplicationContext, view);
                        _popupMenu.MenuInflater.Inflate(Resource.Menu.treelist_menu, _popupMenu.Menu);
                        _popupMenu.SetOnMenuItemClickListener(this);
                        _popupMenu.Menu.GetItem(1).SetVisible(pul);
                        _popupMenu.Show();
                    }
                    break;

                // Drilling in works at any depth. The action menu opens only at the root level,
                // because schedule entries exist only for the nodes added there.
                case Resource.Id.itimetlist_drawer:
                    var task1 = _timedtaskTreeAdapters.Peek().GetItemNode(position);
                    if (task1.List != null && task1.List.Count > 0)
                    {
                        var tadapter = new TaskTreeAdapter(Activity, task1.List);
                        tadapter.ButtonText = GetString(Resource.String.icon_edit);
                        tadapter.ButtonOnClick = TimeTaskSetbtOnClick;
                        tadapter.GetStateStr = GetTimedTaskStateStr;
                        tadapter.GetButtonTextStr = GetTimedTaskButtonTextStr;
                        _timedtaskTreeAdapters.Push(tadapter);
                        _itimetlistview.Adapter = tadapter;
                        RefreshTimedCloseButton();
                    }
                    else if(_timedtaskTreeAdapters.Count==1)
                    {
                        _selectview = view;
                        _setpopup_guid = _timedtaskTreeAdapters.Peek().GetItemNode(position).TreeNodeId;
                        var ctask = _timedtaskTreeAdapters.Peek().GetItemNode(position);
                        _popupMenu = new PopupMenu(Activity.ApplicationContext, view);
                        _popupMenu.MenuInflater.Inflate(Resource.Menu.timetasklist_menu, _popupMenu.Menu);
                        _popupMenu.SetOnMenuItemClickListener(this);
                        _popupMenu.Show();
                    }
                    break;
            }
        }

        /// <summary>
        /// Long press opens the action menu for any task row, group or leaf, and for root rows of
        /// the timed list. Returning true consumes the press; false lets other levels fall through.
        /// </summary>
        public bool OnItemLongClick(AdapterView parent, View view, int position, long id)
        {

            var pid = parent.Id;
            switch (pid)
            {
                case Resource.Id.tlist_drawer:
                        _selectview = view;
                        _setpopup_guid = _tlistadapter.GetItemNode(position).TreeNodeId;
                        var ctask = _tlistadapter.GetItemNode(position);
                        var pul = !string.IsNullOrWhiteSpace(ctask.Pcurl) || !string.IsNullOrWhiteSpace(ctask.Murl);
                        _popupMenu = new PopupMenu(Activity.ApplicationContext, view);
                        _popupMenu.MenuInflater.Inflate(Resource.Menu.treelist_menu, _popupMenu.Menu);
                        _popupMenu.SetOnMenuItemClickListener(this);
                        _popupMenu.Menu.GetItem(1).SetVisible(pul);
                        _popupMenu.Show();
                        return true;
                    
                case Resource.Id.itimetlist_drawer:
                    if (_timedtaskTreeAdapters.Count == 1)
                    {
                        _selectview = view;
                        _setpopup_guid = _timedtaskTreeAdapters.Peek().GetItemNode(position).TreeNodeId;
                        var itask = _timedtaskTreeAdapters.Peek().GetItemNode(position);
                        _popupMenu = new PopupMenu(Activity.ApplicationContext, view);
                        _popupMenu.MenuInflater.Inflate(Resource.Menu.timetasklist_menu, _popupMenu.Menu);
                        _popupMenu.SetOnMenuItemClickListener(this);
                        _popupMenu.Show();
                        return true;
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Acts on the node stored in _setpopup_guid by the click that opened the menu.
        /// </summary>
        public bool OnMenuItemClick(IMenuItem item)
        {
            var id = item.ItemId;
            switch (id)
            {
                case Resource.Id.task_menu_start:
                    // Runs only the selected node, taken from the current level, with IsUse true
                    // so it runs whatever its auto flag is. While another run is active it shows a
                    // toast instead of cancelling.
                    var tasks = _tlistadapter.Tasks.Where(t => t.TreeNodeId == _setpopup_guid).ToList();
                    if (CanRunNewTask())
                    {
                        _cts = new CancellationTokenSource();
                        _mtask = new Task(() =>
                        {
                            Activity.RunOnUiThread(() => { _start_bt.Text = "取消任务"; });
                            StartTask(tasks, _cts.Token, true);
                            WriteLogHtml("info", "系统消息：任务执行结束！！！", "");
                            Activity.RunOnUiThread(() => { _start_bt.Text = "执行任务"; });
                        }, _cts.Token);
                        _mtask.Start();
                    }
                    else
                    {
                        Toast.MakeText(Activity.ApplicationContext, "任务正在运行，请先停止！", ToastLength.Short).Show();
                    }
                    break;
                case Resource.Id.task_menu_open_web:
                    var task = _tlistadapter.Tasks.First(t => t.TreeNodeId == _setpopup_guid);
                    Intent intent = new Intent(Activity, typeof(BrowserActivity));
                    if (string.IsNullOrWhiteSpace(task.Pcurl) && string.IsNullOrWhiteSpace(task.Murl))
                        return false;
                    // Murl is preferred over Pcurl when both are set.
                    string strurl = string.IsNullOrWhiteSpace(task.Murl) ? task.Pcurl : task.Murl;
                    global::Android.Net.Uri uri = global::Android.Net.Uri.Parse(strurl);
                    intent.SetData(uri);
                    Activity.StartActivity(intent);
                    break;

                case Resource.Id.task_timed_ready:
                    // Prefills the current time. The OK button then schedules the node through
                    // OnClick.
                    SetPopupTime(DateTime.Now);
                    _timedsetpopup.ShowAtLocation(this.View, GravityFlags.Center, 0, 0);
                    break;

                case Resource.Id.task_timed_stop:
                    lock (_timedtaskSettings)
                    {
                        var setting = _timedtaskSettings.FirstOrDefault(t=>t.TreeNodeId== _setpopup_guid);
                        // Marking a pending entry 3 keeps the timer from ever starting it. A
                        // running entry is also cancelled through its token.
                        setting.Status = 3;
                        if (_runtasks.ContainsKey(setting.TreeNodeId) && !_runtasks[setting.TreeNodeId].IsCompleted)
                        {
                            if (!_runtaskTokenSource[setting.TreeNodeId].IsCancellationRequested)
                                _runtaskTokenSource[setting.TreeNodeId].Cancel();
                        }
                    }
                    Activity.RunOnUiThread(() => {
                        _timedtaskTreeAdapters.Peek()?.NotifyDataSetChanged();
                    });
                    break;

                case Resource.Id.task_timed_delete:
                    lock (_timedtaskSettings)
                    {
                        // Drops the schedule entry and the scheduled node together under the lock,
                        // so the timer never sees one without the other.
                        _timedtaskSettings.RemoveAll(t => t.TreeNodeId == _setpopup_guid);
                        var val = _itimedtasktreelist.FindIndex(t => t.TreeNodeId == _setpopup_guid);
                        _itimedtasktreelist.RemoveAt(val);
                    }
                    Activity.RunOnUiThread(() => {_timedtaskTreeAdapters.Peek()?.NotifyDataSetChanged();});
                    break;
            }
            return false;
        }
        /// <summary>
        /// Runs one level of the tree on the calling thread. IsUse forces nodes at this level to
        /// run, but recursive calls pass the default false, so children run only when their
        /// effective setting is auto. pre is added to log prefixes; recursive calls do not pass it.
        /// </summary>
        public void StartTask(List<TaskTree> tasks, CancellationToken token, bool IsUse = false, string pre = "")
        {

            // Redraws whichever task adapter is current when it runs, not necessarily the level
            // being executed.
            void Update() { _tlistadapter.NotifyDataSetChanged(); }
            // Handed to BeginTask so a running task can schedule a node by id. The node is
            // searched recursively from the current level, and both the popup and AddTimedTasks
            // run on the UI thread.
            void AddToTimedTasks(Guid tid, DateTime tt)
            {
                var timedtask = FindTreeNode(_tlistadapter.Tasks, tid);
                if (timedtask != null)
                    Activity.RunOnUiThread(() =>
                    {
                        if (!_timedtasklistpopup.IsShowing)
                        {
                            _timedtasklistpopup.Width = (int)(this.View.Width * 0.8);
                            _timedtasklistpopup.Height = this.View.Width;
                            _timedtasklistpopup.ShowAtLocation(this.View, GravityFlags.Center, 0, 0);
                        }
                        AddTimedTasks(timedtask, tt);
                    });
            }
            // Every started repetition at this level is collected here and awaited at the end, so
            // the call returns only after asynchronous repetitions also finish, unless
            // cancellation returns early.
            var subtasks = new List<Task>();
            foreach (var task in tasks)
            {
                //判断是否需要
                TaskSetting setting;
                // The effective setting is the stored one, or a temporary copy of the node's
                // defaults that is never added to _taskSettings.
                if (!_taskSettings.Any(t => t.TreeNodeId == task.TreeNodeId))
                {
                    setting = new TaskSetting();
                    setting.IsAnync = task.IsAnync;
                    setting.IsAuto = task.IsAuto;
                    setting.Interval = task.Interval;
                    setting.Times = task.Times;
                }
                else
                {
                    setting = _taskSettings.First(t => t.TreeNodeId == task.TreeNodeId);
                }
                // Nodes that are neither auto nor forced are skipped without any state or log.
                if (setting.IsAuto || IsUse)
                {
                    _taskState[task.TreeNodeId] = "开始执行…\n";
                    Activity.RunOnUiThread(Update);
                    if (task.List == null || task.List.Count == 0)
                    {
                        //当前节点是任务

                        var taskStateList = new Dictionary<Guid, string>();
                        var plist = new List<TaskParameter>();
                        Action<string> func = w =>
                        {
                            WriteLogHtml("info", string.Format("[{0}]>>", task.Name), w);
                        };
                        try
                        {

                            // While VIP is active, the VIP price is checked against the balance;
                            // otherwise the normal price is. After fetching parameters for a node
                            // that costs anything, member info is reloaded, so later nodes compare
                            // against a refreshed balance. For example, with a balance of 5 and a
                            // normal price of 3, the node runs.
                            if (MemberManager.Instance.Info.Vipexptime != null && MemberManager.Instance.Info.Vipexptime > DateTime.Now)
                            {
                                if (MemberManager.Instance.Info.Coin >= task.Vipcoin)
                                {
                                    plist = IxbeNorToolManager.Instance.GetTaskParameter(task.TreeNodeId.ToString());
                                    if (task.Vipcoin > 0)
                                    {
                                        MemberManager.Instance.LoadInfo();

                                    }
                                }
                                else
                                {
                                    WriteLogHtml("error", pre + task.Name + ">>", "账户硬币不够,已跳过！！！");
                                    _taskState[task.TreeNodeId] += "账户硬币不够,已跳过！！！\n";
                                    // continue moves to the next node at this level, and no
                                    // repetition is created for the skipped one.
                                    continue;
                                }
                            }
                            else if (MemberManager.Instance.Info.Coin >= task.Coin)
                            {
                                plist = IxbeNorToolManager.Instance.GetTaskParameter(task.TreeNodeId.ToString());
                                if (task.Coin > 0)
                                {
                                    MemberManager.Instance.LoadInfo();

                                }
                            }
                            else
                            {
                                WriteLogHtml("error", pre + task.Name + ">>", "账户硬币不够,已跳过！！！");
                                continue;
                            }
                        }
                        catch (Exception e)
                        {
                            // A failed parameter fetch is recorded in the state and the log, and
                            // the node is skipped. The log text is HTML-encoded because
                            // WriteLogHtml inserts its body as markup.
                            _taskState[task.TreeNodeId] += "任务获取失败：" + e.Message + "\n";
                            WriteLogHtml("error", pre + task.Name + ">>", "任务获取失败：" + System.Net.WebUtility.HtmlEncode(e.Message));
                            Activity.RunOnUiThread(Update);
                            continue;
                        }

                        // One repetition per Times value. Each gets its own key in taskStateList,
                        // and the node's state text is rebuilt by joining every entry.
                        foreach (var i in Enumerable.Range(0, setting.Times))
                        {
                            var tguid = Guid.NewGuid();
                            // Async runs write this list at the same time: each change and its read hold the lock.
                            lock (taskStateList)
                            {
                                taskStateList[tguid] = string.Format("{0}执行第[{1}]次\n", setting.IsAnync ? "异步" : "", i + 1);
                                _taskState[task.TreeNodeId] = string.Join("", taskStateList.Select(t => t.Value).ToArray());
                            }
                            Activity.RunOnUiThread(Update);
                            // Every repetition except the first waits Interval ms first, and
                            // WaitOne returns true if the token is cancelled, which ends that
                            // repetition. For example, with Times 3 and Interval 500 in sync mode
                            // the runs are spaced about 500 ms apart; in async mode repetitions 2
                            // and 3 both start their 500 ms wait at once.
                            Task runtask = new Task(() =>
                            {
                                if (i > 0)
                                {
                                    lock (taskStateList)
                                    {
                                        taskStateList[tguid] += string.Format("延时({0})\n", setting.Interval);
                                        _taskState[task.TreeNodeId] = string.Join("", taskStateList.Select(t => t.Value).ToArray());
                                    }
                                    Activity.RunOnUiThread(Update);
                                    //等待
                                    if (token.WaitHandle.WaitOne(setting.Interval)) return;
                                }
                                try
                                {
                                    // Runs the fetched parameters, with the scheduling callback
                                    // and a logger that prefixes each line with the node name.
                                    var result = IxbeNorToolManager.Instance.BeginTask(plist, AddToTimedTasks, func);
                                    lock (taskStateList)
                                    {
                                        taskStateList[tguid] += string.Format("第[{0}]次执行结束\n---------\n", i + 1);
                                        _taskState[task.TreeNodeId] = string.Join("", taskStateList.Select(t => t.Value).ToArray());
                                    }
                                    Activity.RunOnUiThread(Update);

                                }
                                catch (Exception e2)
                                {
                                    lock (taskStateList)
                                    {
                                        // Errors thrown after cancellation are not logged or added
                                        // as lines, but the state text is still rebuilt.
                                        if (!token.IsCancellationRequested)
                                        {
                                            WriteLogHtml("error", string.Format("[{0}]>>", task.Name), "执行出错：" + System.Net.WebUtility.HtmlEncode(e2.Message));
                                            taskStateList[tguid] += "执行出错：" + e2.Message + "\n---------\n";
                                        }
                                        _taskState[task.TreeNodeId] = string.Join("", taskStateList.Select(t => t.Value).ToArray());
                                    }
                                    Activity.RunOnUiThread(Update);
                                }

                            }, token);
                            subtasks.Add(runtask);
                            // A Task built with an already-cancelled token starts out cancelled,
                            // and Start would throw, so cancelled repetitions are only recorded.
                            if (!runtask.IsCanceled)
                            {
                                runtask.Start();
                                // In sync mode each repetition finishes before the next is
                                // created; in async mode the loop goes on at once.
                                if (!setting.IsAnync) Task.WaitAll(runtask);
                            }
                        }
                    }
                    else
                    {
                        //当前为多任务目录
                        var taskStateList = new Dictionary<Guid, string>();
                        foreach (var i in Enumerable.Range(0, setting.Times))
                        {
                            var tguid = Guid.NewGuid();
                            lock (taskStateList)
                            {
                                taskStateList[tguid] = string.Format("{0}执行第[{1}]次\n", setting.IsAnync ? "异步" : "", i + 1);
                                _taskState[task.TreeNodeId] = string.Join("", taskStateList.Select(t => t.Value).ToArray());
                            }
                            Activity.RunOnUiThread(Update);
                            Task runtask = new Task(() =>
                            {
                                if (i > 0)
                                {
                                    lock (taskStateList)
                                    {
                                        taskStateList[tguid] += string.Format("延时({0})\n", setting.Interval);
                                        _taskState[task.TreeNodeId] = string.Join("", taskStateList.Select(t => t.Value).ToArray());
                                    }
                                    Activity.RunOnUiThread(Update);
                                    //等待
                                    if (token.WaitHandle.WaitOne(setting.Interval)) return;
                                }
                                StartTask(task.List, token);
                                lock (taskStateList)
                                {
                                    _taskState[task.TreeNodeId] = string.Join("", taskStateList.Select(t => t.Value).ToArray());
                                }
                                Activity.RunOnUiThread(Update);
                            }, token);
                            subtasks.Add(runtask);
                            if (!runtask.IsCanceled)
                            {
                                runtask.Start();
                                if (!setting.IsAnync) Task.WaitAll(runtask);
                            }
                            // The end marker is added once Start returns, or after the wait in
                            // sync mode, and it appears in _taskState at the next rebuild.
                            lock (taskStateList)
                            {
                                taskStateList[tguid] += string.Format("第[{0}]次执行结束\n---------\n", i + 1);
                            }
                        }
                    }
                    Activity.RunOnUiThread(Update);
                    // Checked after each node: on cancellation the cancel is logged and the method
                    // returns without waiting for the collected repetitions.
                    if (token.IsCancellationRequested)
                    {
                        WriteLogHtml("warn", pre + task.Name + ">>", "执行取消！");
                        return;
                    }
                }
            }
            Task.WaitAll(subtasks.ToArray());
        }
        /// <summary>
        /// Builds an anchor for a node's name, linking to Murl when set, else Pcurl, and using a
        /// bare anchor when the node has neither.
        /// </summary>
        public string GetTaskNameHtml(TaskTree task)
        {
            var url ="";
            if (!string.IsNullOrWhiteSpace(task.Pcurl))
            {
                url=task.Pcurl;
            }
            if (!string.IsNullOrWhiteSpace(task.Murl))
            {
                url = task.Murl;
            }
            if (string.IsNullOrWhiteSpace(url))
            {
                return "<a>" + task.Name + "</a>";
            }
            return "<a href=\"" + url + "\">" + task.Name + "</a>";
        }
        /// <summary>
        /// Depth-first search by id. The current level is checked first, then each child list in
        /// order, and the first hit returned. For example, an id held by the second child of the
        /// first group misses at the top, then is found by the recursion into that group. Returns
        /// null when nothing matches.
        /// </summary>
        private TaskTree FindTreeNode(List<TaskTree> tasks, Guid guid)
        {
            var result = tasks.FirstOrDefault(t => t.TreeNodeId == guid);
            if (result == null)
            {
                foreach (var item in tasks)
                {
                    if (item.List != null && item.List.Count > 0)
                    {
                        result = FindTreeNode(item.List, guid);
                        if (result != null) break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// True before any manual run and after the last one ends. IsCompleted is also true for
        /// faulted and cancelled tasks.
        /// </summary>
        private bool CanRunNewTask()
        {
            return _mtask == null || _mtask.IsCompleted || _mtask.IsCanceled || _mtask.IsCompleted;
        }

        /// <summary>
        /// Appends a timestamped line on the UI thread and scrolls once the text is taller than the
        /// view. For example, 30 lines of 40 px give an offset of 1200, and a view 800 px high
        /// scrolls to 400.
        /// </summary>
        private void WriteLog(String text)
        {
            Activity.RunOnUiThread(() =>
            {
                _logtextview.Append("[" + DateTime.Now.ToShortTimeString() + "]" + text.Trim() + "\n");
                int offset = _logtextview.LineCount * _logtextview.LineHeight;
                if (offset > _logtextview.Height)
                {
                    _logtextview.ScrollTo(0, offset - _logtextview.Height);
                }
            });

        }

        /// <summary>
        /// Adds one entry to the log page. type becomes the CSS class, the timestamp and prefix are
        /// HTML-encoded, and html is inserted as is, so callers encode any untrusted text
        /// themselves.
        /// </summary>
        private void WriteLogHtml(string type, String pre, String html)
        {
            Activity.RunOnUiThread(() =>
            {
                var content = String.Format("<div class=\"{0}\" ><div class=\"nav\" >{1}</div><div>{2}</div></div>", type, System.Net.WebUtility.HtmlEncode("[" + DateTime.Now.ToShortTimeString() + "]" + pre), html);
                // Escapes the markup so it fits inside a single-quoted JavaScript literal.
                // Backslashes are doubled first so the escapes added afterwards are not doubled
                // again; for example, it's becomes it\'s.
                var script = content.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
                _logwebView.EvaluateJavascript("log('" + script + "')", null);
                // Keeps the newest entry in view.
                _logwebView.EvaluateJavascript("window.scrollTo(0, document.body.scrollHeight)", null);
            });

        }


        public override void OnHiddenChanged(bool hidden)
        {
            base.OnHiddenChanged(hidden);
            // Loads the main list when the fragment is shown and no list is loaded yet, for
            // example after an earlier load failed.
            if (!hidden && _mlistadapter == null)
                Task.Run(() => { InitializationMList(); });
            else
                lasthiddenTime = DateTime.Now;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            // Stops the schedule ticks, which would otherwise keep touching this fragment's views.
            _timer?.Dispose();
        }

        public void OnRefresh()
        {
            // Clears the refresh spinner after the reload returns. InitializationMList handles its
            // own errors, so the spinner is cleared on failure as well.
            Task.Run(() => { InitializationMList(); Activity.RunOnUiThread(() => { _swipeRefreshLayout.Refreshing = false; }); });
        }

        /// <summary>
        /// Drags the timed popup. Down records the raw screen point, and each Move places the popup
        /// at the offset from that point; -1 keeps its size. For example, a down at (300,500) and a
        /// move to (350,520) put it at (50,20). Returning true keeps the Move events coming.
        /// </summary>
        public bool OnTouch(View v, MotionEvent e)
        {
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    orgX = (int)e.RawX;
                    orgY = (int)e.RawY;
                    break;
                case MotionEventActions.Move:
                    offsetX = (int)e.RawX - orgX;
                    offsetY = (int)e.RawY - orgY;
                    _timedtasklistpopup.Update(offsetX, offsetY, -1, -1, true);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Keeps the log WebView on log.html. http and https links open in BrowserActivity, and
        /// every other URL is swallowed, since both paths return true.
        /// </summary>
        private class LogWebClient : WebViewClient
        {
            [Obsolete]
            public override bool ShouldOverrideUrlLoading(WebView view, string url)
            {
                WebView.HitTestResult hr = view.GetHitTestResult();
                System.Uri uri = new System.Uri(url);
                if (uri.Scheme.Equals("http") || uri.Scheme.Equals("https"))
                {
                    Intent intent = new Intent(view.Context, typeof(BrowserActivity));
                    global::Android.Net.Uri uri1 = global::Android.Net.Uri.Parse(url);
                    intent.SetData(uri1);
                    view.Context.StartActivity(intent);
                    return true;
                }
                return true;
            }
        }
    }
}
