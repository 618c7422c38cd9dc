namespace MilaVik;

static class Program
{
    /// <summary>
    /// One running client per office: a second start wakes the first one's window through the
    /// instance's named event and ends.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            _ = OfficeIdentity.Current;
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "MilaVik", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        if (args.Length > 0 && args[0] == "--apply-update")
        {
            return ClientUpdater.ApplyUpdate(args);
        }

        using var instance = new ClientInstance(OfficeIdentity.Current.OfficeId);
        if (!instance.IsPrimary)
        {
            instance.Signal.Set();
            return 0;
        }

        ApplicationConfiguration.Initialize();
        var form = new Form1();
        ListenForActivation(instance, form);
        Application.Run(form);
        return 0;
    }

    /// <summary>
    /// Each Set of the instance's event, made by a second start of this office's client, brings
    /// the running window back on its own thread.
    /// </summary>
    internal static void ListenForActivation(ClientInstance instance, Form1 form) =>
        ThreadPool.RegisterWaitForSingleObject(
            instance.Signal,
            (_, _) => form.BeginInvoke(new Action(async () => await form.ActivateExistingInstanceAsync())),
            null,
            Timeout.Infinite,
            false);
}
