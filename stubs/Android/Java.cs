// Stand-in for Mono.Android's Java bindings the app calls: Java.Lang, Java.IO, Java.Interop and Org.Json.
using System;
using System.Text.Json;

namespace Java.Lang
{
    /// <summary>Base of every bound type; ints and strings convert to it as in Xamarin.</summary>
    public class Object
    {
        public static implicit operator Object(int value) => new Boxed(value);
        public static implicit operator Object(string value) => value == null ? null : new Boxed(value);
    }

    internal sealed class Boxed : Object
    {
        private readonly object _value;
        internal Boxed(object value) { _value = value; }
        public override string ToString() => _value.ToString();
    }

    public class Thread : Object
    {
        public static void Sleep(long millis) => System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(millis));
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        private readonly string _path;
        public File(string pathname) { _path = pathname; }
        public string AbsolutePath => System.IO.Path.GetFullPath(_path);
        public bool Exists() => System.IO.File.Exists(_path) || System.IO.Directory.Exists(_path);
        public bool Mkdirs()
        {
            if (Exists()) return false;
            System.IO.Directory.CreateDirectory(_path);
            return true;
        }
    }
}

namespace Java.Interop
{
    /// <summary>Names a method that a page's script may call (see WebView.AddJavascriptInterface).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace Org.Json
{
    public class JSONObject : Java.Lang.Object
    {
        private readonly JsonElement _root;
        /// <summary>
        /// Malformed JSON throws System.Text.Json's JsonException here, where Org.Json throws
        /// JSONException.
        /// </summary>
        public JSONObject(string json) { _root = JsonDocument.Parse(json).RootElement; }
        /// <summary>
        /// A missing name throws InvalidOperationException here, where Org.Json throws
        /// JSONException.
        /// </summary>
        public string GetString(string name) =>
            _root.TryGetProperty(name, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText())
            : throw new InvalidOperationException("JSONException: No value for " + name);
        public override string ToString() => _root.GetRawText();
    }
}
