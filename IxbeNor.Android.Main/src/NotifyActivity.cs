/*
 * Shows the member's notifications in a list and lets the user open some of them. OnCreate takes
 * MemberManager's cached notifications when they are not null, fetches them otherwise, and binds
 * them through an adapter. OnItemClick reads the tapped entry back from that same adapter, so it
 * relies on OnCreate having run first. Tapping the title bar's left button closes the screen.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using IxbeNor.App.Core;
using IxbeNor.Android.Main.Adspters;

namespace IxbeNor.Android.Main
{
    /// <summary>
    /// 消息中心
    /// </summary>
    [Activity(Label = "NotifyActivity")]
    public class NotifyActivity : Activity, View.IOnClickListener, AdapterView.IOnItemClickListener
    {
        private ListView _notifylist;
        private NotifyListAdapter _mnotifylistadapter;
        public void OnClick(View v)
        {
            switch (v.Id)
            {
                case Resource.Id.ivTitleLeft:
                    this.Finish();
                    break;
            }
        }
        public void OnItemClick(AdapterView parent, View view, int position, long id)
        {
            switch (parent.Id)
            {
                case Resource.Id.notifylist:
                    // Only entries of type 7 with a non-blank Uri react to a tap; a tap on any
                    // other entry does nothing.
                    if (this._mnotifylistadapter.Notifys[position].Type == 7)
                    {
                        if (!string.IsNullOrWhiteSpace(this._mnotifylistadapter.Notifys[position].Uri))
                        {
                            // The entry's Uri goes to MainActivity as the intent's data, and this
                            // screen finishes once that activity is started.
                            global::Android.Content.Intent _myintent = new global::Android.Content.Intent(this, typeof(MainActivity));
                            var uri = global::Android.Net.Uri.Parse(this._mnotifylistadapter.Notifys[position].Uri);
                            _myintent.SetData(uri);
                            _myintent.AddFlags(global::Android.Content.ActivityFlags.NewTask);
                            StartActivity(_myintent);
                            Finish();
                        }
                    }
                    break;
            }
        }
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            this.SetContentView(Resource.Layout.ActivityNotifyLayout);
            CustomTitleBar _mcustomTitleBar = this.FindViewById<CustomTitleBar>(Resource.Id.custom_title_notify);

            _mcustomTitleBar.SetLeftOnClickListener(this);
            // The right button is also routed to OnClick, but OnClick only handles the left
            // button's id, so a right tap does nothing.
            _mcustomTitleBar.SetRightOnClickListener(this);
            this._notifylist = this.FindViewById<ListView>(Resource.Id.notifylist);
            var _memberNotifys = MemberManager.Instance.MemberNotifies == null ? MemberManager.Instance.GetNotifys() : MemberManager.Instance.MemberNotifies;
            this._mnotifylistadapter = new NotifyListAdapter(this, _memberNotifys);
            this._notifylist.Adapter = this._mnotifylistadapter;
            this._notifylist.OnItemClickListener = this;

        }
    }
}
