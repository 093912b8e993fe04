/*
 * Displays a task tree and runs its nodes. The main list shows top-level nodes, and tapping one
 * that has children opens a right drawer listing them; deeper levels are pushed on an adapter
 * stack. Per-node run settings live in a list shared with ConfigHelper's config and are saved
 * there. StartTask walks the chosen nodes recursively on worker threads: it checks the member's
 * coin balance, fetches parameters, calls BeginTask, and writes progress into _taskState and a log
 * view. A second, draggable popup holds timed entries: AddTimedTasks records a pending setting,
 * and a 100 ms timer starts each entry once its time has passed. View updates from worker threads
 * go through RunOnUiThread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V4.Content;
using Android.Support.V4.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;
using IxbeNor.Android.Main.Adspters;
using IxbeNor.Android.Main.MyView;
using IxbeNor.App.Core;
using IxbeNor.App.ToolCore;
using IxbeNor.App.ToolCore.Models;
using IxbeNor.Http;
using System.Text;
using System.Timers;
using Android.Text.Method;

namespace IxbeNor.Android.Main.Fragments
{
    /// <summary>
    /// Acts as its own listener for clicks, list item clicks and long clicks, popup menu items,
    /// swipe refresh and touch. Views are looked up through Activity.FindViewById rather than
    /// through the fragment's own view.
    /// </summary>
    public class ITreeListFragment : global::Android.App.Fragment,
        View.IOnClickListener,
        AdapterView.IOnItemClickListener,
        AdapterView.IOnItemLongClickListener,
        PopupMenu.IOnMenuItemClickListener,
        SwipeRefreshLayout.IOnRefreshListener,
        global::Android.Views.View.IOnTouchListener
    {

        #region Field
        #region Base
        SwipeRefreshLayout _swipeRefreshLayout;

        TextView _IcontextView;

        /// <summary>
        /// Shows the top-level nodes.
        /// </summary>
        ListView _listView;
        /// <summary>
        /// Drawer list showing whichever level is on top of _taskTreeAdapters.
        /// </summary>
        ListView _tlistView;

        DrawerLayout _listdrawerLayout;

        Button _start_bt;
        TextView _logtextview;

        CustomProgressDialog _cpdialog;
        
        PopupMenu _popupMenu;

        #endregion

        #region PopupWindow
        #region 设置
        PopupWindow _setpopup;
        EditText _setpopup_times_editText;
        EditText _setpopup_interval_editText;

        CheckBox _setpopup_anync_checkBox;
        CheckBox _setpopup_auto_checkBox;


        View _selectview;
        /// <summary>
        /// Node id of the item last acted on: the set button tag, a list click or long click, or a
        /// timed row button. The settings popup, the popup menu handlers and the time confirm
        /// button all read it, so each of them depends on the action that set it last.
        /// </summary>
        Guid _setpopup_guid;
        /// <summary>
        /// Saved setting being edited, or null when the node has none yet; SetPopupSave creates and
        /// adds one in that case.
        /// </summary>
        TaskSetting _setpopup_setting;
        /// <summary>
        /// After OnActivityCreated this is the same List instance stored under "TaskSettings" in
        /// ConfigHelper's config, so edits made here are what SaveConfig writes.
        /// </summary>
        List<TaskSetting> _taskSettings;

        /// <summary>
        /// _cts and _mtask describe the single manual run started from the start button or the
        /// single-task menu item. CanRunNewTask inspects _mtask, and the start button cancels
        /// through _cts while a run is active.
        /// </summary>
        CancellationTokenSource _cts;
        System.Threading.Tasks.Task _mtask;

        /// <summary>
        /// Progress text per node id. StartTask writes it from worker threads and the adapter reads
        /// it through GetStateStr, hence a concurrent dictionary.
        /// </summary>
        ConcurrentDictionary<Guid, string> _taskState;
        #endregion

        

        #region 任务树
        /// <summary>
        /// Adapter of the top-level list; FindTreeNode searches its Tasks when BeginTask reports a
        /// node to schedule.
        /// </summary>
        TreeListAdapter _mlistadapter;
        /// <summary>
        /// Adapter currently shown in the drawer, kept equal to the top of _taskTreeAdapters. The
        /// bottom entry of that stack is the level opened from the main list.
        /// </summary>
        TaskTreeAdapter _tlistadapter;
        Stack<TaskTreeAdapter> _taskTreeAdapters;
        #endregion
        #endregion

        #region 弹出时间设置菜单
        PopupWindow _timedsetpopup;
        EditText _task_starttime_date_textView;
        EditText _task_starttime_h_textView;
        EditText _task_starttime_m_textView;
        EditText _task_starttime_s_textView;
        #endregion

        #region 定时任务

        #region 受控件
        /// <summary>
        /// Draggable popup listing timed entries; whether it is showing decides if the timer
        /// refreshes the clock text and the adapter.
        /// </summary>
        PopupWindow _timedtasklistpopup;
        DateTime? lasthiddenTime;

        TextView _itimetask_tree_list_fonticon_close;
        TextView _showtime_textview;
        
        ListView _itimetlistview;

        /// <summary>
        /// Holds one node object per scheduled entry, while _timedtaskSettings holds each entry's
        /// schedule and status; the two are matched by TreeNodeId. The timer, AddTimedTasks and the
        /// cancel and remove menu items take the lock on _timedtaskSettings while scanning or
        /// changing them.
        /// </summary>
        List<TaskTree> _itimedtasktreelist;
        /// <summary>
        /// Stack of timed-list levels; AddTimedTasks resets it to a single root level built over
        /// _itimedtasktreelist.
        /// </summary>
        Stack<TaskTreeAdapter> _timedtaskTreeAdapters;

        /// <summary>
        /// Latest started Task and its CancellationTokenSource per node id, written by
        /// Timer_Elapsed. Running the same node again replaces the previous pair.
        /// </summary>
        Dictionary<Guid, System.Threading.Tasks.Task> _runtasks;
        Dictionary<Guid, CancellationTokenSource> _runtaskTokenSource;

        #endregion

        List<TaskTimedSetting> _timedtaskSettings;

        /// <summary>
        /// orgX and orgY hold the raw touch point at Down on the popup title; offsetX and offsetY
        /// hold the displacement from it during Move, which is passed to the popup as its position.
        /// </summary>
        int orgX, orgY;
        int offsetX, offsetY;
        TextView _timedtask_close_btn;

        /// <summary>
        /// Started in InitTimedTaskListPopup and disposed in OnDestroy; its Elapsed event runs on
        /// thread-pool threads.
        /// </summary>
        System.Timers.Timer _timer;

        #endregion
        #endregion


        #region Override
        public override void OnCreate(Bundle savedInstanceState)
        {
            
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Inflated with attachToRoot false; the framework adds the returned view to the
            // container itself.
            var view = inflater.Inflate(Resource.Layout.TreeList, container, false);
            return view;
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            // Views are found through the Activity, so this lookup depends on the view returned by
            // OnCreateView already being in the Activity's hierarchy.
            _swipeRefreshLayout = Activity.FindViewById<SwipeRefreshLayout>(Resource.Id.TreeList_swipeRefreshLayout);

            _swipeRefreshLayout.SetOnRefreshListener(this);

            _logtextview = Activity.FindViewById<TextView>(Resource.Id.TreeList_logTextView);
            // ScrollingMovementMethod lets the log TextView be scrolled by the user; WriteLog also
            // scrolls it to the newest line.
            _logtextview.MovementMethod = ScrollingMovementMethod.Instance;

            _swipeRefreshLayout.SetColorSchemeColors(ContextCompat.GetColor(Activity, Resource.Color.colorPrimary));

            

            #region 绑定控件

            _listView = Activity.FindViewById<ListView>(Resource.Id.TreeList_listView);
            _listView.OnItemClickListener = this;

            _tlistView = Activity.FindViewById<ListView>(Resource.Id.TreeList_listView2);
            _tlistView.OnItemClickListener = this;
            _tlistView.OnItemLongClickListener = this;

            _listdrawerLayout = Activity.FindViewById<DrawerLayout>(Resource.Id.mDrawerLayout);

            _IcontextView = Activity.FindViewById<TextView>(Resource.Id.TreeList_fonticon_close);
            _IcontextView.SetOnClickListener(this);

            _start_bt = Activity.FindViewById<Button>(Resource.Id.TreeList_start_button);
            _start_bt.SetOnClickListener(this);

            var _timedtask_open_btn = Activity.FindViewById<TextView>(Resource.Id.TreeList_timedtask_open_btn);
            _timedtask_open_btn.SetOnClickListener(this);

            _cpdialog = new CustomProgressDialog(Activity, 10000);

            // InitTimedTaskListPopup also starts the 100 ms timer whose ticks read
            // _timedtaskSettings and _itimedtasktreelist.
            InitSetPopup();
            InitTimedTaskListPopup();
            InitTimedSetPopup();
            #endregion

            _itimedtasktreelist = new List<TaskTree>();
            _timedtaskTreeAdapters = new Stack<TaskTreeAdapter>();
            _taskTreeAdapters = new Stack<TaskTreeAdapter>();
            _runtasks = new Dictionary<Guid, System.Threading.Tasks.Task>();
            _runtaskTokenSource = new Dictionary<Guid, CancellationTokenSource>();
            _timedtaskSettings = new List<TaskTimedSetting>();
            // The config value can be missing, a JArray as read back from JSON, or already a
            // List<TaskSetting>. In the first two cases a List is stored back under the key, so
            // later SaveConfig calls serialize the list this fragment edits.
            if (!ConfigHelper.Instance.ConfInfo.ContainsKey("TaskSettings"))
            {
                _taskSettings = new List<TaskSetting>();
                ConfigHelper.Instance.ConfInfo["TaskSettings"] = _taskSettings;
            }
            else if (ConfigHelper.Instance.ConfInfo["TaskSettings"].GetType() == typeof(Newtonsoft.Json.Linq.JArray))
            {
                // Each JSON element is converted with ToObject<TaskSetting>; an empty array gives
                // an empty list.
                _taskSettings = ((Newtonsoft.Json.Linq.JArray)ConfigHelper.Instance.ConfInfo["TaskSettings"]).Select(t => t.ToObject<TaskSetting>()).ToList();
                ConfigHelper.Instance.ConfInfo["TaskSettings"] = _taskSettings;
            }
            else
            {
                // Any other stored type makes this cast throw InvalidCastException.
                _taskSettings = (List<TaskSetting>)ConfigHelper.Instance.ConfInfo["TaskSettings"];
            }
            _taskState = new ConcurrentDictionary<Guid, string>();


            #region 设置委托,从核心Helper配置文件加载
            // Points the tool manager's GET and POST delegates at IxbeNorManager's methods, so its
            // requests are sent through them.
            IxbeNorToolManager.Instance.MainSendDataByGET = new IxbeNorToolManager.DelegMainSendDataByGET(IxbeNorManager.Instance.MainSendDataByGET);
            IxbeNorToolManager.Instance.MainSendDataByPost = new IxbeNorToolManager.DelegMainSendDataByPost(IxbeNorManager.Instance.MainSendDataByPost);            
            #endregion

                    // Loads the tree off the UI thread; InitializationMList posts its view changes
                    // back with RunOnUiThread.
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        InitializationMList();

                    });
        }
        #endregion

        #region 定时器任务
        /// <summary>
        /// Runs on a thread-pool thread every 100 ms and keeps running whether or not the popup is
        /// shown, until the fragment is destroyed. Status values as labelled in GetTimedTaskStateStr
        /// are 0 pending, 1 running, 2 finished and 3 cancelled. Only Status 0 entries whose RunTime
        /// has passed are picked up.
        /// </summary>
        void Timer_Elapsed(object sender, EventArgs e)
        {

            // Ticks may overlap, and the timed lists change on the UI thread: under this lock each
            // due setting is picked up and started once.
            lock (_timedtaskSettings)
            {
                //获取需要执行的任务
                List<TaskTimedSetting> taskTimedSettings = _timedtaskSettings.Where(t => t.Status == 0 && t.RunTime < DateTime.Now).ToList();


                //开启任务
                foreach (var item in taskTimedSettings)
                {

                    // Each due entry gets its own token source, kept in _runtaskTokenSource so
                    // that TimeTaskSetbtOnClick and the cancel menu item can stop it.
                    var cts = new CancellationTokenSource();
                    // AddTimedTasks adds the node before its setting under the same lock, and
                    // removal drops both together, so a pending setting has its node here.
                    var task = _itimedtasktreelist.First(t => t.TreeNodeId == item.TreeNodeId);
                    // Built unstarted so the task and token can be recorded before it runs. It
                    // calls StartTask with IsUse true, so the node runs even if its setting has
                    // IsAuto off. Afterwards Status becomes 3 if the token was cancelled,
                    // otherwise 2.
                    Task tasks = new Task(() =>
                    {
                        var list = new List<TaskTree>();
                        list.Add(task);
                        StartTask(list, cts.Token, true);
                        if (cts.IsCancellationRequested)
                        {
                            item.Status = 3;
                        }
                        else
                        {
                            item.Status = 2;
                        }

                        if (_timedtasklistpopup.IsShowing)
                        {
                            Activity.RunOnUiThread(() => _timedtaskTreeAdapters.Peek()?.NotifyDataSetChanged());
                        }
                    });
                    _runtasks[item.TreeNodeId] = tasks;
                    _runtaskTokenSource[item.TreeNodeId] = cts;
                    // Status moves to 1 before Start and inside the lock, so the next tick's
                    // Status == 0 filter no longer selects this entry. Example: with RunTime T, a
                    // tick at T + 50 ms starts it and the tick at T + 150 ms skips it.
                    item.Status = 1;
                    tasks.Start();
                    // Redraws the visible timed level so the row shows its running state and
                    // cancel button.
                    if (_timedtasklistpopup.IsShowing)
                    {
                        Activity.RunOnUiThread(() => _timedtaskTreeAdapters.Peek()?.NotifyDataSetChanged());
                    }

                }
            }


            
            // The clock label is refreshed only while the timed popup is visible, on every 100 ms
            // tick.
            if (_timedtasklistpopup.IsShowing)
            {
                //更新时间
                Activity.RunOnUiThread(() => _showtime_textview.Text = "当前时间：" + DateTime.Now.ToString());
            }
        }//end
        private void TimeTaskSetbtOnClick(View v)
        {
            // The row button's Tag carries the node id as a string, and Guid.Parse throws
            // FormatException if it is not a GUID. The id is kept in _setpopup_guid for the time
            // confirm button.
            _setpopup_guid = Guid.Parse(v.Tag.ToString());
            //设置定时任务
            var taskTimedSetting = _timedtaskSettings.FirstOrDefault(t => t.TreeNodeId == _setpopup_guid);
            // Rows that have no timed setting, such as child rows on deeper timed levels, do
            // nothing.
            if (taskTimedSetting == null)
            {
                return;
            }
            switch (taskTimedSetting.Status)
            {
                // Pending entries open the time popup prefilled with their scheduled time.
                // Confirming calls AddTimedTasks, which replaces the setting with a new pending
                // one.
                case 0:
                    {
                        _timedsetpopup.ContentView.BringToFront();

                        SetPopupTime(taskTimedSetting.RunTime);

                        _timedsetpopup.ShowAtLocation(this.View, GravityFlags.Center, 0, 0);
                        break;
                    }//end case
                case 1:
                    {
                        //是否取消
                        lock (_timedtaskSettings)
                        {
                            // Cancellation is requested at most once. The task started by the
                            // timer then records Status 3 once StartTask returns.
                            if (!_runtaskTokenSource[taskTimedSetting.TreeNodeId].IsCancellationRequested)
                            {
                                _runtaskTokenSource[taskTimedSetting.TreeNodeId].Cancel();
                                Activity.RunOnUiThread(() => _timedtaskTreeAdapters.Peek()?.NotifyDataSetChanged());
                            }
                        }

                        break;
                    }//end case
                // Finished or cancelled entries reopen the time popup prefilled with their last
                // time; confirming schedules them again with Status 0.
                case 2:
                case 3:
                    {
                        _timedsetpopup.ContentView.BringToFront();

                        SetPopupTime(taskTimedSetting.RunTime);

                        _timedsetpopup.ShowAtLocation(this.View, GravityFlags.Center, 0, 0);
                        break;
                    }//end case
            }
        }//end void
        /// <summary>
        /// Adapter callback for the row state text on timed levels. It returns null when the node
        /// has no timed setting. Otherwise it returns a status line, plus the scheduled time for
        /// pending entries, and every line ends with AppendLine's newline.
        /// </summary>
        private string GetTimedTaskStateStr(string arg)
        {
            Guid cid = Guid.Parse(arg);
            var taskTimedSetting = _timedtaskSettings.FirstOrDefault(t => t.TreeNodeId == cid);
            if (taskTimedSetting == null)
            {
                return null;
            }

            StringBuilder builder = new StringBuilder();

            switch (taskTimedSetting.Status)
            {
                case 0:
                    builder.AppendLine("未执行");
                    builder.AppendLine("执行时间：" + taskTimedSetting.RunTime.ToString());
                    break;
                case 1:
                    builder.AppendLine("执行中");
                    break;
                case 2:
                    builder.AppendLine("执行完毕");
                    break;
                case 3:
                    builder.AppendLine("已取消");
                    break;

            }

            return builder.ToString();

        }//end fun

        /// <summary>
        /// Adapter callback giving the row button's icon glyph for the entry's status. It returns
        /// an empty string for an unknown node or for a status outside 0 to 3.
        /// </summary>
        private string GetTimedTaskButtonTextStr(string guid)
        {
            Guid cid = Guid.Parse(guid);
            var taskTimedSetting = _timedtaskSettings.FirstOrDefault(t => t.TreeNodeId == cid);
            if (taskTimedSetting == null)
            {
                return "";
            }
            switch (taskTimedSetting.Status)
            {
                case 0:
                    return "\ue827";//设置定时任务
                case 1:
                    return "\ue7b9";//执行中，可取消
                case 2:
                    return "\ue79b";//完成，可以再次执行
                case 3:
                    return "\ue79a";//已取消，可以再次执行
                default:
                    return "";
            }
        }//end fun
        #endregion

        #region 任务树相关方法
        /// <summary>
        /// Adapter callback for a drawer row's setting summary; it returns an empty string unless
        /// the node is on the level currently shown. A saved TaskSetting overrides the node's own
        /// flags, times and interval. Example: Coin 5, Vipcoin 2, a saved setting with IsAuto on,
        /// IsAnync off, Times 3 and Interval 1000 gives four lines: 5 with the coin unit, the VIP
        /// label with 2 and the unit, A3, and 1000.
        /// </summary>
        private string GetSettingStr(string guid)
        {
            Guid id = Guid.Parse(guid);

            if (_tlistadapter.Tasks.Any(t => t.TreeNodeId == id))
            {
                var tasktree = _tlistadapter.Tasks.First(t => t.TreeNodeId == id);
                if (_taskSettings.Any(t => t.TreeNodeId == id))
                {
                    var settings = _taskSettings.First(t => t.TreeNodeId == id);
                    return ($"{tasktree.Coin} {GetString(Resource.String.main_hardcoin)}\n{GetString(Resource.String.main_vipcoin)}{tasktree.Vipcoin} {GetString(Resource.String.main_hardcoin)}\n{(settings.IsAuto ? "A" : "")}{(settings.IsAnync ? "E" : "")}{settings.Times}\n{settings.Interval}");
                }
                else
                {
                    return ($"{tasktree.Coin} {GetString(Resource.String.main_hardcoin)}\n{GetString(Resource.String.main_vipcoin)}{tasktree.Vipcoin} {GetString(Resource.String.main_hardcoin)}\n{(tasktree.IsAuto ? "A" : "")}{(tasktree.IsAnync ? "E" : "")}{tasktree.Times}\n{tasktree.Interval}");
                }
            }
            return "";
        }//end

        /// <summary>
        /// Returns the progress text StartTask last stored for the node, or null if the node has
        /// not run in this fragment instance.
        /// </summary>
        private string GetStateStr(string guid)
        {
            Guid id = Guid.Parse(guid);
            if (_taskState.ContainsKey(id))
            {
                return _taskState[id];
            }
            return null;
        }//end 


        /// <summary>
        /// 初始化列表数据
        /// </summary>
        public void InitializationMList()
        {
            // Called on a background thread from OnActivityCreated, OnRefresh and OnHiddenChanged.
            // On any exception the message is shown as a toast and the dialog is hidden, and the
            // previous adapter stays in place.
            try
            {
                
                // The dialog is posted to the UI thread first; the data call and adapter
                // construction then run on the calling background thread.
                Activity.RunOnUiThread(() => { _cpdialog.Show(); });
                //获取数据
                List<TaskTree> tasks = IxbeNorToolManager.Instance.GetITaskTreeNode();

                //处理数据
                _mlistadapter = new TreeListAdapter(Activity, tasks);
                // Only the adapter swap and the dialog hide touch views, so they are posted to the
                // UI thread.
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
        /// Handles clicks on the fragment's buttons and the popups' buttons, dispatched by view id.
        /// This includes the row set button, whose Tag holds a node id.
        /// </summary>
        public void OnClick(View v)
        {
            #region 基础任务界面
            switch (v.Id)
            {
                case Resource.Id.TreeList_fonticon_close:
                    {
                        //获取栈
                        if (_taskTreeAdapters != null)
                        {
                            // Count > 1 keeps the root level on the stack, so Peek after Pop
                            // always has an entry. At the root the button closes the right drawer
                            // instead.
                            if (_taskTreeAdapters.Count > 1)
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
                        }
                        else
                        {
                            _listdrawerLayout.CloseDrawer((int)GravityFlags.Right);
                        }

                    }
                    break;//end 关闭
                case Resource.Id.TreeList_timepop_fonticon_close:
                    {
                        // Same back or close rule for the timed popup: pop one level, or dismiss
                        // the popup when at the root.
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
                    }//end 关闭定时任务列表
                case Resource.Id.TreeList_set_button:
                    {
                        // Opens the settings popup under the pressed button for the node id in its
                        // Tag.
                        SetPopupShow(v, v.Tag.ToString());
                        break;
                    }//保存设置
                case Resource.Id.TreeList_setting_popup_save_button:
                    {
                        SetPopupSave();
                        // Redraws the rows so GetSettingStr's summary reflects the saved values.
                        _tlistadapter.NotifyDataSetChanged();
                        break;
                    }//开始任务
                case Resource.Id.TreeList_start_button:
                    {
                        //开始或取消任务
                        if (_tlistadapter != null)
                        {
                            // The start button toggles. With no active run it starts one over
                            // every node of the level shown; otherwise it cancels the active run.
                            if (CanRunNewTask())
                            {
                                _cts = new CancellationTokenSource();
                                // IsUse is left false, so StartTask only runs nodes whose setting
                                // has IsAuto. _tlistadapter and _cts are fields read when the task
                                // body runs, so the level used is the one shown at that moment.
                                _mtask = new System.Threading.Tasks.Task(() =>
                                {
                                    Activity.RunOnUiThread(() => { _start_bt.Text = "取消任务"; });
                                    StartTask(_tlistadapter.Tasks, _cts.Token);
                                    Activity.RunOnUiThread(() => { _start_bt.Text = "执行任务"; });
                                }, _cts.Token);
                                _mtask.Start();
                            }
                            else
                            {
                                // Cancellation is requested once; StartTask notices it during an
                                // Interval wait and after each node.
                                if (!_cts.IsCancellationRequested)
                                {
                                    _cts.Cancel();
                                }
                            }
                        }
                        break;
                    }//end 开始任务

                case Resource.Id.TreeList_timedtask_confirm_btn:
                    {
                        //设置定时任务时间
                        if (TryGetPopupTime(out var date))
                        {

                            // The time popup closes only when the fields parse as a date and time;
                            // otherwise a toast is shown and the popup stays open.
                            _timedsetpopup.Dismiss();

                            if (!_timedtasklistpopup.IsShowing)
                            {
                                // The list popup is 80% of the fragment's width wide and as tall
                                // as the fragment is wide; example: a width of 1000 px gives 800
                                // by 1000.
                                _timedtasklistpopup.Width = (int)(View.Width * 0.8);
                                _timedtasklistpopup.Height = View.Width;
                                _timedtasklistpopup.ShowAtLocation(this.View, GravityFlags.Center, 0, 0);
                            }

                            // Looks the node up on the drawer's current level first, then in the
                            // timed list, which covers a confirm started from a timed row. First
                            // throws InvalidOperationException when neither list has the node.
                            var timedtask = _tlistadapter?.Tasks.FirstOrDefault(t => t.TreeNodeId == _setpopup_guid) ?? _itimedtasktreelist.First(t => t.TreeNodeId == _setpopup_guid);

                            AddTimedTasks(timedtask, date);
                        }
                        else
                        {
                            Toast.MakeText(Activity.ApplicationContext, "时间格式错误！！！", ToastLength.Short).Show();
                        }
                        break;
                    }//end 确认定时任务时间
                case Resource.Id.TreeList_timedtask_open_btn:
                    {
                        //开启定时任务
                        if (!_timedtasklistpopup.IsShowing)
                        {
                            // Shown with the same size rule as the confirm path; if the popup is
                            // already visible, nothing changes.
                            _timedtasklistpopup.Width = (int)(View.Width * 0.8);
                            _timedtasklistpopup.Height = View.Width;
                            _timedtasklistpopup.ShowAtLocation(this.View, GravityFlags.Center, 0, 0);

                        }

                        break;
                    }//end 定时任务开关
            }//end switch
            #endregion
        }//end on Click

        /// <summary>
        /// Shows the return text while a child level is open (more than one adapter on the stack),
        /// otherwise the close text.
        /// </summary>
        public void RefreshIconTextView()
        {
            if (_taskTreeAdapters != null)
            {
                if (_taskTreeAdapters.Count > 1)
                {
                    _IcontextView.Text = GetString(Resource.String.treeapter_return);
                }
                else
                {
                    _IcontextView.Text = GetString(Resource.String.treelist_close);
                }
            }
            else
            {
                _IcontextView.Text = GetString(Resource.String.treelist_close);
            }
        }//end 

        /// <summary>
        /// Same rule for the timed popup's close button, based on the timed adapter stack.
        /// </summary>
        public void RefreshTimedCloseButton()
        {
            if (_timedtaskTreeAdapters != null)
            {
                if (_timedtaskTreeAdapters.Count >1)
                {
                    _timedtask_close_btn.Text = GetString(Resource.String.treeapter_return);
                }
                else
                {
                    _timedtask_close_btn.Text = GetString(Resource.String.treelist_close);
                }
            }
            else
            {
                _timedtask_close_btn.Text = GetString(Resource.String.treelist_close);
            }
        }//end 

        #region OnListItemOnClick
        /// <summary>
        /// 开启二级菜单
        /// </summary>
        /// <param name="parent">列表</param>
        /// <param name="view">点击的视图</param>
        /// <param name="position">点击位置</param>
        /// <param name="id">点击ID</param>
        public void OnItemClick(AdapterView parent, View view, int position, long id)
        {

            // Dispatched by the id of the list that was tapped: the main list, the drawer list or
            // the timed list.
            switch (parent.Id)
            {
                case Resource.Id.TreeList_listView:
                    {
                        //一级列表点击
                        {

                            //检查是否有子节点更新菜单
                            if (_mlistadapter.GetItemNode(position).List != null && _mlistadapter.GetItemNode(position).List.Count > 0)
                            {
                                // Only top-level nodes with children open the drawer; tapping a
                                // childless top-level node does nothing.
                                _cpdialog.Show();
                                // New root level: its rows show GetSettingStr and GetStateStr, and
                                // their buttons route to OnClick.
                                _tlistadapter = new TaskTreeAdapter(Activity, _mlistadapter.GetItemNode(position).List)
                                {
                                    ButtonText = GetString(Resource.String.main_lv_chl_button),
                                    ButtonOnClickListener = this,
                                    GetSettingStr = GetSettingStr,
                                    GetStateStr = GetStateStr

                                };

                                // Clearing before the push drops any deeper levels left from the
                                // previous node, so the stack holds just this root.
                                _taskTreeAdapters.Clear();
                                _taskTreeAdapters.Push(_tlistadapter);
                                _tlistView.Adapter = _tlistadapter;
                                _cpdialog.Hide();
                                _listdrawerLayout.OpenDrawer((int)GravityFlags.Right);
                            }
                        }

                        break;
                    }//end main List
                case Resource.Id.TreeList_listView2:
                    {
                        //二级列表点击
                        var task = _tlistadapter.GetItemNode(position);

                        // A node with children is drilled into; a leaf opens the action menu
                        // instead.
                        if (task.List != null && task.List.Count > 0)
                        {
                            //打开三级菜单
                            _tlistadapter = new TaskTreeAdapter(Activity, task.List)
                            {
                                ButtonText = GetString(Resource.String.main_lv_chl_button),
                                ButtonOnClickListener = this,
                                GetSettingStr = GetSettingStr,
                                GetStateStr = GetStateStr
                            };

                            // Pushed so that the close button can return to the parent level.
                            _taskTreeAdapters.Push(_tlistadapter);
                            _tlistView.Adapter = _tlistadapter;

                            //设置按钮文字
                            RefreshIconTextView();

                        }
                        else
                        {
                            //弹出设置菜单
                            _selectview = view;
                            // Remembered for the menu handlers, which all act on _setpopup_guid.
                            _setpopup_guid = _tlistadapter.GetItemNode(position).TreeNodeId;



                            
                            var t = _tlistadapter.GetItemNode(position);
                            // True when the node has a non-blank Pcurl or Murl; menu item 1 is
                            // hidden when both are blank.
                            var has = !string.IsNullOrWhiteSpace(t.Pcurl) || !string.IsNullOrWhiteSpace(t.Murl);

                            _popupMenu = new PopupMenu(Activity.ApplicationContext, view);
                            _popupMenu.MenuInflater.Inflate(Resource.Menu.tree_popup_menu, _popupMenu.Menu);
                            _popupMenu.SetOnMenuItemClickListener(this);
                            _popupMenu.Menu.GetItem(1).SetVisible(has);
                            _popupMenu.Show();
                        }
                        break;
                    }//end 二级菜单
                case Resource.Id.TreeList_timepop_listView2:
                    {
                        //打开三级菜单
                        var task = _timedtaskTreeAdapters.Peek().GetItemNode(position);

                        // Deeper timed levels use the timed callbacks: the row button calls
                        // TimeTaskSetbtOnClick, and no setting summary is supplied.
                        if (task.List != null && task.List.Count > 0)
                        {
                            
                            //打开三级菜单
                            var task_tlistadapter = new TaskTreeAdapter(Activity, task.List)
                            {
                                ButtonText = GetString(Resource.String.main_lv_chl_button),
                                ButtonOnClick = TimeTaskSetbtOnClick,
                                GetStateStr = GetTimedTaskStateStr,
                                GetButtonTextStr = GetTimedTaskButtonTextStr
                            };

                            _timedtaskTreeAdapters.Push(task_tlistadapter);
                            _itimetlistview.Adapter = task_tlistadapter;

                            //设置按钮文字
                            RefreshTimedCloseButton();
                        }
                        else
                        {
                            // Leaf menus open only on the root timed level, whose rows are the
                            // scheduled nodes themselves. The cancel and remove items look the id
                            // up in the timed lists.
                            if (_timedtaskTreeAdapters.Count == 1)
                            {
                                //弹出设置菜单
                                _selectview = view;
                                _setpopup_guid = _timedtaskTreeAdapters.Peek().GetItemNode(position).TreeNodeId;

                                _popupMenu = new PopupMenu(Activity.ApplicationContext, view);
                                _popupMenu.MenuInflater.Inflate(Resource.Menu.tree_popup_menu2, _popupMenu.Menu);
                                _popupMenu.SetOnMenuItemClickListener(this);
                                _popupMenu.Show();
                            }
                        }
                        break;
                    }//end 时间任务二级菜单
                    
            }//end
        }//end onItemClick


        /// <summary>
        /// 开启设置
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="view"></param>
        /// <param name="position"></param>
        /// <param name="id"></param>
        public bool OnItemLongClick(AdapterView parent, View view, int position, long id)
        {
            // A long press on a drawer row opens the action menu even for a node with children,
            // whereas a click drills in. Returning true consumes the press so no click follows. A
            // timed row below the root level falls through and returns false.
            switch (parent.Id)
            {
                case Resource.Id.TreeList_listView2:
                    {

                        //二级列表点击
                        _selectview = view;
                        _setpopup_guid = _tlistadapter.GetItemNode(position).TreeNodeId;



                        var t = _tlistadapter.GetItemNode(position);
                        var has = !string.IsNullOrWhiteSpace(t.Pcurl) || !string.IsNullOrWhiteSpace(t.Murl);

                        _popupMenu = new PopupMenu(Activity.ApplicationContext, view);
                        _popupMenu.MenuInflater.Inflate(Resource.Menu.tree_popup_menu, _popupMenu.Menu);
                        _popupMenu.SetOnMenuItemClickListener(this);
                        _popupMenu.Menu.GetItem(1).SetVisible(has);
                        _popupMenu.Show();



                        return true;
                    }//end 二级菜单
                    case Resource.Id.TreeList_timepop_listView2:
                    {
                        if (_timedtaskTreeAdapters.Count == 1)
                        {
                            //弹出设置菜单
                            _selectview = view;
                            _setpopup_guid = _timedtaskTreeAdapters.Peek().GetItemNode(position).TreeNodeId;

                            _popupMenu = new PopupMenu(Activity.ApplicationContext, view);
                            _popupMenu.MenuInflater.Inflate(Resource.Menu.tree_popup_menu2, _popupMenu.Menu);
                            _popupMenu.SetOnMenuItemClickListener(this);
                            _popupMenu.Show();
                            return true;
                        }
                        break;
                    }//end 
            }
            return false;
        }//end 

        /// <summary>
        /// 点击弹出菜单
        /// </summary>
        /// <param name="item">菜单</param>
        /// <returns></returns>
        public bool OnMenuItemClick(IMenuItem item)
        {

            // Dispatched by menu item id; both menu resources share this handler.
            switch (item.ItemId)
            {
                case Resource.Id.tree_popup_menu_1:
                    {
                        //执行单个任务

                        List<TaskTree> tasks = _tlistadapter.Tasks.Where(t => t.TreeNodeId == _setpopup_guid).ToList();

                        // The node list is taken from the shown level before the run starts. It is
                        // run with IsUse true, so the node runs whatever its IsAuto setting, and
                        // only when no other manual run is active.
                        if (CanRunNewTask())
                        {
                            _cts = new CancellationTokenSource();
                            _mtask = new System.Threading.Tasks.Task(() =>
                            {
                                Activity.RunOnUiThread(() => { _start_bt.Text = "取消任务"; });
                                StartTask(tasks, _cts.Token, true);
                                Activity.RunOnUiThread(() => { _start_bt.Text = "执行任务"; });
                            }, _cts.Token);
                            _mtask.Start();
                        }
                        else
                        {
                            Toast.MakeText(Activity.ApplicationContext, "任务正在运行，请先停止！", ToastLength.Short).Show();
                        }
                        break;
                    }//end 单个任务
                case Resource.Id.tree_popup_menu_webview:
                    {
                        

                        var tasktree = _tlistadapter.Tasks.First(t => t.TreeNodeId == _setpopup_guid);

                        //打开浏览器
                        Intent showWeb = new Intent(Activity, typeof(BrowserActivity));

                        // Returning false here leaves the event unhandled and opens nothing.
                        if(string.IsNullOrWhiteSpace(tasktree.Pcurl) && string.IsNullOrWhiteSpace(tasktree.Murl))
                        {
                            return false;
                        }

                        // Murl is preferred; Pcurl is used only when Murl is blank.
                        string url = string.IsNullOrWhiteSpace(tasktree.Murl) ? tasktree.Pcurl : tasktree.Murl;

                        var uri = global::Android.Net.Uri.Parse(url);

                        showWeb.SetData(uri);

                        // BrowserActivity receives the URL as the intent's data Uri.
                        Activity.StartActivity(showWeb);

                        break;
                    }//end 打开浏览器

                case Resource.Id.tree_popup_menu_timetask:
                    {
                        //设置定时任务

                        SetPopupTime(System.DateTime.Now);

                        // The time popup opens prefilled with the current time; its confirm button
                        // then schedules the node kept in _setpopup_guid.
                        _timedsetpopup.ShowAtLocation(this.View, GravityFlags.Center, 0, 0);

                        break;
                    }//end 打开定时任务
                case Resource.Id.tree_popup_menu_cancel:
                    {
                        //取消一个任务
                        lock (_timedtaskSettings)
                        {
                            var taskTimedSetting = _timedtaskSettings.FirstOrDefault(t => t.TreeNodeId == _setpopup_guid);
                            // Setting Status 3 at once stops the timer from picking up a pending
                            // entry. The token is cancelled only when a run exists, has not
                            // completed, and has not already been cancelled.
                            taskTimedSetting.Status = 3;
                            if (_runtasks.ContainsKey(taskTimedSetting.TreeNodeId) && !_runtasks[taskTimedSetting.TreeNodeId].IsCompleted && !_runtaskTokenSource[taskTimedSetting.TreeNodeId].IsCancellationRequested)
                            {
                                _runtaskTokenSource[taskTimedSetting.TreeNodeId].Cancel();
                            }
                        }
                        Activity.RunOnUiThread(() => _timedtaskTreeAdapters.Peek()?.NotifyDataSetChanged());
                        break;
                    }//end 取消定时任务
                case Resource.Id.tree_popup_menu_removetask:
                    {
                        //移除一个任务
                        lock (_timedtaskSettings)
                        {
                            // The setting and the node are removed together under the lock, so a
                            // timer tick sees both or neither.
                            _timedtaskSettings.RemoveAll(t => t.TreeNodeId == _setpopup_guid);
                            int i = _itimedtasktreelist.FindIndex(t => t.TreeNodeId == _setpopup_guid);
                            _itimedtasktreelist.RemoveAt(i);
                        }
                        Activity.RunOnUiThread(() => _timedtaskTreeAdapters.Peek()?.NotifyDataSetChanged());
                        break;
                    }//end 移除定时任务
            }//end 

            return false;
        }//end popupmenu click


        #region 执行任务
        /// <summary>
        /// Runs the given nodes in order on the calling worker thread and recurses into children. A
        /// node runs when its saved setting, or its own defaults, has IsAuto, or when IsUse is
        /// true. IsUse applies to this level only, since the recursive call passes the default
        /// false. Each node runs Times times with an Interval ms wait before each run.
        /// </summary>
        public void StartTask(List<TaskTree> tasks, CancellationToken token, bool IsUse = false)
        {
            List<Task> ltasks = new List<Task>();

            foreach (var task in tasks)
            {
                // Saved settings win. Otherwise a temporary TaskSetting copies the node's defaults
                // and is not added to _taskSettings.
                var setting = _taskSettings.Any(t => t.TreeNodeId == task.TreeNodeId) ? _taskSettings.First(t => t.TreeNodeId == task.TreeNodeId) : new TaskSetting()
                {
                    IsAnync = task.IsAnync,
                    IsAuto = task.IsAuto,
                    Interval = task.Interval,
                    Times = task.Times
                };

                if ((setting.IsAuto) || IsUse)
                {

                    // The progress text restarts with each run of the node, replacing whatever an
                    // earlier run left.
                    _taskState[task.TreeNodeId] = $"开始执行…\n";
                    Activity.RunOnUiThread(() =>
                    {
                        _tlistadapter.NotifyDataSetChanged();
                    });


                    // Leaves do the actual work; nodes with children only repeat their child list.
                    if (task.List == null || task.List.Count == 0)
                    {

                        #region 执行本任务
                        Dictionary<Guid, string> taskStateList = new Dictionary<Guid, string>();


                        List<TaskParameter> plist = null;

                        //先执行任务
                        try
                        {
                            //获取参数列表
                            if (MemberManager.Instance.Info.Vipexptime != null && MemberManager.Instance.Info.Vipexptime > DateTime.Now)
                            {
                                // While VIP time is valid the balance is checked against Vipcoin,
                                // otherwise against Coin. Example: Coin 10, Vipcoin 4 and a
                                // balance of 6 pass as VIP and fail without VIP. A short balance
                                // logs a message and skips to the next node, leaving the state at
                                // its start line.
                                if (MemberManager.Instance.Info.Coin >= task.Vipcoin)
                                {

                                    // Parameters are fetched once and shared by all Times runs of
                                    // this node.
                                    plist = IxbeNorToolManager.Instance.GetTaskParameter(task.TreeNodeId.ToString());

                                    if (task.Vipcoin > 0)
                                    {
                                        // A paid fetch reloads member info, so the next balance
                                        // check sees the updated amount.
                                        MemberManager.Instance.LoadInfo();
                                    }
                                }
                                else
                                {
                                    WriteLog("账户硬币不够,已取消任务！！！");
                                    continue;
                                }
                            }
                            else
                            {
                                if (MemberManager.Instance.Info.Coin >= task.Coin)
                                {

                                    plist = IxbeNorToolManager.Instance.GetTaskParameter(task.TreeNodeId.ToString());

                                    if (task.Coin > 0)
                                    {
                                        MemberManager.Instance.LoadInfo();
                                    }
                                }
                                else
                                {
                                    WriteLog("账户硬币不够,已取消任务！！！");
                                    continue;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A fetch error is appended to the node's state and to the log, and
                            // the node is skipped.
                            _taskState[task.TreeNodeId] = $"{_taskState[task.TreeNodeId]}任务获取失败：{ex.Message}\n";
                            WriteLog($"{task.Name}>>任务获取失败：{ex.Message}");

                            Activity.RunOnUiThread(() =>
                            {
                                _tlistadapter.NotifyDataSetChanged();
                            });
                            continue;
                        }

                        //设置异步或重复任务
                        foreach (var i in Enumerable.Range(0, setting.Times))
                        {

                            // Each run gets its own key in taskStateList, and the node's state
                            // text is all runs' lines joined. Times 0 gives no runs. Example:
                            // Times 2 with async shows two start lines, and each later gains its
                            // wait and result lines.
                            var tguid = Guid.NewGuid();

                            // Async runs write this list at the same time: each change and its read hold the lock.
                            lock (taskStateList)
                            {
                                taskStateList[tguid] = $"{(setting.IsAnync ? "异步" : "")}执行第[{i + 1}]次\n";

                                _taskState[task.TreeNodeId] = string.Join("", taskStateList.Select(t => t.Value).ToArray());
                            }

                            Activity.RunOnUiThread(() =>
                            {
                                _tlistadapter.NotifyDataSetChanged();
                            });


                            // Created with the token: if cancellation was already requested, the
                            // task is Canceled from creation and the IsCanceled check below skips
                            // starting it.
                            Task runTask = new Task(() =>
                              {
                                  lock (taskStateList)
                                  {
                                      taskStateList[tguid] += $"等待延时({setting.Interval})\n";
                                      _taskState[task.TreeNodeId] = string.Join("", taskStateList.Select(t => t.Value).ToArray());
                                  }
                                  Activity.RunOnUiThread(() =>
                                  {
                                      _tlistadapter.NotifyDataSetChanged();
                                  });

                                  // WaitOne returns true when the token is cancelled during the
                                  // Interval wait, and the run then ends without calling
                                  // BeginTask. An Interval of 0 does not wait.
                                  if (token.WaitHandle.WaitOne(setting.Interval))
                                  {
                                      return;
                                  }


                                  try
                                  {
                                      // BeginTask runs with the shared parameters. Its callback
                                      // receives a node id and a time; when the id is found
                                      // anywhere in the main tree, that node is scheduled as a
                                      // timed entry at that time on the UI thread, and the timed
                                      // popup is opened if needed.
                                      var result = IxbeNorToolManager.Instance.BeginTask(plist, (tid, tt) =>
                                         {
                                             var timedtask = FindTreeNode(_mlistadapter.Tasks, tid);
                                             if (timedtask != null)
                                             {
                                                 Activity.RunOnUiThread(() =>
                                                  {
                                                      if (!_timedtasklistpopup.IsShowing)
                                                      {
                                                          _timedtasklistpopup.Width = (int)(View.Width * 0.8);
                                                          _timedtasklistpopup.Height = View.Width;
                                                          _timedtasklistpopup.ShowAtLocation(this.View, GravityFlags.Center, 0, 0);
                                                      }

                                                      AddTimedTasks(timedtask, tt);
                                                  });
                                             }
                                         });

                                      // Log lines are numbered by run, starting at 1.
                                      WriteLog($"[{i + 1}]{task.Name}>>{result}");

                                      lock (taskStateList)
                                      {
                                          taskStateList[tguid] += $"完成：{result}\n";

                                          _taskState[task.TreeNodeId] = string.Join("", taskStateList.Select(t => t.Value).ToArray());
                                      }

                                      Activity.RunOnUiThread(() =>
                                      {
                                          _tlistadapter.NotifyDataSetChanged();
                                      });
                                  }
                                  catch (Exception ex)
                                  {
                                      lock (taskStateList)
                                      {
                                          taskStateList[tguid] += $"执行出错：{ex.Message}\n";
                                          WriteLog($"[{i + 1}]{task.Name}>>执行出错：{ex.Message}");

                                          _taskState[task.TreeNodeId] = string.Join("", taskStateList.Select(t => t.Value).ToArray());
                                      }
                                      Activity.RunOnUiThread(() =>
                                      {
                                          _tlistadapter.NotifyDataSetChanged();
                                      });
                                  }

                              }, token);

                            ltasks.Add(runTask);

                            if (!runTask.IsCanceled)
                            {
                                runTask.Start();
                                // A synchronous setting blocks here until this run ends, before
                                // the next one is created. Async runs overlap and are awaited by
                                // the WaitAll at the end.
                                if (!setting.IsAnync)
                                {
                                    Task.WaitAll(runTask);
                                }

                            }

                        }//end 遍历任务标准
                        #endregion
                    }
                    else
                    {

                        #region 执行子任务
                        Dictionary<Guid, string> taskStateList = new Dictionary<Guid, string>();

                        // Child branch: each of the Times runs waits Interval and then runs the
                        // whole child list with the same token.
                        for (int i = 0; i < setting.Times; i++)
                        {

                            var tguid = Guid.NewGuid();

                            lock (taskStateList)
                            {
                                taskStateList[tguid] = $"{(setting.IsAnync ? "异步" : "")}执行第[{i + 1}]次\n";

                                _taskState[task.TreeNodeId] = string.Join("", taskStateList.Select(t => t.Value).ToArray());
                            }

                            Activity.RunOnUiThread(() =>
                            {
                                _tlistadapter.NotifyDataSetChanged();
                            });


                            Task runTask = new Task(() =>
                              {
                                  lock (taskStateList)
                                  {
                                      taskStateList[tguid] += $"等待延时({setting.Interval})\n";
                                      _taskState[task.TreeNodeId] = string.Join("", taskStateList.Select(t => t.Value).ToArray());
                                  }
                                  Activity.RunOnUiThread(() =>
                                  {
                                      _tlistadapter.NotifyDataSetChanged();
                                  });

                                  if (token.WaitHandle.WaitOne(setting.Interval))
                                  {
                                      return;
                                  }
                                  WriteLog($"=>[{task.Name}]");
                                  // Runs the children with IsUse false, so only children whose
                                  // setting has IsAuto run, even when this node was started
                                  // explicitly.
                                  StartTask(task.List, token);

                                  lock (taskStateList)
                                  {
                                      taskStateList[tguid] += $"完成！\n";

                                      _taskState[task.TreeNodeId] = string.Join("", taskStateList.Select(t => t.Value).ToArray());
                                  }

                                  Activity.RunOnUiThread(() =>
                                  {
                                      _tlistadapter.NotifyDataSetChanged();
                                  });

                              }, token);

                            ltasks.Add(runTask);

                            if (!runTask.IsCanceled)
                            {
                                runTask.Start();
                                if (!setting.IsAnync)
                                {
                                    Task.WaitAll(runTask);
                                }

                            }
                        }
                        #endregion
                    }

                    _taskState[task.TreeNodeId] = $"{_taskState[task.TreeNodeId]}执行完毕\n";

                    Activity.RunOnUiThread(() =>
                    {
                        _tlistadapter.NotifyDataSetChanged();
                    });

                    // Once cancellation is requested, the remaining nodes of this level are
                    // skipped, and the return also skips the final WaitAll.
                    if (token.IsCancellationRequested)
                    {
                        WriteLog($"{task.Name}>>执行取消！");
                        return;
                    }
                }

            }
            // Waits for every run task created at this level; this matters for async settings
            // whose runs were not awaited in the loop.
            Task.WaitAll(ltasks.ToArray());
        }
        #endregion
        #endregion


        #region
        //查找树
        TaskTree FindTreeNode(List<TaskTree> tasks, Guid guid)
        {
            //先查找授权树
            var treenode = tasks.FirstOrDefault(t => t.TreeNodeId == guid);

            //再查找子树                
            if (treenode == null)
            {

                // Depth-first search: the current level is checked before any child list, and
                // children are searched in list order. The first match wins, and null means the id
                // was found nowhere.
                foreach (var item in tasks)
                {
                    if (item.List != null && item.List.Count > 0)
                    {

                        treenode = FindTreeNode(item.List, guid);

                        if (treenode != null)
                        {
                            break;
                        }
                    }
                }
            }
            return treenode;
        }//end 

        /// <summary>
        /// 指示是否可以开始新的任务
        /// </summary>
        /// <returns></returns>
        bool CanRunNewTask()
        {

            // True before the first run and once the previous run has ended; Task.IsCompleted is
            // also true for canceled and faulted tasks.
            return _mtask == null || (_mtask.IsCompleted || _mtask.IsCanceled || _mtask.IsCompleted);

        }
        #endregion

        #region 设置相关方法
        void InitSetPopup()
        {
            // Inflated without a parent; the PopupWindow hosts the view.
            var view = Activity.LayoutInflater.Inflate(Resource.Layout.Tree_List_Setting_Pop, null);

            _setpopup = new PopupWindow(view);
            _setpopup.SetBackgroundDrawable(ContextCompat.GetDrawable(Activity.ApplicationContext, Resource.Drawable.bg_border_cyan));

            DisplayMetrics metrics = new DisplayMetrics();
            Activity.WindowManager.DefaultDisplay.GetMetrics(metrics);

            //一个dip的宽度
            _setpopup.Width = DensityUtil.dip2px(100, metrics.Density);
            // The size is given in dp, 100 by 200, and converted to pixels with the display
            // density read from the metrics above.
            _setpopup.Height = DensityUtil.dip2px(200, metrics.Density);

            // Focusable lets the EditTexts take keyboard input, and with OutsideTouchable a touch
            // outside the popup dismisses it.
            _setpopup.Focusable = true;
            _setpopup.OutsideTouchable = true;

            _setpopup_times_editText = view.FindViewById<EditText>(Resource.Id.TreeList_setting_popup_times_editText);
            _setpopup_interval_editText = view.FindViewById<EditText>(Resource.Id.TreeList_setting_popup_interval_editText);

            _setpopup_anync_checkBox = view.FindViewById<CheckBox>(Resource.Id.TreeList_setting_popup_async_checkBox);
            _setpopup_auto_checkBox = view.FindViewById<CheckBox>(Resource.Id.TreeList_setting_popup_auto_checkBox);
            var setbt = view.FindViewById<TextView>(Resource.Id.TreeList_setting_popup_save_button);
            // The save button goes through OnClick, which calls SetPopupSave and then redraws the
            // rows.
            setbt.SetOnClickListener(this);
        }//end

        void InitTimedSetPopup()
        {
            var view = Activity.LayoutInflater.Inflate(Resource.Layout.Timer_List_Setting_Pop, null);

            _timedsetpopup = new PopupWindow(view);
            _timedsetpopup.SetBackgroundDrawable(ContextCompat.GetDrawable(Activity.ApplicationContext, Resource.Drawable.bg_border_cyan));

            DisplayMetrics metrics = new DisplayMetrics();
            Activity.WindowManager.DefaultDisplay.GetMetrics(metrics);

            //一个dip的宽度
            _timedsetpopup.Width = DensityUtil.dip2px(180, metrics.Density);
            // The time popup is 180 by 160 dp, converted the same way.
            _timedsetpopup.Height = DensityUtil.dip2px(160, metrics.Density);

            _timedsetpopup.Focusable = true;
            _timedsetpopup.OutsideTouchable = true;

            // Date, hour, minute and second are separate fields, filled by SetPopupTime and read
            // back by TryGetPopupTime.
            _task_starttime_date_textView = view.FindViewById<EditText>(Resource.Id.TreeList_starttime_date_textView);
            _task_starttime_h_textView = view.FindViewById<EditText>(Resource.Id.TreeList_starttime_h_textView);
            _task_starttime_m_textView = view.FindViewById<EditText>(Resource.Id.TreeList_starttime_m_textView);
            _task_starttime_s_textView = view.FindViewById<EditText>(Resource.Id.TreeList_starttime_s_textView);
            var setbt = view.FindViewById<TextView>(Resource.Id.TreeList_timedtask_confirm_btn);
            setbt.SetOnClickListener(this);
        }//end

        void SetPopupShow(View v, string guid)
        {
            // The fields show the saved setting when one exists, otherwise the node's defaults.
            // _setpopup_setting records which case applies, for SetPopupSave.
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
                // The node must be on the drawer's current level; First throws
                // InvalidOperationException otherwise.
                var tasktree = _tlistadapter.Tasks.First(t => t.TreeNodeId == _setpopup_guid);
                _setpopup_times_editText.Text = tasktree.Times.ToString();
                _setpopup_interval_editText.Text = tasktree.Interval.ToString();
                _setpopup_anync_checkBox.Checked = tasktree.IsAnync;
                _setpopup_auto_checkBox.Checked = tasktree.IsAuto;
                _setpopup_setting = null;
            }

            // Shown as a dropdown anchored under the pressed button.
            _setpopup.ShowAsDropDown(v, 0, 0);
        }//end

        void SetPopupSave()
        {
            // The first save for a node creates a TaskSetting with a fresh Guid and adds it to the
            // shared list, so later edits reuse that object.
            if (_setpopup_setting == null)
            {
                _setpopup_setting = new TaskSetting()
                {
                    Guid = Guid.NewGuid(),
                    TreeNodeId = _setpopup_guid
                };
                _taskSettings.Add(_setpopup_setting);
            }

            // The name is taken from the node on the current level at save time.
            _setpopup_setting.Name = _tlistadapter.Tasks.First(t => t.TreeNodeId == _setpopup_guid).Name;
            // A blank field saves 0. int.Parse throws FormatException on other non-numeric text,
            // and that happens before SaveConfig runs.
            _setpopup_setting.Times = string.IsNullOrWhiteSpace(_setpopup_times_editText.Text) ? 0 : int.Parse(_setpopup_times_editText.Text);
            _setpopup_setting.Interval = string.IsNullOrWhiteSpace(_setpopup_interval_editText.Text) ? 0 : int.Parse(_setpopup_interval_editText.Text);
            _setpopup_setting.IsAnync = _setpopup_anync_checkBox.Checked;
            _setpopup_setting.IsAuto = _setpopup_auto_checkBox.Checked;

            // Writes the whole config, including the shared settings list, through ConfigHelper.
            ConfigHelper.Instance.SaveConfig();

            Toast.MakeText(Activity.ApplicationContext, "保存成功", ToastLength.Short).Show();
            _setpopup.Dismiss();
        }//end

        void SetPopupTime(DateTime date)
        {
            // The date uses the current culture's short date format, so TryGetPopupTime can parse
            // it back under the same culture.
            _task_starttime_date_textView.Text = date.ToShortDateString();
            _task_starttime_h_textView.Text = date.Hour.ToString();
            _task_starttime_m_textView.Text = date.Minute.ToString();
            _task_starttime_s_textView.Text = date.Second.ToString();
        }

        bool TryGetPopupTime(out DateTime date)
        {
            var d = _task_starttime_date_textView.Text;
            var h = _task_starttime_h_textView.Text;
            var m = _task_starttime_m_textView.Text;
            var s = _task_starttime_s_textView.Text;

            // Example: hour 9, minute 5 and second 0 build the date followed by 9:5:0. TryParse
            // uses the current culture and returns false on any unparsable part, such as an hour
            // of 25.
            return DateTime.TryParse(d + " " + h + ":" + m + ":" + s, out date);
        }
        #endregion

        #region 定时任务相关方法
        void InitTimedTaskListPopup()
        {
            var view = Activity.LayoutInflater.Inflate(Resource.Layout.Timer_List_Pop, null);

            // No size is set here; callers set the width and height before each show.
            _timedtasklistpopup = new PopupWindow(view);
            DisplayMetrics metrics = new DisplayMetrics();
            Activity.WindowManager.DefaultDisplay.GetMetrics(metrics);

            _itimetask_tree_list_fonticon_close = view.FindViewById<TextView>(Resource.Id.TreeList_timepop_fonticon_close);
            _showtime_textview = view.FindViewById<TextView>(Resource.Id.TreeList_showtime_textview);
            _itimetlistview = view.FindViewById<ListView>(Resource.Id.TreeList_timepop_listView2);
            _itimetlistview.OnItemClickListener = this;
            _itimetlistview.OnItemLongClickListener = this;

            // Touches on the title drag the popup through OnTouch.
            view.FindViewById<TextView>(Resource.Id.TreeList_timepop_title).SetOnTouchListener(this);

            // Same view as _itimetask_tree_list_fonticon_close; its clicks reach OnClick's timed
            // close case.
            _timedtask_close_btn = view.FindViewById<TextView>(Resource.Id.TreeList_timepop_fonticon_close);
            _timedtask_close_btn.SetOnClickListener(this);

            #region 定时器

            int interval = 100;//执行间隔(毫秒)


            // Elapsed fires on thread-pool threads, so Timer_Elapsed locks the timed lists and
            // posts view changes to the UI thread.
            _timer = new System.Timers.Timer();
            _timer.Interval = interval;
            _timer.Elapsed += Timer_Elapsed;
            _timer.Enabled = true;
            #endregion
        }

        /// <summary>
        /// Called on the UI thread, from the time confirm button and from BeginTask's callback.
        /// </summary>
        public void AddTimedTasks(TaskTree task, DateTime starttime)
        {

            // The timer reads these lists on a pool thread: it holds the same lock.
            lock (_timedtaskSettings)
            {
                // A node already listed, compared with ==, keeps its place and has its old
                // settings removed; a new node is appended to the list.
                if (_itimedtasktreelist.Any(t => t == task))
                {
                    _timedtaskSettings.RemoveAll(t => t.TreeNodeId == task.TreeNodeId);
                }
                else
                {
                    _itimedtasktreelist.Add(task);
                }

                // Status 0 with RunTime set to starttime. The timer starts the entry on the first
                // tick after that time, which is the next tick when starttime has already passed.
                _timedtaskSettings.Add(new TaskTimedSetting()
                {
                    Guid = Guid.NewGuid(),
                    TreeNodeId = task.TreeNodeId,
                
                    Name = task.Name,
                    Status = 0,
                    RunTime = starttime,
                    CreateTime = DateTime.Now
                });
            }


            // The root level is rebuilt over the whole timed list and the stack is reset, so any
            // drilled-in timed level is closed.
            var tadapter = new TaskTreeAdapter(Activity, _itimedtasktreelist);
            tadapter.ButtonText = GetString(Resource.String.main_lv_chl_button);
            tadapter.ButtonOnClick = TimeTaskSetbtOnClick;
            tadapter.GetStateStr = GetTimedTaskStateStr;
            tadapter.GetButtonTextStr = GetTimedTaskButtonTextStr;

            _timedtaskTreeAdapters.Clear();

            _timedtaskTreeAdapters.Push(tadapter);

            _itimetlistview.Adapter = tadapter;
        }//end 添加定时任务

        #endregion



        #endregion



        #region 刷新
        public void OnRefresh()
        {
            // Reloads on a worker thread. The spinner stops once InitializationMList returns,
            // including after it has caught an error.
            System.Threading.Tasks.Task.Run(() =>
            {
                InitializationMList();
                Activity.RunOnUiThread(() =>
                {
                    _swipeRefreshLayout.Refreshing = false;
                });
            });
        }//end OnRefresh
        #endregion

        #region WriteLog
        void WriteLog(string text)
        {
            // Posts to the UI thread, so it can be called from worker threads.
            Activity.RunOnUiThread(() =>
            {
                // Each line is trimmed and prefixed with the short time.
                _logtextview.Append($"[{System.DateTime.Now.ToShortTimeString()}]{text.Trim()}\n");
                // Scrolls so the last line sits at the bottom. Example: 20 lines of 40 px make 800
                // px of text, so a 500 px view scrolls to 300.
                int offset = _logtextview.LineCount * _logtextview.LineHeight;
                if (offset > _logtextview.Height)
                {
                    _logtextview.ScrollTo(0, offset - _logtextview.Height);
                }
            });
        }
        #endregion


        /// <summary>
        /// When shown before the tree has loaded, the list is fetched on a background thread.
        /// </summary>
        public override void OnHiddenChanged(bool hidden)
        {
            base.OnHiddenChanged(hidden);
            if (!hidden)
            {
                // A first show before the tree has loaded triggers the load; a show with the tree
                // already loaded only records the time, and hiding records it too.
                if (_mlistadapter == null)
                {
                    System.Threading.Tasks.Task.Run(() => InitializationMList());
                }
                else
                {
                    lasthiddenTime = DateTime.Now;
                }
            }
            else
            {
                lasthiddenTime = DateTime.Now;
            }
        }

        /// <summary>
        /// The timer stops with the fragment.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();
            _timer?.Dispose();
        }

        public bool OnTouch(View v, MotionEvent e)
        {
            // Down records the raw screen point. Each Move places the popup at the displacement
            // from that point, keeping its size with -1, -1 and forcing the update. Example: Down
            // at (300, 400) and a Move to (350, 380) give the position (50, -20).
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    {
                        orgX = (int)e.RawX;
                        orgY = (int)e.RawY;
                    }
                    break;
                case MotionEventActions.Move:
                    {
                        offsetX = (int)e.RawX - orgX;
                        offsetY = (int)e.RawY - orgY;
                        _timedtasklistpopup.Update(offsetX, offsetY, -1, -1, true);
                    }
                    break;
            }
            // Returning true for Down is what keeps the following Move events coming to this
            // listener.
            return true;
        }
    }
}
