/*
 * Checks the server for a newer Android build, shows its description, downloads the package into
 * the public Downloads folder with a progress dialog, and hands the file to the system installer.
 * ShowUpdataInfo does the network work on the calling thread (a pool thread in AboutHelpActivity)
 * through IsNeedUpData and routes every dialog and toast through RunOnUiThread. The info dialog's
 * confirm button calls BeginDown, which runs DownApk on a task. The download dialog's cancel
 * button and that task share one CancellationTokenSource, so cancelling signals the same token
 * DownApk passes to DownLoadHelper.
 */
using System.Threading.Tasks;
using System.Threading;
using Android.App;
using Android.Content;
using System;
using System.IO;
using Java.IO;
using Android.OS;
using Android.Views;
using Android.Widget;
using IxbeNor.App.Core;
using IxbeNor.App.Core.Models;
using IxbeNor.Http;
using Android.Support.V4.Content;

namespace IxbeNor.Android.Main
{
    public class AutoUpDataHelper
    {
        private readonly Activity _activity;
        private readonly CancellationTokenSource _cts;
        private readonly ProgressDialog _uppd;
        private readonly ProgressDialog _getdatapd;
        private Task _task;
        /// <summary>
        /// SavePath combines this name with the public Downloads directory, so the download, the
        /// install intent and the cancel-time delete all point at the same file.
        /// </summary>
        private static string saveFileName = "IxbeNorUpdateRelease.apk";
        private readonly AlertDialog.Builder _showinfoad;


        public string SavePath => Path.Combine(global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryDownloads).AbsolutePath, saveFileName);


        /// <summary>
        /// This stays null until GetUpdataInfo succeeds. IsNeedUpData fetches only while it is
        /// null, so later checks on the same instance reuse the first result.
        /// </summary>
        public AndroidVerInfo _UpDataInfo { get; private set; } = null;

        public AutoUpDataHelper(Activity activity)
        {
            _activity = activity;
            _cts = new CancellationTokenSource();

            //init prigress ad

            _getdatapd = new ProgressDialog(activity);
            _getdatapd.SetTitle("软件更新");
            _getdatapd.SetMessage("更新信息获取中…");
            _getdatapd.SetCanceledOnTouchOutside(false);
            _getdatapd.SetCancelable(false);

            //init updata info ad
            _showinfoad = new AlertDialog.Builder(activity);
            _showinfoad.SetTitle("版本更新信息");
            _showinfoad.SetCancelable(false);
            // This dialog cannot be cancelled. ShowUpdataInfo adds the "not now" neutral button
            // only when the update is not forced, so for a forced update this button is the only
            // choice.
            _showinfoad.SetPositiveButton("开始更新", (x, y) => BeginDown());


            //部分初始化 pd
            _uppd = new ProgressDialog(activity);
            _uppd.SetTitle("软件更新");
            _uppd.SetMessage("下载中…");
            _uppd.SetProgressStyle(ProgressDialogStyle.Horizontal);
            _uppd.SetCanceledOnTouchOutside(false);
            _uppd.SetCancelable(false);


            // BeginDown hides this Install button while the download runs and shows it only after
            // DownApk returns without throwing.
            _uppd.SetButton((int)DialogButtonType.Positive, "安装", (x, y) =>
            {
                var intent = new Intent();
                intent.SetAction(Intent.ActionView);
                intent.AddFlags(ActivityFlags.NewTask);

                if ((int)Build.VERSION.SdkInt >= 24)
                {
                    var contentUri = FileProvider.GetUriForFile(_activity.ApplicationContext,"top.ixbenor.app.android7.fileprovider", new Java.IO.File(SavePath));
                    intent.AddFlags(ActivityFlags.GrantReadUriPermission);
                    intent.SetDataAndType(contentUri, "application/vnd.android.package-archive");
                }
                else
                {
                    intent.SetDataAndType(global::Android.Net.Uri.FromFile(new Java.IO.File(SavePath)), "application/vnd.android.package-archive");
                }

                _activity.StartActivity(intent);
            });

            // Cancelling signals the token shared with the running download and deletes the file
            // at SavePath.
            _uppd.SetButton((int)DialogButtonType.Negative, "取消", (x, y) =>
            {
                _cts.Cancel();
                System.IO.File.Delete(SavePath);
            });
        }

        public void GetUpdataInfo()
        {
            _UpDataInfo = IxbeNorManager.Instance.GetAndroidVerInfo();
        }

        /// <summary>
        /// Shows the blocking "fetching" dialog first, then blocks the calling thread on the update
        /// check. Afterwards that dialog is dismissed and replaced either by the info dialog or by
        /// an "already latest" toast.
        /// </summary>
        public void ShowUpdataInfo()
        {


            _activity.RunOnUiThread(() =>
            {
                _getdatapd.Show();
            });
            //获取服务器版本更新信息
            if (IsNeedUpData())
            {
                //显示自定义界面
                _activity.RunOnUiThread(() =>
                {
                    _getdatapd.Dismiss();

                    _showinfoad.SetMessage(_UpDataInfo.Description);

                    // IsForce 0 means optional: the neutral button gets an empty handler, so
                    // pressing it just closes the dialog.
                    if (_UpDataInfo.IsForce == 0)
                    {
                        _showinfoad.SetNeutralButton("先不更新", (x, y) => { });
                    }

                    _showinfoad.Show();
                });

            }
            else
            {
                _activity.RunOnUiThread(() =>
                {
                    _getdatapd.Dismiss();
                    Toast.MakeText(_activity.ApplicationContext, "已是最新版本！", ToastLength.Short).Show();
                });
            }
        }

        /// <summary>
        /// Any difference between the server's Version string and the installed VersionName counts
        /// as an update; no ordering is compared. For example, server "1.2.0" against installed
        /// "1.2.0" gives false, while server "1.1.9" against installed "1.2.0" gives true.
        /// </summary>
        public bool IsNeedUpData()
        {
            var sysversionname = _activity.ApplicationContext.PackageManager
                .GetPackageInfo(_activity.ApplicationContext.PackageName, 0).VersionName;
            if (this._UpDataInfo == null)
            {
                try
                {
                    // A failed fetch shows the exception message in a toast and reports no update.
                    // _UpDataInfo stays null, so the next call fetches again.
                    this.GetUpdataInfo();
                }
                catch (System.Exception ex)
                {
                    _activity.RunOnUiThread(() =>
                    {
                        Toast.MakeText(_activity.ApplicationContext, "获取更新信息出错：" + ex.Message, ToastLength.Short).Show();
                    });
                    return false;
                }
            }


            return !_UpDataInfo.Version.Equals(sysversionname);
        }

        /// <summary>
        /// Shows the download dialog with Install hidden, then runs DownApk on a task created with
        /// the shared token. Success reveals Install; a cancel or an error ends in a toast instead.
        /// </summary>
        public void BeginDown()
        {
            _activity.RunOnUiThread(() =>
            {
                _uppd.Show();
                _uppd.GetButton((int)DialogButtonType.Positive).Visibility = ViewStates.Gone;
            });
            _task = new Task(() =>
            {
                try
                {
                    DownApk();
                    _activity.RunOnUiThread(() =>
                    {
                        _uppd.GetButton((int)DialogButtonType.Positive).Visibility = ViewStates.Visible;
                    });
                }
                catch (Exception ex)
                {
                    // This is an exact type match, so only OperationCanceledException itself gets
                    // the "download cancelled" toast. Derived types such as TaskCanceledException
                    // land in the error branch.
                    if (ex.GetType() == typeof(OperationCanceledException))
                    {
                        _activity.RunOnUiThread(() =>
                        {
                            Toast.MakeText(_activity.ApplicationContext, "已取消下载", ToastLength.Short).Show();
                        });
                    }
                    else
                    {
                        _activity.RunOnUiThread(() =>
                        {
                            Toast.MakeText(_activity.ApplicationContext, "下载出错：" + ex.Message, ToastLength.Short).Show();
                        });
                    }
                }
            }, _cts.Token);
            _task.Start();
        }

        /// <summary>
        /// Creates the Downloads directory if it is missing, then streams _UpDataInfo.Url into
        /// SavePath, passing the shared cancellation source. The callback turns its two arguments
        /// into a percentage as x / y * 100.
        /// </summary>
        public void DownApk()
        {
            var saveFilePath = global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryDownloads).AbsolutePath;
            var file = new Java.IO.File(saveFilePath);
            if (!file.Exists())
            {
                file.Mkdirs();
            }

            DownLoadHelper.GetFile(
                SavePath,
                _cts,
                (x, y) =>
                {
                    _activity.RunOnUiThread(() =>
                    {
                        // Worked example: 512 of 2048 gives Progress 25 and SecondaryProgress 25 %
                        // 100 + 5 = 30. At 100 the modulo yields 0, so the secondary bar becomes
                        // 5.
                        _uppd.Progress = (int)(x * 1.0 / y * 100);
                        _uppd.SecondaryProgress = (_uppd.Progress % 100) < 100
                            ? _uppd.Progress % 100 + 5
                            : 100;

                    });
                },
                new System.Uri(_UpDataInfo.Url));
        }

    }
}
