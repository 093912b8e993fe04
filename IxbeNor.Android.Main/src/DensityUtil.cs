using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;

namespace IxbeNor.Android.Main
{
    public class DensityUtil
    {
        /**
         * 转化为 dip 值
         *
         * @param pxValue
         * @param scale
         * @return int
         */
        public static int px2dip(float pxValue, float scale)
        {
            return (int)(pxValue / scale + 0.5f);
        }

        /**
         * 转换为 px
         *
         * @param dipValue 传入值
         * @param scale    比例
         * @return px 值
         */
        public static int dip2px(float dipValue, float scale)
        {
            return (int)(dipValue * scale + 0.5f);
        }

        /**
         * 转化为 sp 值
         *
         * @param pxValue
         * @param fontScale
         * @return sp 值
         */
        public static int px2sp(float pxValue, float fontScale)
        {
            return (int)(pxValue / fontScale + 0.5f);
        }

        /**
         * 转化为 px
         *
         * @param spValue
         * @param fontScale
         * @return px 值
         */
        public static int sp2px(float spValue, float fontScale)
        {
            return (int)(spValue * fontScale + 0.5f);
        }
    }
}
