/*
 * Shows a centred, modal dialog with a tip text that the user cannot dismiss until a time window
 * after each Show has passed. Show records an expiry time. The touch and Back-key handlers compare
 * the clock with it and make the dialog cancelable once it has passed. They then hand the event to
 * Dialog's normal handling, which may now close it.
 */
using System;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace IxbeNor.Android.Main.MyView
{
    /// <summary>
    /// 自定义PROGRESS弹出层
    /// </summary>
    public class CustomProgressDialog : Dialog
    {
        DateTime _exptime;
        /// <summary>
        /// Length of the non-cancelable window in milliseconds; for example 10000 keeps the user
        /// from dismissing the dialog for ten seconds after Show.
        /// </summary>
        readonly int _outtime;
        TextView _textView;


        public CustomProgressDialog(Context context, int outtime)
            : base(context, Resource.Style.CustomProgressDialogStyle)
        {
            SetContentView(Resource.Layout.CustomProgressDialog);
            _textView = FindViewById<TextView>(Resource.Id.tipTextView);

            Window.Attributes.Gravity = GravityFlags.Center;

            SetCancelable(false);
            _outtime = outtime;
        }

        public void Show(string tip)
        {
            _textView.Text = tip;
            Show();
        }

        public override void Show()
        {
            // Each Show restarts the window, and a dialog made cancelable after an earlier window
            // is made non-cancelable again.
            _exptime = DateTime.Now.AddMilliseconds(_outtime);
            SetCancelable(false);
            base.Show();
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            if (DateTime.Now > _exptime)
            {
                SetCancelable(true);
            }
            return base.OnTouchEvent(e);
        }

        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back && DateTime.Now > _exptime)
            {
                SetCancelable(true);
            }
            return base.OnKeyDown(keyCode, e);
        }
    }
}
