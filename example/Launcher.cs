// The host's part: `ACTIVITY key=value ...` puts _ui into the QUAREBEX preferences, as the full app's sign-in does,
// the other pairs into the Intent as string extras, and launches the activity on the device with the commands from input.
using Android;
using Android.App;
using Android.Content;

public static class Launcher
{
    public static int Main(string[] args) => Run(args, Console.In, Console.Out);

    public static int Run(string[] args, TextReader input, TextWriter output)
    {
        Intent intent = new Intent();
        foreach (string[] pair in args.Skip(1).Select(a => a.Split('=', 2)))
        {
            if (pair[0] == "_ui")
                Application.Context.GetSharedPreferences("QUAREBEX", FileCreationMode.Private).Edit().PutInt("_ui", int.Parse(pair[1])).Commit();
            else
                intent.PutExtra(pair[0], pair[1]);
        }
        Type activity = typeof(IxteDex.Resource).Assembly.GetType("IxteDex." + args[0]) ?? throw new ArgumentException("no activity " + args[0]);
        return Device.Run(activity, intent, input, output);
    }
}
