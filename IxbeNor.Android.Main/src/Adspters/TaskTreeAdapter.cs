/*
 * Binds TaskTree nodes to list rows that show a title, icon, description, charge setting, a "more"
 * marker and a clickable button. The host customises rows through delegates keyed by the node's
 * TreeNodeId string: GetButtonTextStr, GetStateStr and GetSettingStr are each called during a bind
 * when set. The adapter registers itself as the click listener of every row button and forwards
 * clicks to ButtonOnClick and ButtonOnClickListener. The button's Tag carries the node id, so the
 * handler can tell which task was pressed. Icons are decoded from bytes cached on the node, or
 * downloaded in the background and posted back.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using IxbeNor.App.ToolCore.Models;
using IxbeNor.Http;
using Java.Lang;

namespace IxbeNor.Android.Main.Adspters
{
    /// <summary>
    /// TaskTree 列表适配器（带按钮）
    /// </summary>
    public class TaskTreeAdapter : BaseAdapter, View.IOnClickListener
    {
        /// <summary>
        /// Used only to get the layout inflater service when a new row view has to be created.
        /// </summary>
        private Context context;

        public TaskTreeAdapter(Context context, List<TaskTree> list)
        {
            this.context = context;
            // Tasks has no setter, so this list reference can only be replaced by building a new
            // adapter.
            Tasks = list;
        }
        /// <summary>
        /// 数据列表
        /// </summary>
        public List<TaskTree> Tasks { get; }
        /// <summary>
        /// 设置按钮的文本
        /// </summary>
        public string ButtonText { get; set; }
        /// <summary>
        /// 设置按钮的点击事件
        /// </summary>
        public View.IOnClickListener ButtonOnClickListener { get; set; }
        /// <summary>
        /// 设置按钮的点击事件
        /// </summary>
        public Action<View> ButtonOnClick { get; set; }
        /// <summary>
        /// 获取条目收费设置字符串
        /// </summary>
        public Func<string, string> GetSettingStr { get; set; }
        /// <summary>
        /// 获取条目任务状态字符串
        /// </summary>
        public Func<string, string> GetStateStr { get; set; }
        /// <summary>
        /// 获取条目按钮文本
        /// </summary>
        public Func<string, string> GetButtonTextStr { get; set; }
        /// <summary>
        /// 不是所有Item可点击
        /// </summary>
        public override bool AreAllItemsEnabled()
        {
            return false;
        }
        /// <summary>
        /// 获取Item
        /// </summary>
        public TaskTree GetItemNode(int position)
        {
            if (position < Tasks.Count)
            {
                return Tasks[position];
            }
            return null;
        }
        /// <summary>
        /// 获取Item对象
        /// </summary>
        public override Java.Lang.Object GetItem(int position)
        {
            // Returns the boxed position, not the node. GetItemNode gives the TaskTree, or null at
            // or beyond Count.
            return position;
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View result = convertView;
            TaskTreeAdapterViewHolder holder = null;
            if (result != null)
            {
                holder = result.Tag as TaskTreeAdapterViewHolder;
            }
            if (holder == null)
            {
                holder = new TaskTreeAdapterViewHolder();

                LayoutInflater layoutInflater = (LayoutInflater)context.GetSystemService(Context.LayoutInflaterService);
                result = layoutInflater.Inflate(Resource.Layout.TaskTreelistlist_item, parent, false);
                holder.TitleTextView = result.FindViewById<TextView>(Resource.Id.taskTreelist_titleTextView);
                holder.IconImageView = result.FindViewById<ImageView>(Resource.Id.taskTreelist_iconImageView);
                holder.InfoTextView = result.FindViewById<TextView>(Resource.Id.taskTreelist_infoTextView);
                holder.SettingTextView = result.FindViewById<TextView>(Resource.Id.taskTreelist_settingTextView);
                holder.ButtonTextView = result.FindViewById<TextView>(Resource.Id.taskTreelist_buttonTextView);
                holder.MoreTextView = result.FindViewById<TextView>(Resource.Id.taskTreelist_moreTextView);

                // The listener is attached only when the view is created. Recycled views keep it,
                // so the per-bind Tag write below is what identifies the row when the button is
                // clicked.
                holder.ButtonTextView.SetOnClickListener(this);

                result.Tag = holder;
            }
            // This is written before any delegate runs because each delegate reads its key back
            // from this Tag. For example, a node with TreeNodeId g passes g's string to
            // GetButtonTextStr, GetStateStr and GetSettingStr.
            holder.ButtonTextView.Tag = Tasks[position].TreeNodeId.ToString();
            // The delegate takes priority over the fixed ButtonText. If neither is set, or
            // ButtonText is whitespace, a recycled view keeps whatever button text it already had.
            if (GetButtonTextStr != null)
            {
                holder.ButtonTextView.Text = GetButtonTextStr(holder.ButtonTextView.Tag.ToString());
            }
            else if (!string.IsNullOrWhiteSpace(ButtonText))
            {
                holder.ButtonTextView.Text = ButtonText;
            }

            holder.TitleTextView.Text = Tasks[position].Name;
            // A node with no Icon string shows the placeholder, and one with cached Iconbytes is
            // decoded here on the UI thread. Otherwise the placeholder is shown and a background
            // download is started.
            if (!string.IsNullOrWhiteSpace(Tasks[position].Icon))
            {
                if (Tasks[position].Iconbytes != null)
                {
                    Bitmap bitmap = BitmapFactory.DecodeByteArray(Tasks[position].Iconbytes, 0, Tasks[position].Iconbytes.Length);
                    holder.IconImageView.SetImageBitmap(bitmap);
                }
                else
                {
                    // The placeholder shows until the icon arrives, so a recycled view does not
                    // keep another row's icon.
                    holder.IconImageView.SetImageDrawable(result.Context.GetDrawable(Resource.Drawable.placeholder));
                    try
                    {
                        // The icon downloads off the UI thread. Its bytes are cached on the node
                        // so later binds decode them directly, and parent.Post returns the bitmap
                        // to the UI thread, unless the view was recycled for another task meanwhile.
                        new System.Threading.Tasks.Task(() =>
                        {
                            var buf = DownLoadHelper.GetBytes(null, null, new Uri(Tasks[position].Icon), "", null, null, null);

                            Tasks[position].Iconbytes = buf;

                            Bitmap img = BitmapFactory.DecodeByteArray(buf, 0, buf.Length);

                            // 在UI线程上更新UI

                            parent.Post(() =>
                            {
                                if (holder.ButtonTextView.Tag.ToString() == Tasks[position].TreeNodeId.ToString())
                                    holder.IconImageView.SetImageBitmap(img);
                            });
                        }).Start();

                    }
                    catch (System.Exception)
                    {
                    }
                }
            }
            else
            {
                holder.IconImageView.SetImageDrawable(result.Context.GetDrawable(Resource.Drawable.placeholder));
            }

            // With a state string, the text is the state, then a dashed line, then the
            // description. For example, "On" and "Desc" give "On\n------------------------\nDesc".
            // A null state shows only the description, but an empty string still adds the
            // separator.
            if (GetStateStr != null)
            {
                string stateStr = GetStateStr(holder.ButtonTextView.Tag.ToString());

                holder.InfoTextView.Text = stateStr != null ? stateStr + "\n------------------------\n" + Tasks[position].Description : Tasks[position].Description;
            }
            else
            {
                holder.InfoTextView.Text = Tasks[position].Description;
            }

            // Invisible, not Gone, so the marker keeps its space in the row layout even when the
            // node has no children.
            if (Tasks[position].List != null && Tasks[position].List.Count > 0)
            {
                holder.MoreTextView.Visibility = ViewStates.Visible;
            }
            else
            {
                holder.MoreTextView.Visibility = ViewStates.Invisible;
            }

            // A null or whitespace setting hides the view with Gone, which removes its space. The
            // old text is left in place but is not shown.
            if (GetSettingStr != null)
            {
                string setting = GetSettingStr(holder.ButtonTextView.Tag.ToString());
                if (!string.IsNullOrWhiteSpace(setting))
                {
                    holder.SettingTextView.Text = setting;
                    holder.SettingTextView.Visibility = ViewStates.Visible;
                }
                else
                {
                    holder.SettingTextView.Visibility = ViewStates.Gone;
                }
            }
            else
            {
                holder.SettingTextView.Visibility = ViewStates.Gone;
            }

            return result;
        }

        /// <summary>
        /// Runs for every row button because the adapter registered itself as their listener. The
        /// Action runs before the listener interface, and either one may be null.
        /// </summary>
        public void OnClick(View v)
        {
            ButtonOnClick?.Invoke(v);//另外专门赠加方法
            ButtonOnClickListener?.OnClick(v);
        }

        /// <summary>
        /// Reads the live list size, so the row count follows whatever the Tasks list currently
        /// holds.
        /// </summary>
        public override int Count => Tasks.Count;
    }
    /// <summary>
    /// 列表条目控件集
    /// </summary>
    internal class TaskTreeAdapterViewHolder : Java.Lang.Object
    {
        public TextView TitleTextView { get; set; }
        public ImageView IconImageView { get; set; }
        public TextView InfoTextView { get; set; }
        public TextView SettingTextView { get; set; }
        public TextView ButtonTextView { get; set; }
        public TextView MoreTextView { get; set; }
    }
}
