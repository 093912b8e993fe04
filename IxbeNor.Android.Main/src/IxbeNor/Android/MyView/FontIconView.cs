/*
 * TextView that draws its text with the icon font from the app's assets, so characters in its text
 * render as icons. Both XML constructors call Initialize, which loads Fonts/iconfont.ttf and
 * applies it with the normal style.
 */
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Widget;

namespace IxbeNor.Android.MyView
{
    public class FontIconView : TextView
    {
        public FontIconView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            this.Initialize();
        }

        public FontIconView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            this.Initialize();
        }

        /// <summary>
        /// 初始化设置字体
        /// </summary>
        private void Initialize()
        {
            // The path is relative to the assets folder, and each view instance creates its own
            // Typeface from it.
            var font = Typeface.CreateFromAsset(Context.Assets, "Fonts/iconfont.ttf");
            this.SetTypeface(font, TypefaceStyle.Normal);
        }
    }
}
