/*
 * Coin top-up screen, built like the VIP screen: it shows the member's coin balance and clamps the
 * entered coin amount to 1..1000000 while typing. On pay it gets an order string from
 * MemberManager.BuyCoin, runs it through the Alipay PayTask on a pool thread, and toasts the
 * outcome. After status 9000 it shows the progress dialog, reloads member info and refreshes the
 * balance. View updates are posted with RunOnUiThread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using IxbeNor.Android.Main.MyView;
using IxbeNor.App.Core;
using Com.Alipay.Sdk.App;

namespace IxbeNor.Android.Main
{
    [Activity(Label = "VoucherCenterActivity")]
    public class VoucherCenterActivity : Activity, View.IOnClickListener
    {
        /// <summary>
        /// Set to 1 or 2 by the two payment radio buttons; 1 matches vc_zfb, which OnCreate checks.
        /// </summary>
        int payway = 1;
        TextInputLayout _payeditcontainer;
        TextView _vc_coin;
        private CustomProgressDialog _cpdialog;

        public void OnClick(View v)
        {
            switch (v.Id)
            {
                case Resource.Id.ivTitleLeft:
                    Finish();
                    break;
                case Resource.Id.vc_zfb:
                    payway = 1;
                    break;
                case Resource.Id.vc_wx:
                    payway = 2;
                    break;
                case Resource.Id.vc_pay:
                    Pay();
                    break;
            }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.VoucherCenter);

            var _titlebar = FindViewById<CustomTitleBar>(Resource.Id.titleBar);
            _titlebar.SetLeftOnClickListener(this);
            _titlebar.SetRightOnClickListener(this);

            _vc_coin = FindViewById<TextView>(Resource.Id.vc_coin);
            // Needs loaded member info: Info is dereferenced with no null check.
            _vc_coin.Text = MemberManager.Instance.Info.Coin.ToString();

            DisplayMetrics dm = new DisplayMetrics();
            WindowManager.DefaultDisplay.GetMetrics(dm);
            // 35 dp converted to pixels for this density gives the square size of both payment
            // icons.
            int k = DensityUtil.dip2px(35, dm.Density);

            Drawable drawable = GetDrawable(Resource.Drawable.zfb);
            // Bounds come first because SetCompoundDrawables uses them as they are.
            drawable.SetBounds(0, 0, k, k);
            var rbtn_zfb = FindViewById<RadioButton>(Resource.Id.vc_zfb);
            rbtn_zfb.SetCompoundDrawables(drawable, null, null, null);
            rbtn_zfb.Checked = true;
            rbtn_zfb.SetOnClickListener(this);

            Drawable drawable1 = GetDrawable(Resource.Drawable.wx);
            drawable1.SetBounds(0, 0, k, k);
            var rbtn_wx = FindViewById<RadioButton>(Resource.Id.vc_wx);
            rbtn_wx.SetCompoundDrawables(drawable1, null, null, null);
            rbtn_wx.SetOnClickListener(this);

            FindViewById<Button>(Resource.Id.vc_pay).SetOnClickListener(this);

            _payeditcontainer = FindViewById<TextInputLayout>(Resource.Id.vc_payeditcontainer);
            // Clamps the amount to 1..1000000 as it is typed: empty shows an error, 2000000 is
            // replaced by "1000000", and 0 by "1". Replacing Text fires the handler once more with
            // a valid value, which clears the error, and SetSelection moves the caret to the end.
            _payeditcontainer.EditText.TextChanged += (s, e) =>
            {
                if (e.Text.Count() == 0)
                {
                    _payeditcontainer.ErrorEnabled = true;
                    _payeditcontainer.Error = "不能为空！";
                }
                else
                {
                    // The field takes digits only, so text that is no int is a number beyond the
                    // int range: it counts as too large.
                    var i = int.TryParse(e.Text.ToString(), out var n) ? n : int.MaxValue;

                    if (i > 1000000)
                    {
                        _payeditcontainer.EditText.Text = "1000000";
                        _payeditcontainer.EditText.SetSelection(_payeditcontainer.EditText.Text.Length);
                    }
                    else if (i == 0)
                    {
                        _payeditcontainer.EditText.Text = "1";
                        _payeditcontainer.EditText.SetSelection(_payeditcontainer.EditText.Text.Length);
                    }
                    else
                    {
                        _payeditcontainer.ErrorEnabled = false;
                    }
                }
            };

            // Same 10000 ms window as the VIP screen: the user cannot cancel the dialog for ten
            // seconds after Show.
            _cpdialog = new CustomProgressDialog(this, 10000);
        }

        void Pay()
        {
            if (string.IsNullOrWhiteSpace(_payeditcontainer.EditText.Text))
            {
                Toast.MakeText(ApplicationContext, "不能为空", ToastLength.Short).Show();
                return;
            }

            // After the clamp, non-empty text is within 1..1000000, well inside the int range.
            var coin = int.Parse(_payeditcontainer.EditText.Text);

            try
            {
                // BuyCoin is the only call in the try that runs here; failures in the pay task
                // body happen later on a pool thread and bypass the catch.
                var pay_info = MemberManager.Instance.BuyCoin(coin, 0);

                Task.Run(() =>
                {
                    PayTask aliPay = new PayTask(this);
                    IDictionary<string, string> alresult = aliPay.PayV2(pay_info, true);

                    // Status strings are compared exactly: "9000" leads to the reload, "8000" to a
                    // pending toast, and anything else to a failure toast.
                    if (alresult["resultStatus"].Equals("9000"))
                    {
                        RunOnUiThread(() =>
                        {
                            _cpdialog.Show("支付中…");
                        });

                        // Unlike the VIP screen there is no UpAuth call; only member info is
                        // reloaded after the 1.5 s pause.
                        System.Threading.Thread.Sleep(1500);
                        MemberManager.Instance.LoadInfo();

                        RunOnUiThread(() =>
                        {
                            // Read after LoadInfo, so the label shows the balance from the
                            // reloaded info.
                            _vc_coin.Text = MemberManager.Instance.Info.Coin.ToString();
                            Toast.MakeText(ApplicationContext, "支付成功", ToastLength.Short).Show();
                            _cpdialog.Dismiss();
                        });
                    }
                    else if (alresult["resultStatus"].Equals("8000"))
                    {
                        RunOnUiThread(() =>
                        {
                            Toast.MakeText(ApplicationContext, "支付结果确认中", ToastLength.Short).Show();
                        });
                    }
                    else
                    {
                        RunOnUiThread(() =>
                        {
                            Toast.MakeText(ApplicationContext, "支付失败", ToastLength.Short).Show();
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                RunOnUiThread(() =>
                {
                    Toast.MakeText(ApplicationContext, ex.Message, ToastLength.Short).Show();
                });
            }
        }

    }
}
