// Stands in for Android (Mono.Android and Xamarin.Android.Support.v7.AppCompat): the members of Android.Views and
// Android.Support.V7.App that the app calls. Layouts and menus are read from the app's resource files.
using System.Xml.Linq;
using Android.Content;

namespace Android.Views
{
    public enum SoftInput { AdjustPan = 32 }

    public class View
    {
        public int Id { get; set; }
        public Context Context { get; internal set; }

        internal virtual IEnumerable<View> Tree() { yield return this; }

        public T FindViewById<T>(int id) where T : View => Tree().FirstOrDefault(v => v.Id == id) as T;
    }

    public class ViewGroup : View
    {
        internal readonly List<View> Children = new List<View>();

        internal override IEnumerable<View> Tree() => base.Tree().Concat(Children.SelectMany(c => c.Tree()));
    }

    public class LayoutInflater
    {
        readonly Context context;
        LayoutInflater(Context context) { this.context = context; }

        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        // An element's name is the widget class; android:id="@+id/x" is the app's Resource.Id.x.
        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            // root and attachToRoot are ignored and the new view is always returned; Android,
            // given a root and attachToRoot true, adds the view to root and returns root.
            return Build(Res.Xml("layout", "Layout", resource));
        }

        View Build(XElement element)
        {
            string name = element.Name.LocalName;
            Type type = typeof(View).Assembly.GetType("Android.Widget." + name) ?? typeof(View).Assembly.GetType("Android.Views." + name)
                ?? throw new InvalidOperationException("no view class " + name);
            View view = (View)Activator.CreateInstance(type);
            view.Context = context;
            string id = (string)element.Attribute(Res.Ns + "id");
            if (id != null) view.Id = Res.Id("Id", id.Substring(id.IndexOf('/') + 1));
            foreach (XElement child in element.Elements())
                ((ViewGroup)view).Children.Add(Build(child));
            return view;
        }
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        IMenuItem SetVisible(bool visible);
    }

    public interface IMenu
    {
        IMenuItem Add(int groupId, int itemId, int order, string title);
        IMenuItem FindItem(int id);
    }

    class MenuItem : IMenuItem
    {
        public int ItemId { get; init; }
        internal string Title;
        internal bool Visible = true;
        public IMenuItem SetVisible(bool visible) { Visible = visible; return this; }
    }

    class Menu : IMenu
    {
        internal readonly List<MenuItem> Items = new List<MenuItem>();

        public IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            // groupId and order are ignored, so items keep the order they were added in; Android
            // sorts menu items by order.
            MenuItem item = new MenuItem { ItemId = itemId, Title = title };
            Items.Add(item);
            return item;
        }

        public IMenuItem FindItem(int id) => Items.FirstOrDefault(i => i.ItemId == id);
    }

    public class MenuInflater
    {
        public void Inflate(int menuRes, IMenu menu)
        {
            foreach (XElement item in Res.Xml("menu", "Menu", menuRes).Elements("item"))
            {
                string id = (string)item.Attribute(Res.Ns + "id");
                menu.Add(0, Res.Id("Id", id.Substring(id.IndexOf('/') + 1)), 0, (string)item.Attribute(Res.Ns + "title"));
            }
        }
    }
}

namespace Android.Support.V7.App
{
    public class AppCompatActivity : Android.App.Activity { }
}
