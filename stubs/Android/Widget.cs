// Stands in for Android (Mono.Android): the members of Android.Widget that the app calls, and LinearLayout for its layouts.
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;

namespace Android.Widget
{
    public class LinearLayout : ViewGroup { }

    public class TextView : View
    {
        string text = string.Empty;

        public string Text
        {
            get => text;
            set
            {
                text = value ?? string.Empty;
                TextChanged?.Invoke(this, new TextChangedEventArgs());
            }
        }

        public event EventHandler<TextChangedEventArgs> TextChanged;
    }

    public class EditText : TextView { }

    public abstract class BaseAdapter
    {
        public abstract int Count { get; }
        public abstract View GetView(int position, View convertView, ViewGroup parent);
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
    }

    public class AdapterView : ViewGroup
    {
        public class ItemClickEventArgs : EventArgs
        {
            public View View { get; init; }
            public int Position { get; init; }
        }
    }

    public class ListView : AdapterView
    {
        BaseAdapter adapter;
        List<View> rows;

        public BaseAdapter Adapter
        {
            get => adapter;
            // Setting an adapter drops the built rows; rows are made once per adapter, always with
            // convertView null, where Android passes recycled rows back as convertView.
            set { adapter = value; rows = null; }
        }

        public bool ItemsCanFocus { get; set; }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        // Each row's view, made once by the adapter for the adapter that is set.
        internal List<View> Rows => rows ??= Enumerable.Range(0, adapter?.Count ?? 0).Select(i => adapter.GetView(i, null, this)).ToList();

        internal void Click(int position) => ItemClick?.Invoke(this, new ItemClickEventArgs { View = Rows[position], Position = position });

        // The list has no scroll position to keep here.
        public IParcelable OnSaveInstanceState() => new Bundle();
        public void OnRestoreInstanceState(IParcelable state) { }
    }

    public class PopupMenu
    {
        readonly Activity activity;
        internal readonly Menu Items = new Menu();

        /// <summary>
        /// anchor is ignored here; Android shows the popup next to it.
        /// </summary>
        public PopupMenu(Context context, View anchor) { activity = (Activity)context; }

        public IMenu Menu => Items;

        public event EventHandler<MenuItemClickEventArgs> MenuItemClick;

        public void Show() => activity.Popup = this;

        internal void Pick(MenuItem item)
        {
            activity.Popup = null;
            MenuItemClick?.Invoke(this, new MenuItemClickEventArgs { Item = item });
        }

        public class MenuItemClickEventArgs : EventArgs
        {
            public IMenuItem Item { get; init; }
        }
    }
}
