/*
 * Compound title bar inflated from layout_customtitle: a title plus a left and right slot, each
 * holding an icon view and a text view. Custom XML attributes choose each slot's icon, text and a
 * type: 0 shows nothing, 1 the icon, 2 the text. By default the right slot shows its icon and the
 * left slot shows nothing. Activities attach one listener per side, which receives clicks from
 * both views of that side.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Util;

namespace IxbeNor.Android.Main
{
    public class CustomTitleBar : RelativeLayout
    {
        private TextView tvRight = null;
        private ImageView ivRight = null;
        private TextView tvTitle = null;
        private TextView tvLeft = null;
        private ImageView ivLeft = null;
        /// <summary>
        /// XML inflation uses this constructor, so every attribute read in Init comes from the
        /// layout that declares the bar.
        /// </summary>
        public CustomTitleBar(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            InitView(context,attrs);
        }

        private void InitView(Context context,IAttributeSet attributeSet)
        {
            // attachToRoot is true, so the inflated children are added to this RelativeLayout and
            // the lookups below search it.
            var view = LayoutInflater.From(context)
                .Inflate(Resource.Layout.layout_customtitle, this, true);
            tvRight =view.FindViewById<TextView>(Resource.Id.tvTitleRight);
            ivRight=view.FindViewById<ImageView>(Resource.Id.ivTitleRight);
            tvTitle=view.FindViewById<TextView>(Resource.Id.tvTitle);
            tvLeft=view.FindViewById<TextView>(Resource.Id.tvTitleLeft);
            ivLeft=view.FindViewById<ImageView>(Resource.Id.ivTitleLeft);
            Init(context,attributeSet);
        }

        public void Init(Context context, IAttributeSet attributeSet)
        {

            // All values are read before Recycle, since the TypedArray cannot be used after being
            // returned.
            var ta = context.ObtainStyledAttributes(attributeSet, Resource.Styleable.CustomTitleBar);
            //左右两侧图标
            var rightResourceId = ta.GetResourceId(Resource.Styleable.CustomTitleBar_righticon, Resource.Drawable.abc_ic_ab_back_material);
            var rightText = ta.GetString(Resource.Styleable.CustomTitleBar_righttext);
            var rightType = ta.GetInt(Resource.Styleable.CustomTitleBar_righttype, 1);
            var leftResourceId = ta.GetResourceId(Resource.Styleable.CustomTitleBar_lefticon, Resource.Drawable.abc_ic_ab_back_material);
            var leftText = ta.GetString(Resource.Styleable.CustomTitleBar_lefttext);
            var leftType = ta.GetInt(Resource.Styleable.CustomTitleBar_lefttype, 0);

            var title = ta.GetString(Resource.Styleable.CustomTitleBar_title);

            var orientation = ta.GetInt(Resource.Styleable.CustomTitleBar_orientation, 10);
            ta.Recycle();

            ivRight.SetImageResource(rightResourceId);
            tvRight.Text = rightText;
            ivLeft.SetImageResource(leftResourceId);
            tvLeft.Text = leftText;
            tvTitle.Text = title;
            // Type values outside 0–2 fall to default, leaving both views with the visibility from
            // the layout.
            switch (rightType)
            {
                case 0:
                    ivRight.Visibility = ViewStates.Gone;
                    tvRight.Visibility = ViewStates.Gone;
                    break;
                case 1:
                    tvRight.Visibility = ViewStates.Gone;
                    ivRight.Visibility = ViewStates.Visible;
                    break;
                case 2:
                    ivRight.Visibility = ViewStates.Gone;
                    tvRight.Visibility = ViewStates.Visible;
                    break;
                default:
                    break;
            }
            switch (leftType)
            {
                case 0:
                    ivLeft.Visibility = ViewStates.Gone;
                    tvLeft.Visibility = ViewStates.Gone;
                    break;
                case 1:
                    tvLeft.Visibility = ViewStates.Gone;
                    ivLeft.Visibility = ViewStates.Visible;
                    break;
                case 2:
                    ivLeft.Visibility = ViewStates.Gone;
                    tvLeft.Visibility = ViewStates.Visible;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// One listener serves both left views, so it must tell them apart by id, such as
        /// ivTitleLeft against tvTitleLeft.
        /// </summary>
        public void SetLeftOnClickListener(global::Android.Views.View.IOnClickListener l)
        {
            this.ivLeft.SetOnClickListener(l);
            this.tvLeft.SetOnClickListener(l);
        }

        /// <summary>
        /// The right icon has id ivTitleRight, which the activities' OnClick handlers match to
        /// close the screen.
        /// </summary>
        public void SetRightOnClickListener(global::Android.Views.View.IOnClickListener l)
        {
            this.ivRight.SetOnClickListener(l);
            this.tvRight.SetOnClickListener(l);
        }


    }
}
