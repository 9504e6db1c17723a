using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DravaLia.Tests {
  /// <summary>
  /// The manager as its exe opens it, in a home folder of its own, with the stand-in beside the test assembly.
  /// A Forms timer answers each modal dialog: a message box with the next of Answers (else OK), any other form through OnForm.
  /// </summary>
  public sealed class Manager : IDisposable {
    /// <summary>
    /// Each Manager gets its own home under the temp folder, so no test sees another test's state
    /// or config files.
    /// </summary>
    public readonly string Home = Path.Combine(Path.GetTempPath(), "miberia-test-" + Guid.NewGuid().ToString("N"));
    public readonly Queue<DialogResult> Answers = new Queue<DialogResult>();
    public readonly List<string> Dialogs = new List<string>();
    public Action<Form> OnForm = form => form.Close();
    public ManagerForm Form;
    readonly System.Windows.Forms.Timer answerer = new System.Windows.Forms.Timer { Interval = 100 };
    readonly HashSet<Form> seen = new HashSet<Form>();

    public Manager(string language = "en") {
      // These variables are process-wide, and the manager and the Cli runs resolve their folders
      // from them. This is why the assembly turns off parallel tests.
      Environment.SetEnvironmentVariable("HOME", Home);
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
      Directory.CreateDirectory(StateDir);
      Directory.CreateDirectory(CliDir);
      // Written before Open, so the form starts in this language.
      File.WriteAllText(Path.Combine(StateDir, "language.txt"), language);
      answerer.Tick += (s, e) => Answer();
      answerer.Start();
    }
    public string StateDir { get { return Path.Combine(Home, ".local", "share", "万机"); } }
    public string CliDir { get { return Path.Combine(Home, ".config", "computer-mcp"); } }
    public string CliState { get { string file = Path.Combine(CliDir, "state.json"); return File.Exists(file) ? File.ReadAllText(file) : ""; } }
    public string Status { get { return Field<Label>("status").Text; } }

    public ManagerForm Open() { Form = new ManagerForm(); Form.Show(); return Form; }
    /// <summary>
    /// Form must be open first. A renamed private field makes GetField return null, and this line
    /// then throws.
    /// </summary>
    public T Field<T>(string name) { return (T)typeof(ManagerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form); }
    public static IEnumerable<Control> All(Control parent) { foreach (Control child in parent.Controls) { yield return child; foreach (var inner in All(child)) yield return inner; } }
    /// <summary>
    /// First throws when no control has exactly this text.
    /// </summary>
    public static T Find<T>(Control parent, string text) where T : Control { return All(parent).OfType<T>().First(c => c.Text == text); }
    public void Click(string text) { Find<Button>(Form, text).PerformClick(); }

    void Answer() {
      foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) {
        // The timer ticks every 100 ms while a dialog stays open. seen.Add makes sure each form is
        // recorded and answered only once.
        if (form == Form || !form.Visible || !seen.Add(form)) continue;
        var message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
        Dialogs.Add(form.Text + ": " + (message == null ? "" : message.GetValue(form)));
        // A form with a private msgbox_text field is handled as a message box, and setting
        // DialogResult ends its modal loop. Any other form goes to OnForm through BeginInvoke, so
        // the handler runs after this tick returns.
        if (message != null) form.DialogResult = Answers.Count > 0 ? Answers.Dequeue() : DialogResult.OK;
        else form.BeginInvoke(new Action(() => OnForm(form)));
      }
    }
    public void Until(Func<bool> condition, string what, int seconds = 20) {
      var clock = Stopwatch.StartNew();
      while (!condition()) {
        // On timeout the message carries the current status and every dialog seen, so a failure
        // shows where the flow stopped.
        if (clock.Elapsed.TotalSeconds > seconds) throw new XunitException("Waited in vain for " + what + "; status: " + (Form == null || Form.IsDisposed ? "" : Status) + "; dialogs: " + string.Join(" | ", Dialogs));
        // DoEvents keeps the message loop turning on the test thread. Without it the answering
        // timer would never tick and the form would never update.
        Application.DoEvents(); Thread.Sleep(20);
      }
    }
    /// <summary>Waits for a dialog whose caption and message hold the text, and returns them.</summary>
    public string Dialog(string text) {
      Until(() => Dialogs.Any(d => d.Contains(text)), "a dialog with " + text);
      return Dialogs.First(d => d.Contains(text));
    }
    /// <summary>Runs the stand-in as the manager does, to set up what a test starts from or to read what it left.</summary>
    public string Cli(string args) {
      string root = AppDomain.CurrentDomain.BaseDirectory;
      var psi = new ProcessStartInfo(Path.Combine(root, "runtime", "node.exe"), "\"" + Path.Combine(root, "app", "bin", "miberia.mjs") + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
      using (var process = Process.Start(psi)) {
        // Output is read to the end before WaitForExit, so a full pipe cannot stall the child.
        string output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new XunitException("stand-in " + args + " failed: " + output);
        return output;
      }
    }
    public void Dispose() {
      answerer.Stop();
      if (Form != null && !Form.IsDisposed) Form.Close();
      string pidFile = Path.Combine(StateDir, "managed-quick.pid");
      // The pid file holds "pid|…" and only the first field is used. A missing file or an ended
      // process is ignored, so cleanup carries on.
      try { Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Split('|')[0])).Kill(); } catch { }
      // Deleting can fail while files are still held open. That failure is ignored.
      try { Directory.Delete(Home, true); } catch { }
    }
  }
}
