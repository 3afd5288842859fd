// Stands in for an Android device: it launches one activity with an Intent on this thread, its UI thread, then takes the
// user's taps one a line and prints the screen as text after the launch and after each command.
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android
{
    public static class Device
    {
        public static int Run(Type activityType, Intent intent, TextReader input, TextWriter output)
        {
            Res.Designer = activityType.Assembly.GetType(activityType.Assembly.GetCustomAttribute<ResourceDesignerAttribute>().FullName);
            Activity activity = (Activity)Activator.CreateInstance(activityType);
            activity.Intent = intent;
            activity.UiThread = Thread.CurrentThread;
            try
            {
                // Only OnCreate runs at launch; Android would go on to call OnStart and OnResume,
                // which this device never calls.
                activity.OnCreate(null);
                for (string line = string.Empty; line != null; line = input.ReadLine())
                {
                    if (line.Length > 0) Command(activity, line.Split(' ', 5), output);
                    // Android's main looper runs posted work as it arrives; here the queue is
                    // drained only by Settle, between commands.
                    Settle(activity);
                    Print(activity, output);
                }
                return 0;
            }
            catch (Exception ex)
            {
                output.WriteLine("FATAL EXCEPTION: " + ex.Message);
                return 1;
            }
        }

        // Runs the UI queue until it is empty, no "Please wait..." dialog shows and nothing has run for 300 ms (30 s at most).
        static void Settle(Activity activity)
        {
            Stopwatch total = Stopwatch.StartNew(), quiet = Stopwatch.StartNew();
            while (total.ElapsedMilliseconds < 30000)
            {
                if (activity.Queue.TryTake(out Action action, 50))
                {
                    action();
                    quiet.Restart();
                }
                else if (quiet.ElapsedMilliseconds >= 300 && activity.Dialogs.All(d => d.Cancelable))
                    return;
            }
        }

        static void Command(Activity activity, string[] words, TextWriter output)
        {
            string rest = words.Length > 2 ? string.Join(' ', words.Skip(2)) : null;
            ListView list = words.Length > 2 ? Find<ListView>(activity, words[1]) : null;
            int row = list != null && int.TryParse(words[2], out int n) && n >= 0 && n < list.Rows.Count ? n : -1;
            switch (words[0])
            {
                case "type" when Find<EditText>(activity, words[1]) is EditText edit:
                    edit.Text = rest;
                    return;
                case "tap" when row >= 0:
                    list.Click(row);
                    return;
                case "pick" when activity.Popup?.Items.Items.FirstOrDefault(i => i.Title == string.Join(' ', words.Skip(1))) is Views.MenuItem item:
                    activity.Popup.Pick(item);
                    return;
                case "menu" when activity.OptionsMenu.Items.FirstOrDefault(i => i.Visible && Name(i.ItemId) == words[1]) is Views.MenuItem option:
                    activity.OnOptionsItemSelected(option);
                    return;
                case "press" when activity.Dialogs.LastOrDefault(d => Buttons(d).Any(b => b.Text == string.Join(' ', words.Skip(1)))) is AlertDialog dialog:
                    var button = Buttons(dialog).First(b => b.Text == string.Join(' ', words.Skip(1)));
                    dialog.Hide();
                    button.Handler(dialog, new DialogClickEventArgs());
                    return;
                case "edit" when row >= 0 && words.Length == 5 && list.Rows[row].FindViewById<TextView>(Res.Id("Id", words[3])) is TextView view:
                    view.Text = words[4];
                    return;
            }
            output.WriteLine("nothing on the screen answers: " + string.Join(' ', words));
        }

        static T Find<T>(Activity activity, string id) where T : View =>
            Res.Designer.GetNestedType("Id").GetField(id) == null ? null : activity.FindViewById<T>(Res.Id("Id", id));

        static string Name(int id) => Res.Name("Id", id);

        static IEnumerable<(string Text, EventHandler<DialogClickEventArgs> Handler)> Buttons(Dialog dialog) =>
            (dialog as AlertDialog)?.Buttons.Where(b => b.Text != null) ?? Enumerable.Empty<(string, EventHandler<DialogClickEventArgs>)>();

        static void Print(Activity activity, TextWriter output)
        {
            output.WriteLine("== " + activity.GetType().GetCustomAttribute<ActivityAttribute>().Label + " ==");
            output.WriteLine("menu: " + string.Join(" ", activity.OptionsMenu.Items.Where(i => i.Visible).Select(i => Name(i.ItemId))));
            foreach (View view in activity.ContentView.Tree())
            {
                if (view is EditText edit)
                    output.WriteLine(Name(edit.Id) + ": " + edit.Text);
                if (view is ListView list)
                {
                    output.WriteLine(Name(list.Id) + ":");
                    for (int i = 0; i < list.Rows.Count; i++)
                        output.WriteLine($"  {i}: " + string.Join(" | ", list.Rows[i].Tree().OfType<TextView>().Select(t => t.Text)));
                }
            }
            foreach (Dialog dialog in activity.Dialogs)
            {
                output.WriteLine("dialog: " + dialog.Title);
                if (dialog.Message != null) output.WriteLine("  " + dialog.Message.Replace("\n", "\n  "));
                if (Buttons(dialog).Any()) output.WriteLine("  [" + string.Join("] [", Buttons(dialog).Select(b => b.Text)) + "]");
            }
            if (activity.Popup != null)
                output.WriteLine("popup: " + string.Join(", ", activity.Popup.Items.Items.Select(i => i.Title)));
        }
    }
}
