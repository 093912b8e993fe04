// Stand-in for the QQ SDK (Com.Tencent.Tauth) and the Alipay SDK (Com.Alipay.Sdk.App) the app calls.
using System.Collections.Generic;
using Android.App;
using Android.Content;

namespace Com.Tencent.Tauth
{
    public interface IUiListener
    {
        void OnCancel();
        void OnComplete(Java.Lang.Object p0);
        void OnError(UiError p0);
    }

    public class UiError : Java.Lang.Object
    {
        public int ErrorCode { get; }
        public string ErrorDetail { get; }
    }

    /// <summary>The QQ SDK: there is no QQ app on this device, so it sends nothing and no answer comes back.</summary>
    public class Tencent : Java.Lang.Object
    {
        /// <summary>Takes the result of a QQ request: with no QQ app to answer, the listener hears a cancel.</summary>
        public static bool OnActivityResultData(int requestCode, int resultCode, Intent data, IUiListener listener)
        {
            listener?.OnCancel();
            return true;
        }
    }
}

namespace Com.Alipay.Sdk.App
{
    /// <summary>Billing stand-in: every payment answers unpaid (resultStatus 6001) unless a test switches it to paid.</summary>
    public class PayTask : Java.Lang.Object
    {
        /// <summary>Set only by test code (InternalsVisibleTo IxbeNor.Tests); a device reset clears it.</summary>
        internal static bool Paid;

        public PayTask(Activity activity) { }

        public IDictionary<string, string> PayV2(string orderInfo, bool isShowPayLoading) => Paid
            ? new Dictionary<string, string> { ["resultStatus"] = "9000", ["result"] = orderInfo, ["memo"] = "" }
            : new Dictionary<string, string> { ["resultStatus"] = "6001", ["result"] = "", ["memo"] = "用户中途取消" };
    }
}
