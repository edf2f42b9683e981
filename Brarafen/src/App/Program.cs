using Brarafen.Core;
using Brarafen.Video;

namespace Brarafen.App;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Run by the firewall prompt with administrator rights: add the rules and go.
        if (args.Length >= 1 && args[0] == Firewall.AllowArgument)
            return args.Length == 2 && int.TryParse(args[1], out var port) && Firewall.ApplyAllowRules(port) ? 0 : 1;
        if (args.Length >= 1 && args[0] == UpdateArguments.Flag)
        {
            var update = UpdateArguments.Parse(args);
            var refused = update == null ? "The update's instructions were incomplete, so Skylight was not changed." : Updater.Finish(update);
            if (refused == null) return 0;
            Log.Error("Finishing an update: " + refused);
            if (update?.Background != true) MessageBox.Show(refused, "Skylight Update");
            return 1;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // An action that fails (a link with no browser to open it, say) is logged and said; Skylight keeps running.
        Application.ThreadException += (_, e) =>
        {
            Log.Error("Unhandled: " + e.Exception);
            MessageBox.Show(e.Exception.Message, "Skylight");
        };
        // Folders of temporary sessions that ended without cleaning up after themselves.
        TemporarySessionController.SweepStale();
        // The decoder probe runs now, off the window thread, before a setting or session asks for it.
        HevcSupport.ProbeInBackground();
        TrayContext context;
        try { context = new TrayContext(background: args.Contains("--background")); }
        catch (Exception e) when (e is InvalidDataException or IOException)
        {
            // Settings or secrets that can't be read are left as they are: nothing is saved over them.
            MessageBox.Show(e.Message, "Skylight");
            return 1;
        }
        Application.Run(context);
        return 0;
    }
}
