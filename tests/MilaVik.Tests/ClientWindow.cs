using System.Reflection;

namespace MilaVik.Tests;

/// <summary>
/// A real Form1 on the tests' one UI thread, driven through its controls as a user drives it.
/// </summary>
sealed class ClientWindow : IDisposable
{
    private static readonly Control UiThread = StartUiThread();

    public Form1 Form { get; }

    public ClientWindow() => Form = Ui(() =>
    {
        var form = new Form1();
        form.Show();
        return form;
    });

    public static T Ui<T>(Func<T> action) => (T)UiThread.Invoke(action);

    public static void Ui(Action action) => UiThread.Invoke(action);

    /// <summary>The texts of all visible controls, one a line.</summary>
    public string Text => Ui(() => string.Join("\n", Visible(Form).Select(control => control.Text)));

    public string WaitFor(string text)
    {
        TestEnvironment.Poll(() => Text.Contains(text), () => "No «" + text + "» in the window:\n" + Text);
        return Text;
    }

    /// <summary>Types into the index-th visible text box.</summary>
    public void Type(int index, string text) => Ui(() => Visible(Form).OfType<TextBox>().ElementAt(index).Text = text);

    public string TextBox(int index) => Ui(() => Visible(Form).OfType<TextBox>().ElementAt(index).Text);

    /// <summary>The visible controls as they stand now.</summary>
    public Control[] Controls => Ui(() => Visible(Form).ToArray());

    /// <summary>Presses Enter the given times in the first visible text box, all in one go.</summary>
    public void PressEnter(int times) => Ui(() =>
    {
        var box = Visible(Form).OfType<TextBox>().First();
        for (var press = 0; press < times; press++)
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(box, [new KeyEventArgs(Keys.Enter)]);
    });

    public void Click(string text) => Ui(() =>
    {
        var control = Visible(Form).Single(c => c.Text == text && c is Button or LinkLabel);
        if (control is Button button) button.PerformClick();
        else typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(control, [new LinkLabelLinkClickedEventArgs(((LinkLabel)control).Links[0])]);
    });

    /// <summary>Clicks a button that asks a question, then answers it in the message box.</summary>
    public void Answer(string button, string answer)
    {
        UiThread.BeginInvoke(new Action(() => Click(button)));
        Form? box = null;
        TestEnvironment.Poll(() => (box = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != Form && form.Visible))) != null, () => "No message box.");
        Ui(() => Visible(box!).OfType<Button>().Single(b => b.Text.Replace("&", "") == answer).PerformClick());
    }

    /// <summary>Clicks an item of the tray icon's menu.</summary>
    public void ClickTray(string text) => Ui(() =>
    {
        var tray = (NotifyIcon)typeof(Form1).GetField("_trayIcon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form)!;
        tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == text).PerformClick();
    });

    public void Dispose() => Ui(() =>
    {
        Form.Close();
        Form.Dispose();
    });

    private static IEnumerable<Control> Visible(Control parent) =>
        parent.Controls.Cast<Control>().Where(c => c.Visible).SelectMany(c => new[] { c }.Concat(Visible(c)));

    private static Control StartUiThread()
    {
        var ready = new ManualResetEventSlim();
        Control? control = null;
        var thread = new Thread(() =>
        {
            control = new Control();
            _ = control.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return control!;
    }
}
