/*
 * Keeps app settings as a string-to-object dictionary and persists them as JSON in uconfig.ini
 * under the Personal folder. LoadConfig replaces ConfInfo with the file's contents only when the
 * file exists. SaveConfig creates the folder if needed and overwrites the file with the current
 * dictionary. Instance gives all callers one shared object.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using System.IO;
using Newtonsoft.Json;
using System.Collections.Generic;
namespace IxbeNor.Android.Main
{
    public class ConfigHelper
    {
        const string _filename = "uconfig.ini";
        string _filepath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        string _savefilename = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), _filename);

        public Dictionary<string, object> ConfInfo { get; set; }
        public static ConfigHelper Instance { get; } = new ConfigHelper();

        public ConfigHelper()
        {
            ConfInfo = new Dictionary<string, object>();
        }

        public void LoadConfig()
        {
            if(File.Exists(Path.Combine(_filepath,_filename)))
            {
                var json = File.ReadAllText(this._savefilename);
                // Because the value type is object, loaded values come back as Json.NET types
                // (such as long, double or JObject), not the types originally stored.
                this.ConfInfo= JsonConvert.DeserializeAnonymousType(json, this.ConfInfo);
            }
        }

        public void SaveConfig()
        {
            var file = new Java.IO.File(_filepath);
            if (!file.Exists())
            {
                file.Mkdirs();
            }
            var json = JsonConvert.SerializeObject(this.ConfInfo);

            // WriteAllText replaces the whole file, so keys removed from ConfInfo disappear from
            // disk too.
            File.WriteAllText(this._savefilename, json);
        }

    }
}
