using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using WerkCAD;

/// <summary>
/// A WerkCAD main window on the tests' own UI thread, driven through its page's controls. In
/// self-test mode it has no dialogs; the self-test script itself is left out, so the test drives.
/// </summary>
internal sealed class Desktop : IDisposable
{
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    static readonly Control Ui = StartUiThread();
    internal readonly MainWindow Window;
    internal readonly string Data;
    readonly WebView2 browser;

    static Control StartUiThread()
    {
        Control host = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() => { host = new Control(); host.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return host;
    }

    internal static T OnUi<T>(Func<T> action) { return (T)Ui.Invoke(action); }

    static FieldInfo Field(string name) { return typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance); }

    internal Desktop(string data, bool selfTest = true, string drawing = null)
    {
        Data = data;
        Window = OnUi(() =>
        {
            var window = new MainWindow(data, selfTest ? data + "-report.json" : null, drawing);
            Field("startedTests").SetValue(window, selfTest);
            window.Show();
            return window;
        });
        browser = (WebView2)Field("browser").GetValue(Window);
        Wait(() => Script("!!window.WerkCAD && document.readyState === 'complete'") == "true", "die Seite");
    }

    /// <summary>ExecuteScriptAsync on the window's UI thread: the JSON of the completion value.</summary>
    internal string Script(string script)
    {
        Task<string> task = OnUi(() => browser.CoreWebView2 == null || browser.IsDisposed ? Task.FromResult("null") : browser.CoreWebView2.ExecuteScriptAsync(script));
        return task.Result;
    }

    /// <summary>Runs an expression in the page, waits for its promise and gives its value.</summary>
    internal object Run(string expression)
    {
        Script("window.__test = undefined; Promise.resolve().then(() => " + expression + ").then(r => { window.__test = JSON.stringify({ value: r === undefined ? null : r }); }, e => { window.__test = JSON.stringify({ error: String(e && e.message || e) }); }); true");
        string json = null;
        Wait(() => (json = Script("window.__test === undefined ? null : window.__test")) != "null", expression);
        var result = Json.Deserialize<Dictionary<string, object>>(Json.Deserialize<string>(json));
        if (result.ContainsKey("error")) throw new InvalidOperationException(Convert.ToString(result["error"]));
        return result["value"];
    }

    internal Dictionary<string, object> Request(string type, string fields) { return (Dictionary<string, object>)Run("WerkCAD.request('" + type + "', " + fields + ")"); }

    internal void Click(string id) { Script("document.getElementById('" + id + "').click()"); }

    /// <summary>The native messages of a type that the page has received so far.</summary>
    internal object[] Received(string type)
    {
        return Json.Deserialize<object[]>(Json.Deserialize<string>(Script("JSON.stringify(WerkCAD.received.filter(m => m && m.type === '" + type + "'))")));
    }

    /// <summary>Waits until the page has received one more message of the type than before, and gives it.</summary>
    internal Dictionary<string, object> Next(string type, Action action)
    {
        int before = Received(type).Length;
        action();
        object[] all = null;
        Wait(() => (all = Received(type)).Length > before, type);
        return (Dictionary<string, object>)all[before];
    }

    /// <summary>Answers a file dialog as a user does: the path into the file name box, then Open (or Save).</summary>
    internal void Choose(string path, string button = "Open")
    {
        Form dialog = null;
        Wait(() => (dialog = OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Controls.OfType<Button>().Any(b => b.Text == button)))) != null, "Dateiauswahl");
        OnUi(() =>
        {
            dialog.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle != ComboBoxStyle.DropDownList).Text = path;
            dialog.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
            return 0;
        });
    }

    /// <summary>Answers a message box with the button a user presses.</summary>
    internal void Answer(DialogResult answer)
    {
        Form box = null;
        Wait(() => (box = OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.GetType().Name == "MessageBoxForm"))) != null, "Rückfrage");
        OnUi(() => box.DialogResult = answer);
    }

    internal static void Wait(Func<bool> condition, string what, int seconds = 90)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Keine Antwort: " + what);
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        OnUi(() => { if (!Window.IsDisposed) Window.Close(); return 0; });
        Wait(() => OnUi(() => Window.IsDisposed), "Fenster schliessen");
    }
}
