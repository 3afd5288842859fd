// Stands in for Android (Mono.Android): the members of Android.Content, Android.Content.PM, Android.Content.Res, Android.OS,
// Android.Text and Android.Runtime that the app calls; Android.Graphics and Android.Util are only named by its using lines.
using System.Collections.Concurrent;
using System.Xml.Linq;

namespace Android.Content
{
    public enum FileCreationMode { Private = 0 }

    public interface ISharedPreferences
    {
        int GetInt(string key, int defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutInt(string key, int value);
        bool Commit();
    }

    public class Context
    {
        static readonly ConcurrentDictionary<string, Preferences> preferences = new ConcurrentDictionary<string, Preferences>();

        /// <summary>
        /// The mode argument is ignored in this stub.
        /// </summary>
        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => preferences.GetOrAdd(name, _ => new Preferences());

        // Kept in memory for the life of the process; edits take effect at once.
        class Preferences : ISharedPreferences, ISharedPreferencesEditor
        {
            readonly ConcurrentDictionary<string, int> values = new ConcurrentDictionary<string, int>();
            public int GetInt(string key, int defValue) => values.TryGetValue(key, out int value) ? value : defValue;
            public ISharedPreferencesEditor Edit() => this;
            public ISharedPreferencesEditor PutInt(string key, int value) { values[key] = value; return this; }
            /// <summary>
            /// Always returns true here; Android's Commit returns false when writing to storage
            /// fails.
            /// </summary>
            public bool Commit() => true;
        }
    }

    public class Intent
    {
        readonly Dictionary<string, string> extras = new Dictionary<string, string>();
        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public string GetStringExtra(string name) => extras.GetValueOrDefault(name);
    }

    public class DialogClickEventArgs : EventArgs { }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation { Portrait = 1 }
}

namespace Android.Content.Res
{
    public class Resources
    {
        // values/strings.xml, as aapt packs it.
        public string GetString(int id)
        {
            string name = global::Android.Res.Name("String", id);
            var strings = XElement.Load(Path.Combine(AppContext.BaseDirectory, "Resources", "values", "strings.xml"));
            // A name not in the file throws InvalidOperationException here, where Android throws
            // Resources.NotFoundException.
            return strings.Elements("string").FirstOrDefault(s => (string)s.Attribute("name") == name)?.Value
                ?? throw new InvalidOperationException("no string " + name + " in values/strings.xml");
        }
    }
}

namespace Android.OS
{
    public interface IParcelable { }

    public class Bundle : IParcelable { }
}

namespace Android.Text
{
    public class TextChangedEventArgs : EventArgs { }
}

namespace Android.Runtime
{
    // Names the app's Resource class, as in the Resource.designer.cs that Xamarin writes.
    [AttributeUsage(AttributeTargets.Assembly)]
    public class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName) { FullName = fullName; }
        public string FullName { get; }
        public bool IsApplication { get; set; }
    }
}

namespace Android.Graphics
{
    static class Namespace { }
}

namespace Android.Util
{
    static class Namespace { }
}
