namespace AgentUpdater;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // The form runs the whole update; its Application.Exit call ends this message loop.
        Application.Run(new UpdaterForm(args));
    }
}
