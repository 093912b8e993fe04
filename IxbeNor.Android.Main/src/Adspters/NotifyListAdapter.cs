/*
 * Binds a list of MemberNotify records to ListView rows. Each row view is inflated once, and its
 * three text views are cached in a view holder stored on the view's Tag, so recycled views skip
 * inflation and lookups. Every bind then writes a type label with the creation time, the title and
 * the description for the row's position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;
using IxbeNor.App.Core.Models;
using Java.Lang;

namespace IxbeNor.Android.Main.Adspters
{
    /// <summary>
    /// Tips 列表适配器
    /// </summary>
  public  class NotifyListAdapter: BaseAdapter
    {
        private Context context;

        /// <summary>
        /// The list reference is stored as given, so later changes made through Notifys are what
        /// Count and GetView read.
        /// </summary>
        public NotifyListAdapter(Context context,List<MemberNotify> list)
        {
            this.context = context;
            Notifys = list;
        }

        public List<MemberNotify> Notifys { get; set; }

        /// <summary>
        /// Positions from Count upward give null instead of throwing. Smaller positions go straight
        /// to the list indexer.
        /// </summary>
        public MemberNotify GetItemNode(int position)
        {
            if (position < Notifys.Count)
            {
                return Notifys[position];
            }
            return null;
        }


        /// <summary>
        /// Returns the position itself, boxed as a Java object, rather than the record. Callers
        /// that need the record use GetItemNode.
        /// </summary>
        public override Java.Lang.Object GetItem(int position)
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
            NotifyListAdapterViewHolder holder = null;
            // A recycled view whose Tag is not this holder type is treated like a missing view,
            // and a fresh row is inflated.
            if (result != null)
            {
                holder = result.Tag as NotifyListAdapterViewHolder;
            }
            if (holder == null)
            {
                holder = new NotifyListAdapterViewHolder();
                var inflater = (LayoutInflater)context.GetSystemService(Context.LayoutInflaterService);
                result = inflater.Inflate(Resource.Layout.fragment_notice_item, parent, false);

                holder.TypeTextView = result.FindViewById<TextView>(Resource.Id.noticeItem_typeTextView);
                holder.TitleTextView = result.FindViewById<TextView>(Resource.Id.noticeItem_titleTextView);
                holder.InfoTextView = result.FindViewById<TextView>(Resource.Id.noticeItem_infoTextView);

                result.Tag = holder;
            }
            var type = Notifys[position].Type;
            // Only type 1 gets the system-message label. Every other value, for example 0 or 2,
            // gets the plain message label; both labels include Createtime in brackets.
            switch (type)
            {
                case 1:
                    holder.TypeTextView.Text = "系统消息(" + Notifys[position].Createtime + ")";
                    break;
                default:
                    holder.TypeTextView.Text = "消息(" + Notifys[position].Createtime + ")";
                    break;
            }

            holder.TitleTextView.Text = Notifys[position].Title;
            holder.InfoTextView.Text = Notifys[position].Description;

            return result;
        }

        public override int Count => Notifys.Count;
    }
    /// <summary>
    /// 列表条目控件集
    /// </summary>
    internal class NotifyListAdapterViewHolder : Java.Lang.Object
    {
        public TextView TypeTextView { get; set; }
        public TextView TitleTextView { get; set; }
        public TextView InfoTextView { get; set; }
    }
}
