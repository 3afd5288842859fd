// Stands in for Android's resource lookup: the names come from the constants of the app's Resource class (named by its
// ResourceDesignerAttribute), the files from Resources/ beside the program. A missing constant or file fails.
using System.Reflection;
using System.Xml.Linq;

namespace Android
{
    static class Res
    {
        internal static Type Designer;
        internal static readonly XNamespace Ns = "http://schemas.android.com/apk/res/android";

        static FieldInfo Field(string kind, Func<FieldInfo, bool> match, object key) =>
            Designer.GetNestedType(kind).GetFields().FirstOrDefault(match) ?? throw new InvalidOperationException($"no {kind} resource {key}");

        /// <summary>
        /// An id with no matching constant throws InvalidOperationException here, where Android
        /// throws Resources.NotFoundException.
        /// </summary>
        internal static string Name(string kind, int id) => Field(kind, f => (int)f.GetRawConstantValue() == id, id).Name;

        internal static int Id(string kind, string name) => (int)Field(kind, f => f.Name == name, name).GetRawConstantValue();

        internal static string File(string folder, string kind, int id, string ext)
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Resources", folder, Name(kind, id) + ext);
            return System.IO.File.Exists(path) ? path : throw new FileNotFoundException("missing resource file", path);
        }

        internal static XElement Xml(string folder, string kind, int id) => XElement.Load(File(folder, kind, id, ".xml"));
    }
}
