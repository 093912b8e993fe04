// Stand-in for Android's resource system: reads the app's Resource class and the Resources/ and manifest files copied to the output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Util;
using Android.Views;

namespace Android
{
    internal static class AppRes
    {
        internal static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        private static readonly Dictionary<int, (string Kind, string Name)> ById = new Dictionary<int, (string, string)>();
        private static readonly Dictionary<string, int> ByName = new Dictionary<string, int>();
        private static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> Colors = new Dictionary<string, string>();
        private static readonly Dictionary<string, XElement> Attrs = new Dictionary<string, XElement>();
        private static readonly Dictionary<string, Type> ViewTypes = new Dictionary<string, Type>();
        private static readonly Dictionary<string, XDocument> Docs = new Dictionary<string, XDocument>();

        internal static Assembly App { get; private set; }
        internal static XDocument Manifest { get; private set; }
        internal static string Package => Manifest.Root.Attribute("package")?.Value;
        private static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>Reads the app's Resource class (nested Layout, Id, String...) and its values files.</summary>
        internal static void Init(Assembly app)
        {
            lock (ById)
            {
                if (App == app) return;
                App = app;
                var res = app.GetTypes().First(t => t.Name == "Resource" && t.GetNestedType("Id") != null);
                foreach (var kind in res.GetNestedTypes())
                    foreach (var f in kind.GetFields().Where(f => f.IsLiteral && f.FieldType == typeof(int) && kind.Name != "Styleable"))
                    {
                        var k = kind.Name.ToLowerInvariant() == "attribute" ? "attr" : kind.Name.ToLowerInvariant();
                        var v = (int)f.GetRawConstantValue();
                        ById[v] = (k, f.Name);
                        ByName[k + "/" + f.Name] = v;
                    }
                foreach (var file in Directory.GetFiles(Path.Combine(Root, "values"), "*.xml"))
                    foreach (var e in XDocument.Load(file).Root.Descendants().Where(e => e.Attribute("name") != null))
                    {
                        var n = e.Attribute("name").Value;
                        if (e.Name.LocalName == "string") Strings[n] = e.Value.Replace("\\n", "\n").Replace("\\'", "'").Replace("\\\"", "\"");
                        else if (e.Name.LocalName == "color") Colors[n] = e.Value.Trim();
                        else if (e.Name.LocalName == "attr" && e.HasElements) Attrs[n] = e;
                    }
                Manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml"));
                foreach (var t in app.GetTypes().Concat(typeof(AppRes).Assembly.GetTypes())
                             .Where(t => t.IsPublic && !t.IsAbstract && typeof(View).IsAssignableFrom(t)))
                {
                    ViewTypes[t.FullName.ToLowerInvariant()] = t;
                    ViewTypes.TryAdd(t.Name.ToLowerInvariant(), t);
                }
            }
        }

        internal static string Name(int id) => ById.TryGetValue(id, out var r) ? r.Name : null;
        internal static string Kind(int id) => ById.TryGetValue(id, out var r) ? r.Kind : null;
        internal static int Id(string kind, string name) => ByName.TryGetValue(kind + "/" + name, out var v) ? v : 0;

        /// <summary>"@+id/x", "@drawable/x"... to its id; 0 when none.</summary>
        internal static int Ref(string value)
        {
            if (value == null || !value.StartsWith("@")) return 0;
            var parts = value.TrimStart('@', '+').Split('/');
            return parts.Length == 2 ? Id(parts[0], parts[1]) : 0;
        }

        /// <summary>An attribute's value with "@string/x" resolved.</summary>
        internal static string Resolve(string value) =>
            value != null && value.StartsWith("@string/") && Strings.TryGetValue(value.Substring(8), out var s) ? s : value;

        /// <summary>
        /// A missing string throws InvalidOperationException here, where Android throws
        /// Resources.NotFoundException.
        /// </summary>
        internal static string String(int id) =>
            Strings.TryGetValue(Name(id) ?? "", out var s) ? s : throw new InvalidOperationException("Resources.NotFoundException: String resource ID #0x" + id.ToString("x"));

        internal static int Color(int id)
        {
            // An unknown color id gives opaque black here, where Android throws
            // Resources.NotFoundException. Only #RRGGBB and #AARRGGBB read as Android reads them:
            // a short #RGB such as "#fff" becomes 0xfff, then 0xff000fff after the alpha is added,
            // while Android reads it as white.
            var v = Colors.TryGetValue(Name(id) ?? "", out var c) ? c : "#000000";
            while (v.StartsWith("@color/")) v = Colors.TryGetValue(v.Substring(7), out c) ? c : "#000000";
            var argb = Convert.ToUInt32(v.TrimStart('#'), 16);
            return (int)(v.Length <= 7 ? argb | 0xff000000 : argb);
        }

        /// <summary>The value of an enum/flag name declared under an attr in values/attrs.xml.</summary>
        internal static int? AttrEnum(string attr, string value) =>
            Attrs.TryGetValue(attr, out var e) ? e.Elements().Where(x => (string)x.Attribute("name") == value).Select(x => (int?)Number((string)x.Attribute("value"))).FirstOrDefault() : null;

        private static int Number(string v) => v.StartsWith("0x") ? Convert.ToInt32(v, 16) : int.Parse(v);

        /// <summary>Resources/KIND/NAME.xml of a layout, menu or xml id.</summary>
        internal static XElement Xml(int id)
        {
            var path = Path.Combine(Root, Kind(id) ?? "", Name(id) + ".xml");
            lock (Docs)
            {
                if (!Docs.TryGetValue(path, out var doc)) Docs[path] = doc = XDocument.Load(path);
                return doc.Root;
            }
        }

        /// <summary>The view type a layout tag names: by full class name or simple name, case-insensitive.</summary>
        internal static Type ViewType(string tag)
        {
            var key = tag.ToLowerInvariant();
            return ViewTypes.TryGetValue(key, out var t) || ViewTypes.TryGetValue(key.Substring(key.LastIndexOf('.') + 1), out t) ? t : null;
        }
    }

    /// <summary>A view's XML attributes, as handed to its (Context, IAttributeSet) constructor.</summary>
    internal sealed class XmlAttrs : IAttributeSet
    {
        internal readonly XElement Element;
        internal XmlAttrs(XElement element) { Element = element; }

        /// <summary>
        /// Namespace declarations such as xmlns:android are counted and listed as attributes here;
        /// on Android they are not attributes of the element.
        /// </summary>
        public int AttributeCount => Element.Attributes().Count();
        public string GetAttributeName(int index) => Element.Attributes().ElementAt(index).Name.LocalName;
        public string GetAttributeValue(int index) => Element.Attributes().ElementAt(index).Value;

        /// <summary>android:NAME, or (custom) NAME in the app's own namespace.</summary>
        internal string Get(string name, bool custom = false) => Element.Attributes()
            .FirstOrDefault(a => a.Name.LocalName == name && (a.Name.Namespace == AppRes.AndroidNs) != custom && !a.IsNamespaceDeclaration)?.Value;
    }
}
