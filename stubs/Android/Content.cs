// Stand-in for Android's Android.Content, Android.Content.PM/Res, Android.Net, Android.OS and Android.Manifest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string LayoutInflaterService = "layout_inflater";
        public const string NotificationService = "notification";
        public const string TelephonyService = "phone";

        /// <summary>The application this context belongs to (a device reset starts a new one).</summary>
        internal Application App;

        public Context() { App = this as Application ?? Device.App; }

        public Context ApplicationContext => App;
        public PackageManager PackageManager => new PackageManager();
        public string PackageName => AppRes.Package;
        public AssetManager Assets => new AssetManager();

        public Java.Lang.Object GetSystemService(string name) => name switch
        {
            LayoutInflaterService => LayoutInflater.From(this),
            NotificationService => Device.Notifications,
            TelephonyService => new Telephony.TelephonyManager(),
            _ => null
        };

        public virtual void StartActivity(Intent intent) => Device.StartActivity(this, intent);

        public string GetString(int resId) => AppRes.String(resId);

        /// <summary>
        /// A resource id with no name throws InvalidOperationException here, with the Android
        /// exception's name only in its message, unlike Android, which throws
        /// Resources.NotFoundException itself.
        /// </summary>
        public Drawable GetDrawable(int id) => new Drawable("@" + AppRes.Kind(id) + "/" + (AppRes.Name(id) ?? throw new InvalidOperationException("Resources.NotFoundException: " + id)));

        public TypedArray ObtainStyledAttributes(IAttributeSet set, int[] attrs) => new TypedArray(set as XmlAttrs, attrs);
    }

    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 1, NewTask = 0x10000000 }

    public enum DialogButtonType { Positive = -1, Negative = -2, Neutral = -3 }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        internal System.Type Component;
        internal OS.Bundle ExtrasBundle;

        public Intent() { }
        public Intent(Context packageContext, System.Type type) { Component = type; }
        public Intent(string action) { Action = action; }
        public Intent(string action, Net.Uri uri) { Action = action; Data = uri; }

        public string Action { get; private set; }
        public Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public string Scheme => Data?.Scheme;
        public string DataString => Data?.ToString();
        public OS.Bundle Extras => ExtrasBundle;

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetData(Net.Uri data) { Data = data; Type = null; return this; }
        public Intent SetDataAndType(Net.Uri data, string type) { Data = data; Type = type; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }

        private Intent Put(string name, object value) { (ExtrasBundle ??= new OS.Bundle()).Map[name] = value; return this; }
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, bool value) => Put(name, value);

        public bool HasExtra(string name) => ExtrasBundle != null && ExtrasBundle.Map.ContainsKey(name);
        public int GetIntExtra(string name, int defaultValue) => HasExtra(name) && ExtrasBundle.Map[name] is int i ? i : defaultValue;
        public bool GetBooleanExtra(string name, bool defaultValue) => HasExtra(name) && ExtrasBundle.Map[name] is bool b ? b : defaultValue;
        public string GetStringExtra(string name) => HasExtra(name) ? ExtrasBundle.Map[name] as string : null;
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

    public enum Permission { Granted = 0, Denied = -1 }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }
        public string VersionName { get; internal set; }
    }

    /// <summary>Answers from Properties/AndroidManifest.xml.</summary>
    public class PackageManager : Java.Lang.Object
    {
        /// <summary>
        /// Only the app's own package is known and the flags are ignored. Any other name throws
        /// InvalidOperationException, unlike Android, which returns other installed packages and
        /// throws PackageManager.NameNotFoundException for unknown ones.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags) => packageName == AppRes.Package
            ? new PackageInfo { PackageName = AppRes.Package, VersionName = AppRes.Manifest.Root.Attribute(AppRes.AndroidNs + "versionName")?.Value }
            : throw new InvalidOperationException("PackageManager.NameNotFoundException: " + packageName);
    }
}

namespace Android.Content.Res
{
    public class AssetManager : Java.Lang.Object
    {
        internal string Root => Path.Combine(AppContext.BaseDirectory, "Assets");
    }

    /// <summary>Values of a view's XML attributes for the given attribute ids (Resource.Styleable).</summary>
    public class TypedArray : Java.Lang.Object
    {
        private readonly string[] _attrs;
        private readonly string[] _values;

        internal TypedArray(XmlAttrs set, int[] attrs)
        {
            _attrs = attrs.Select(AppRes.Name).ToArray();
            _values = _attrs.Select(a => a == null ? null : set?.Get(a, custom: true)).ToArray();
        }

        public string GetString(int index) => AppRes.Resolve(_values[index]);

        public int GetInt(int index, int defValue)
        {
            var v = _values[index];
            if (v == null) return defValue;
            return int.TryParse(v, out var i) ? i : AppRes.AttrEnum(_attrs[index], v) ?? defValue;
        }

        public int GetResourceId(int index, int defValue)
        {
            var id = AppRes.Ref(_values[index]);
            return id != 0 ? id : defValue;
        }

        /// <summary>
        /// Does nothing in this stub, so the array stays usable and recycling it twice passes.
        /// Android returns the array to a pool on recycle and throws a RuntimeException when it is
        /// recycled a second time.
        /// </summary>
        public void Recycle() { }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        private readonly string _text;
        private Uri(string text) { _text = text; }

        public static Uri Parse(string uriString) => new Uri(uriString);
        /// <summary>
        /// The path is appended as it is, so spaces and other reserved characters stay unencoded in
        /// the text, unlike Android, which encodes them in the file URI.
        /// </summary>
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);

        public string Scheme
        {
            get
            {
                var i = _text.IndexOf(':');
                return i > 0 && _text.IndexOfAny(new[] { '/', '?', '#' }, 0, i) < 0 ? _text.Substring(0, i) : null;
            }
        }

        public override string ToString() => _text;
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Map = new Dictionary<string, object>();
        public int GetInt(string key) => Map.TryGetValue(key, out var v) && v is int i ? i : 0;
        public string GetString(string key) => Map.TryGetValue(key, out var v) ? v as string : null;
    }

    public sealed class PersistableBundle : Java.Lang.Object { }

    public enum BuildVersionCodes { P = 28 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>28; only test code sets an older version (a device reset puts 28 back).</summary>
            public static BuildVersionCodes SdkInt { get; internal set; } = BuildVersionCodes.P;
        }
    }

    /// <summary>External storage is the device's data folder.</summary>
    public static class Environment
    {
        public static string DirectoryDownloads => "Download";
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(Path.Combine(Device.DataDir, type));
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadPhoneState = "android.permission.READ_PHONE_STATE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.Telephony
{
    public class TelephonyManager : Java.Lang.Object { }
}
