/*
 * Binds TaskTree nodes to simple list rows holding a title, description and icon, reusing recycled
 * row views through a holder kept in each view's Tag. On every bind the icon view's Tag records
 * the row's TreeNodeId string. The background icon download compares that Tag with the node before
 * posting the bitmap. Downloaded bytes are stored on the TaskTree node itself, so later binds of
 * the same node object decode them without downloading again.
 */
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
    /// TaskTree 列表适配器（不带按钮）
    /// </summary>
    public class TreeListAdapter : BaseAdapter
    {
        /// <summary>
        /// Used only to get the layout inflater when a new row view is needed.
        /// </summary>
        private Context context;

        public TreeListAdapter(Context context, List<TaskTree> list)
        {
            this.context = context;
            Tasks = list;
        }
        /// <summary>
        /// 数据列表
        /// </summary>
        public List<TaskTree> Tasks { get; set; }
       

        /// <summary>
        /// Positions from Count upward return null. TreeListFragment uses this, not GetItem, to
        /// find the node behind a click.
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
        /// Returns the boxed position rather than the node.
        /// </summary>
        public override Object GetItem(int position)
        {
            return position;
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View result = convertView;
            TreeListAdapterViewHolder holder = null;
            if (result != null)
            {
                holder = result.Tag as TreeListAdapterViewHolder;
            }
            // Inflation and view lookups happen only for a brand-new view or for one whose Tag
            // holds some other type.
            if (holder == null)
            {
                holder = new TreeListAdapterViewHolder();

                LayoutInflater layoutInflater = (LayoutInflater)context.GetSystemService(Context.LayoutInflaterService);
                result = layoutInflater.Inflate(Resource.Layout.TreeListviewlist_item, parent, false);
                holder.TitleTextView = result.FindViewById<TextView>(Resource.Id.treelist_titleTextView);
                holder.IconImageView = result.FindViewById<ImageView>(Resource.Id.treelist_iconImageView);
                holder.InfoTextView = result.FindViewById<TextView>(Resource.Id.treelist_infoTextView);

                result.Tag = holder;
            }

            holder.TitleTextView.Text = Tasks[position].Name;

            holder.InfoTextView.Text = Tasks[position].Description;
            // The icon view is tagged with its row's node, so a late download can tell whether the
            // view still shows that row.
            holder.IconImageView.Tag = Tasks[position].TreeNodeId.ToString();

            // Three cases: no Icon string shows the placeholder, cached Iconbytes are decoded
            // immediately, and otherwise the placeholder is shown and the icon is downloaded.
            if (!string.IsNullOrWhiteSpace(Tasks[position].Icon))
            {
                if (Tasks[position].Iconbytes != null)
                {
                    Bitmap bitmap = BitmapFactory.DecodeByteArray(Tasks[position].Iconbytes, 0, Tasks[position].Iconbytes.Length);
                    holder.IconImageView.SetImageBitmap(bitmap);
                }
                else
                {
                    holder.IconImageView.SetImageDrawable(result.Context.GetDrawable(Resource.Drawable.placeholder));
                    try
                    {
                        // The first bind of a row downloads its icon on a worker thread. The bytes
                        // are stored on the node so later binds skip the download, and the bitmap
                        // is posted back to the UI thread, unless the view was recycled for another
                        // row meanwhile.
                        new System.Threading.Tasks.Task(() =>
                        {
                            var buf = DownLoadHelper.GetBytes(null, null, new System.Uri(Tasks[position].Icon), "", null, null, null);

                            Tasks[position].Iconbytes = buf;

                            // Decoding happens on the worker thread, so the posted callback only
                            // has to set the bitmap.
                            Bitmap img = BitmapFactory.DecodeByteArray(buf, 0, buf.Length);

                            // 在UI线程上更新UI

                            parent.Post(() =>
                            {
                                if (holder.IconImageView.Tag.ToString() == Tasks[position].TreeNodeId.ToString())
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
                // The placeholder also replaces any image that a recycled view still shows from an
                // earlier row.
                holder.IconImageView.SetImageDrawable(result.Context.GetDrawable(Resource.Drawable.placeholder));
            }
          
            return result;
        }


        /// <summary>
        /// Reads the live list size, so it follows the current Tasks list, including one swapped in
        /// through the setter.
        /// </summary>
        public override int Count => Tasks.Count;
    }

    /// <summary>
    /// 列表条目控件集
    /// </summary>
    internal class TreeListAdapterViewHolder : Object
    {
        public TextView TitleTextView { get; set; }
        public ImageView IconImageView { get; set; }
        public TextView InfoTextView { get; set; }
    }
}
