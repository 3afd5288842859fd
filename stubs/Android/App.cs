// Stands in for Android (Mono.Android and Xamarin.Android.Support.v7.AppCompat): the members of Android.App that the app calls.
using System.Collections.Concurrent;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
    }

    public static class Application
    {
        public static Context Context { get; } = new Context();
    }

    public class Activity : Context
    {
        internal readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        internal Thread UiThread;
        internal View ContentView;
        internal readonly Menu OptionsMenu = new Menu();
        internal readonly List<Dialog> Dialogs = new List<Dialog>();
        internal PopupMenu Popup;

        public Intent Intent { get; internal set; }
        public Resources Resources { get; } = new Resources();
        public MenuInflater MenuInflater { get; } = new MenuInflater();

        protected internal virtual void OnCreate(Bundle savedInstanceState) { }

        public void SetContentView(int layoutResID)
        {
            ContentView = LayoutInflater.From(this).Inflate(layoutResID, null, false);
            // Queuing OnCreateOptionsMenu here is this stub's own step; Android calls
            // OnCreateOptionsMenu itself, not from SetContentView.
            Queue.Add(() => OnCreateOptionsMenu(OptionsMenu));
        }

        public T FindViewById<T>(int id) where T : View => ContentView.FindViewById<T>(id);

        public void RunOnUiThread(Action action)
        {
            if (Thread.CurrentThread == UiThread) action();
            else Queue.Add(action);
        }

        public void InvalidateOptionsMenu() => Queue.Add(() =>
        {
            OptionsMenu.Items.Clear();
            OnCreateOptionsMenu(OptionsMenu);
        });

        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;

        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
    }

    public class Dialog
    {
        internal readonly Activity Owner;
        internal bool Cancelable = true;
        internal string Title, Message;

        /// <summary>
        /// The context must be an Activity or the cast throws InvalidCastException; Android's
        /// Dialog takes any Context.
        /// </summary>
        public Dialog(Context context) { Owner = (Activity)context; }

        public void SetCancelable(bool flag) => Cancelable = flag;
        /// <summary>
        /// Ignored here; on Android it decides whether a touch outside the dialog cancels it.
        /// </summary>
        public void SetCanceledOnTouchOutside(bool cancel) { }
        public void SetTitle(string title) => Title = title;

        public void Show()
        {
            Owner.Dialogs.Remove(this);
            Owner.Dialogs.Add(this);
        }

        public void Hide() => Owner.Dialogs.Remove(this);
    }

    public class AlertDialog : Dialog
    {
        // The positive button (SetButton), then the negative one (SetButton2).
        internal readonly (string Text, EventHandler<DialogClickEventArgs> Handler)[] Buttons = new (string, EventHandler<DialogClickEventArgs>)[2];

        AlertDialog(Context context) : base(context) { }

        public class Builder
        {
            readonly Context context;
            public Builder(Context context) { this.context = context; }
            public AlertDialog Create() => new AlertDialog(context);
        }

        public void SetIcon(int iconId) => Res.File("drawable", "Drawable", iconId, ".png");
        public void SetMessage(string message) => Message = message;
        public void SetButton(string text, EventHandler<DialogClickEventArgs> handler) => Buttons[0] = (text, handler);
        public void SetButton2(string text, EventHandler<DialogClickEventArgs> handler) => Buttons[1] = (text, handler);
    }
}
