/*
 * Shows a task tree in two parts: the main list holds root nodes, and choosing one loads its
 * children into a right-hand drawer list. Adapters for that drawer are stacked as the user goes
 * deeper into nested children. Loading runs on worker threads through IxbeNorToolManager, while
 * dialog and adapter changes are sent to the UI thread. A cached list of enabled task ids decides
 * each row's button text, and pressing a row button toggles that id through the manager and
 * rebinds the list. The header text view steps back one level or closes the drawer, and its label
 * follows the stack depth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Content;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Widget;
using IxbeNor.Android.Main.Adspters;
using IxbeNor.Android.Main.MyView;
using IxbeNor.App.Core;
using IxbeNor.App.ToolCore;
using IxbeNor.App.ToolCore.Models;
using Java.Lang;

namespace IxbeNor.Android.Main.Fragments
{
    public class TreeListFragment : Fragment, View.IOnClickListener, SwipeRefreshLayout.IOnRefreshListener, AdapterView.IOnItemClickListener
    {
        private SwipeRefreshLayout _swipeRefreshLayout;
        private TextView _IcontextView;
        private ListView _listView;
        private ListView _tlistView;
        private DrawerLayout _listdrawerLayout;
        private CustomProgressDialog _cpdialog;
        /// <summary>
        /// Ids of tasks enabled for the member. InitializationMList fills it, ChangeMemberTaskTree
        /// updates it, and GetButtonTextStr reads it.
        /// </summary>
        private List<Guid> _mmttidlist;
        private TreeListAdapter _mlistadapter;
        private TaskTreeAdapter _tlistadapter;
        /// <summary>
        /// Drawer navigation history, with the top being the adapter the drawer list shows. A count
        /// above one means there is a parent level to return to.
        /// </summary>
        private Stack<TaskTreeAdapter> _taskTreeAdapters;
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

      

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Use this to return your custom view for this Fragment

          View  result = inflater.Inflate(Resource.Layout.TreeListFragment, container, false);

            return result;
        }
        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            // Views are found through the Activity's hierarchy, which by this callback includes
            // the layout inflated in OnCreateView.
            _swipeRefreshLayout = Activity.FindViewById<SwipeRefreshLayout>(Resource.Id.treelistfragment_sr_swipe_container);
            _swipeRefreshLayout.SetOnRefreshListener(this);
            _swipeRefreshLayout.SetColorSchemeColors(ContextCompat.GetColor(Activity, Resource.Color.colorPrimary));

            _listView = Activity.FindViewById<ListView>(Resource.Id.treelistfragment_listview);
            _listView.OnItemClickListener = this;
            

            _tlistView = Activity.FindViewById<ListView>(Resource.Id.treelistfragment_tasklistview);
            _tlistView.OnItemClickListener = this;

            _listdrawerLayout = Activity.FindViewById<DrawerLayout>(Resource.Id.treelistfragment_drawerLayout);
            _IcontextView = Activity.FindViewById<TextView>(Resource.Id.treelistfragment_iconTextView);//返回按钮

            _IcontextView.SetOnClickListener(this);

            _cpdialog = new CustomProgressDialog(Activity, 10000);

            _taskTreeAdapters = new Stack<TaskTreeAdapter>();

            // Both senders are assigned before the first background load is started below.
            IxbeNorToolManager.Instance.MainSendDataByGET = new IxbeNorToolManager.DelegMainSendDataByGET(IxbeNorManager.Instance.MainSendDataByGET);
            IxbeNorToolManager.Instance.MainSendDataByPost = IxbeNorManager.Instance.MainSendDataByPost;

            Task.Run(() =>//加载树形菜单任务
            {
                InitializationMList();
            });


        }
        /// <summary>
        /// 加载树形任务菜单
        /// </summary>
        public void InitializationMList()
        {
            // Runs on a worker thread, so only dialog and adapter work goes through RunOnUiThread
            // while the manager calls block this thread. On any exception the message is shown as
            // a toast and the dialog is hidden.
            try
            {
                Activity.RunOnUiThread(() =>
                {
                    _cpdialog.Show();
                });
                List<TaskTree> list = IxbeNorToolManager.Instance.GetTaskTreeRootNodeList();
                _mmttidlist = IxbeNorToolManager.Instance.GetMemberTaskTreeID();
                _mlistadapter = new TreeListAdapter(Activity, list);
                Activity.RunOnUiThread(() =>
                {
                    _listView.Adapter = _mlistadapter;
                    _cpdialog.Hide();
                });
            }
            catch (System.Exception exception)
            {
                Activity.RunOnUiThread(() =>
                {
                    Toast.MakeText(Activity.ApplicationContext, exception.Message, ToastLength.Short).Show();
                    _cpdialog.Hide();
                });
            }
            
        }
        /// <summary>
        /// 加载当前树形任务菜单的子任务列表
        /// </summary>
        public void InitializationTList(string id)
        {
            try
            {
                Activity.RunOnUiThread(() =>
                {
                    _cpdialog.Show();
                });
                // Children are fetched by the root node's id string, which comes from the main
                // list's click handler.
                List<TaskTree> list = IxbeNorToolManager.Instance.GetTaskTreeNode(id);

                _tlistadapter = new TaskTreeAdapter(Activity, list);
                _tlistadapter.GetSettingStr =GetSettingStr;
                _tlistadapter.ButtonOnClickListener = this;
                _tlistadapter.GetButtonTextStr = GetButtonTextStr;

                // Clearing before pushing makes this root's children the bottom of the stack, so
                // the header shows the close label and back navigation stops at this level.
                _taskTreeAdapters.Clear();
                _taskTreeAdapters.Push(_tlistadapter);

                Activity.RunOnUiThread(() =>
                {
                    _tlistView.Adapter = _tlistadapter;
                    RefreshIconTextView();
                    _cpdialog.Hide();
                    // The drawer opens only after its adapter is set, so it never shows a previous
                    // root's children.
                    _listdrawerLayout.OpenDrawer((int)GravityFlags.Right);
                });
            }
            catch (System.Exception exception)
            {
                Activity.RunOnUiThread(() =>
                {
                    Toast.MakeText(Activity.ApplicationContext, exception.Message, ToastLength.Short).Show();
                    _cpdialog.Hide();
                });
            }

            
        }

        public void OnClick(View v)
        {
            switch (v.Id)
            {
                case Resource.Id.taskTreelist_buttonTextView:
                    // The tag holds the task's TreeNodeId string, written by
                    // TaskTreeAdapter.GetView on every bind. It is read here on the UI thread; the
                    // service call runs on a worker.
                    string guid = v.Tag.ToString();
                    Task.Run(() => ChangeMemberTaskTree(guid));
                    break;
                case Resource.Id.treelistfragment_iconTextView:
                    if (_taskTreeAdapters != null && _taskTreeAdapters.Count > 1)//如果在第二级菜单则按钮显示“返回"
                    {
                        // Popping drops the current level and Peek restores its parent. Because
                        // the count is above one, the bottom level is never popped.
                        _taskTreeAdapters.Pop();
                        _tlistadapter = _taskTreeAdapters.Peek();
                        _tlistView.Adapter = _tlistadapter;
                        RefreshIconTextView();
                    }
                    else
                    {
                        // At the first level the header button only closes the drawer. The stack
                        // is kept as it is.
                        _listdrawerLayout.CloseDrawer((int)GravityFlags.Right);
                        
                    }
                    break;
            }
        }

        /// <summary>
        /// 刷新IcontextView的Text
        /// </summary>
        public void RefreshIconTextView()
        {
            if (_taskTreeAdapters != null && _taskTreeAdapters.Count > 1)//如果在第二级菜单则按钮显示“返回"
            {
                _IcontextView.Text = GetString(Resource.String.treelistfragment_return);
            }
            else
            {
                _IcontextView.Text = GetString(Resource.String.treelistfragment_close);
            }
        }
        /// <summary>
        /// 改变成员任务树任务启用状态
        /// </summary>
        public void ChangeMemberTaskTree(string guid)
        {
            // The Guid form is what _mmttidlist stores, so the string from the button Tag is
            // parsed before the manager call.
            Guid gid = Guid.Parse(guid);
            Activity.RunOnUiThread(() =>
            {
                _cpdialog.Show();
            });
            try
            {
                // True means the task is now enabled and its id is added; false removes it.
                // NotifyDataSetInvalidated then rebinds the rows, so GetButtonTextStr shows the
                // new state.
                bool status = IxbeNorToolManager.Instance.ChangeMemberTaskTree(guid);
                if (status)
                    _mmttidlist.Add(gid);
                else
                    _mmttidlist.Remove(gid);
                Activity.RunOnUiThread(() =>
                {
                    Toast.MakeText(Activity.ApplicationContext, status ? "成功添加任务" : "成功取消",
                        ToastLength.Short).Show();
                    _cpdialog.Dismiss();
                    _tlistadapter.NotifyDataSetInvalidated();
                });
            }
            catch (System.Exception exception)
            {
                Activity.RunOnUiThread(() =>
                {
                    Toast.MakeText(Activity.ApplicationContext, exception.Message,
                        ToastLength.Short).Show();
                    _cpdialog.Dismiss();
                });
            }
        }

        public void OnItemClick(AdapterView parent, View view, int position, long id)
        {
            switch (parent.Id)
            {
                case Resource.Id.treelistfragment_listview:
                    // The id string is read here on the UI thread; loading the children then runs
                    // on a worker.
                    string tid = _mlistadapter.GetItemNode(position).TreeNodeId.ToString();
                    Task.Run(() =>
                    {
                        InitializationTList(tid);
                    });
                    break;
                case Resource.Id.treelistfragment_tasklistview:
                    TaskTree tt = _tlistadapter.GetItemNode(position);
                    // Only nodes with children open a deeper level; clicking a leaf row does
                    // nothing. The new adapter gets the same delegates as the first level, and
                    // GetStateStr is left unset at both levels.
                    if (tt.List != null && tt.List.Count > 0)
                    {
                        _tlistadapter = new TaskTreeAdapter(Activity, tt.List);
                        _tlistadapter.GetSettingStr = GetSettingStr;
                        _tlistadapter.ButtonOnClickListener = this;
                        _tlistadapter.GetButtonTextStr = GetButtonTextStr;
                        _taskTreeAdapters.Push(_tlistadapter);
                        _tlistView.Adapter = _tlistadapter;
                        RefreshIconTextView();
                    }
                    break;
            }
        }

        private string GetButtonTextStr(string guid)
        {
             // Membership in _mmttidlist chooses the opened label or the needs-opening label. For
             // example, an id that ChangeMemberTaskTree reported as true shows the opened label on
             // the next bind.
             Guid gid =Guid.Parse(guid);
            return _mmttidlist.Contains(gid)? GetString(Resource.String.global_haveopen): GetString(Resource.String.global_needopen);
        }
        /// <summary>
        /// 收费设置字符串
        /// </summary>
        private string GetSettingStr(string guid)
        {
            // The id is looked up in the adapter currently held in _tlistadapter. An absent id
            // gives an empty string, which TaskTreeAdapter turns into a hidden setting view. A
            // found node shows its Coin amount, then on a second line the VIP label with its
            // Vipcoin amount.
            Guid id = Guid.Parse(guid);
            if (_tlistadapter.Tasks.Any(t=>t.TreeNodeId==id))
            {
                TaskTree tt = _tlistadapter.Tasks.First(t=>t.TreeNodeId==id);
                return $"{tt.Coin} {GetString(Resource.String.global_money)}\n{GetString(Resource.String.global_vip)}{tt.Vipcoin} {GetString(Resource.String.global_money)}";
            }
            return "";
        }

        public void OnRefresh()
        {
            // InitializationMList handles its own exceptions, so the spinner is stopped after it
            // returns whether the reload succeeded or failed.
            Task.Run(() =>
            {
                InitializationMList();
                Activity.RunOnUiThread(() =>
                {
                    _swipeRefreshLayout.Refreshing = false;
                });
            });
        }
    }
}
