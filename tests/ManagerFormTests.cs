using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace DravaLia.Tests {
  /// <summary>One test for each thing the manager does, through ManagerForm and the stand-in, each in a home of its own.</summary>
  public class ManagerFormTests {
    /// <summary>
    /// Status texts exactly as the form shows them in English, compared with Equal.
    /// </summary>
    const string NotConnected = "○ Not connected yet", FixedUp = "● Fixed domain configured (use the copy buttons to get the connection info)";

    [Fact]
    public void StartOpensInTheSavedLanguageAndChecksStatusPlanAndUpdates() {
      using (var m = new Manager("en")) {
        Assert.Equal("Miberia · Windows", m.Open().Text);
        m.Until(() => m.Status == NotConnected, "the status");
        // Plan and update are checked in the background, so they are waited for instead of
        // asserted right away.
        m.Until(() => m.Field<Button>("planButton").Text == "Free · see what's included", "the plan");
        m.Until(() => m.Field<Button>("updateButton").Visible, "the update button");
        Assert.Equal("Update to 1.1.0", m.Field<Button>("updateButton").Text);
        Assert.False(m.Field<Button>("full").Enabled);
      }
    }

    [Fact]
    public void LanguageButtonsChoiceIsSavedAndTheRestartedManagerUsesIt() {
      using (var m = new Manager("en")) {
        m.Open();
        // Save is given the opposite of the current language. Starting from "en", it must write
        // "zh".
        UiLang.Save(!UiLang.English);
        Assert.Equal("zh", File.ReadAllText(Path.Combine(m.StateDir, "language.txt")));
        // A new form reads language.txt when it is constructed, so its title can be checked
        // without showing it.
        using (var restarted = new ManagerForm()) Assert.Equal("万机 · Windows", restarted.Text);
      }
    }

    [Fact]
    public void StatusFollowsTheModeList() {
      using (var m = new Manager()) {
        m.Cli("setup windows-pc --domain my-domain.dev --cloudflared cloudflared.exe");
        m.Open();
        m.Until(() => m.Status == FixedUp, "the fixed domain in Automatic");
        Assert.True(m.Field<Button>("full").Enabled);
        // Index 1 has no connection, so the key button turns off. Index 2 shows the fixed domain
        // status again.
        m.Field<ComboBox>("modeSelect").SelectedIndex = 1;
        Assert.Equal(NotConnected, m.Status);
        Assert.False(m.Field<Button>("key").Enabled);
        m.Field<ComboBox>("modeSelect").SelectedIndex = 2;
        Assert.Equal(FixedUp, m.Status);
      }
    }

    [Fact]
    public void StartQuickRecordsItsPidAndLogsItsOutputWithTheKeyRedacted() {
      using (var m = new Manager()) {
        m.Open();
        m.Field<TextBox>("proxy").Text = "http://127.0.0.1:7890";
        // Yes answers the confirmation that comes before the start.
        m.Answers.Enqueue(DialogResult.Yes);
        m.Click("▶ Start temporary connection");
        m.Until(() => m.Status == "● Temporary tunnel connected", "the tunnel");
        // Two integers joined by "|", the shape Dispose parses to kill the process.
        Assert.Matches(@"^\d+\|\d+$", File.ReadAllText(Path.Combine(m.StateDir, "managed-quick.pid")));
        Assert.Contains("127.0.0.1:7890", File.ReadAllText(Path.Combine(m.CliDir, "quick.json")));
        string log = Path.Combine(m.StateDir, "manager.log");
        m.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("/t/[REDACTED]/mcp"), "the redacted log");
        // The real key, as the Cli prints it, must never appear in the log. Only the redacted path
        // may.
        Assert.DoesNotContain(m.Cli("link --quick --key"), File.ReadAllText(log));
      }
    }

    [Fact]
    public void StopRefusesWithoutARecordAndClearsTheRecordOfAnEndedProcess() {
      using (var m = new Manager()) {
        m.Open();
        m.Click("■ Stop the connection I started");
        Assert.Contains("no record of a temporary tunnel", m.Dialog("Couldn’t stop"));
        // This process exits at once, leaving the id of an ended process to put in the record.
        var ended = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
        ended.WaitForExit();
        string pidFile = Path.Combine(m.StateDir, "managed-quick.pid");
        File.WriteAllText(pidFile, ended.Id + "|0");
        m.Click("■ Stop the connection I started");
        Assert.False(File.Exists(pidFile));
        Assert.Equal("The temporary connection has already ended", m.Status);
      }
    }

    [Fact]
    public void CopyPutsTheCurrentModesInfoOnTheClipboard() {
      using (var m = new Manager()) {
        m.Cli("setup windows-pc --domain my-domain.dev --cloudflared cloudflared.exe");
        m.Open();
        m.Until(() => m.Field<Button>("full").Enabled, "the copy buttons");
        m.Click("Copy full link");
        // Compared with what the Cli prints for the same mode, so the link is not written into the
        // test.
        Assert.Equal(m.Cli("link --fixed --show"), Clipboard.GetText());
        Assert.Equal("✓ Copied full link", m.Status);
        m.Click("Copy MCP address");
        Assert.Equal("https://my-domain.dev/mcp", Clipboard.GetText());
        m.Click("Copy key");
        Assert.Equal(m.Cli("link --fixed --key"), Clipboard.GetText());
      }
    }

    [Fact]
    public void SetUpFixedDomainRunsSetupOnceConfirmed() {
      using (var m = new Manager()) {
        m.Open();
        m.Field<TextBox>("domain").Text = "my-domain.dev";
        m.Answers.Enqueue(DialogResult.Yes);
        m.Click("Set up fixed domain");
        m.Dialog("Set up fixed connection succeeded");
        m.Until(() => m.Status == FixedUp, "the fixed status");
        Assert.Equal("https://my-domain.dev/mcp", m.Cli("link --fixed --address"));
      }
    }

    [Fact]
    public void InstallDesktopControlRunsDesktopWithTheProxy() {
      using (var m = new Manager()) {
        m.Open();
        m.Field<TextBox>("proxy").Text = "http://127.0.0.1:7890";
        m.Answers.Enqueue(DialogResult.Yes);
        m.Click("Install desktop control / OCR (extra download)");
        m.Dialog("Install desktop control succeeded");
        Assert.Matches(@"""desktop"": \{\s*""proxy"": ""http://127.0.0.1:7890""", m.CliState);
      }
    }

    [Fact]
    public void AiShellSwitchesToPowerShellOrBash() {
      using (var m = new Manager()) {
        m.Open();
        m.Click("AI shell: use PowerShell");
        m.Dialog("Switch to PowerShell succeeded");
        Assert.Contains("\"name\": \"powershell\"", m.CliState);
        m.Field<TextBox>("proxy").Text = "http://127.0.0.1:7890";
        m.Click("AI shell: download Bash (~60 MB)");
        m.Dialog("Switch to Bash succeeded");
        Assert.Matches(@"""name"": ""bash"",\s*""proxy"": ""http://127.0.0.1:7890""", m.CliState);
      }
    }

    [Fact]
    public void PhoneAppQrDrawsTheCodeCopiesItsTextAndSwitchesToIphone() {
      using (var m = new Manager()) {
        Bitmap qr = null;
        m.OnForm = form => {
          if (qr == null && form.Text == "Connect phone app") {
            // The qr == null check means the image is taken and the buttons clicked only on the
            // first visit. Every later form, including the iPhone one, is closed.
            qr = (Bitmap)Manager.All(form).OfType<PictureBox>().Single().Image;
            Manager.Find<Button>(form, "Can’t scan? Copy the connection text").PerformClick();
            Manager.Find<Button>(form, "Using an iPhone?").PerformClick();
          } else form.Close();
        };
        m.Open();
        m.Click("This is the main computer: connect the phone app (show QR code)");
        m.Dialog("Connect iPhone");
        // The first line is the connection text. The lines after it are a square matrix of '1' and
        // '0', one line per row.
        string[] rows = m.Cli("app --rows").Split('\n');
        Assert.Equal(rows[0], Clipboard.GetText());
        // The image is 360 px wide, with one cell of margin on each side. For example, 25 modules
        // give 360 / 27 = 13 px per cell, and (x + 1) * cell lands on the top-left pixel of module
        // x.
        int cell = 360 / (rows[1].Length + 2);
        for (int y = 0; y < rows[1].Length; y++) for (int x = 0; x < rows[1].Length; x++)
          Assert.Equal(rows[1 + y][x] == '1' ? Color.Black.ToArgb() : Color.White.ToArgb(), qr.GetPixel((x + 1) * cell, (y + 1) * cell).ToArgb());
      }
    }

    [Fact]
    public void GenerateJoinFileWritesTheMainComputerAndACode() {
      using (var m = new Manager()) {
        m.Open();
        m.Click("Generate join file in one click (add a new computer without a pairing code)");
        // Dialog returns "caption: message". Splitting at the first ": " leaves the message, which
        // the test uses as the file path.
        string file = m.Dialog("Generate join file succeeded").Split(new[] { ": " }, 2, StringSplitOptions.None)[1];
        Assert.Matches(@"^\{""origin"":""https://[^""]+"",""code"":""[0-9A-Z]{8}""\}$", File.ReadAllText(file));
      }
    }

    [Fact]
    public void GenerateJoinerMakesAReusableOneWhenTicked() {
      using (var m = new Manager()) {
        m.Open();
        Manager.Find<CheckBox>(m.Form, "Reusable until revoked").Checked = true;
        m.Click("Generate one-click joiner (the new computer just runs it)");
        string file = m.Dialog("Generate one-click joiner succeeded").Split(new[] { ": " }, 2, StringSplitOptions.None)[1];
        Assert.True(File.Exists(file) && file.EndsWith(".exe"));
        Assert.Contains("\"permanent\": true", m.CliState);
      }
    }

    [Fact]
    public void RevokeAllMakesAGivenPairingCodeFailToJoin() {
      using (var m = new Manager()) {
        // The code is taken before the revoke, so it was valid until then.
        string code = JoinCode(m);
        m.Open();
        m.Answers.Enqueue(DialogResult.Yes);
        m.Click("Revoke all joiners and pairing codes (joined computers stay)");
        m.Dialog("Revoke joiners succeeded");
        m.Field<TextBox>("pairCode").Text = code;
        m.Answers.Enqueue(DialogResult.Yes);
        m.Click("Join main computer");
        Assert.Contains("did not accept this code", m.Dialog("Join main computer failed"));
      }
    }

    [Fact]
    public void JoinWithAPairingCodeOnceConfirmed() {
      using (var m = new Manager()) {
        string code = JoinCode(m);
        m.Open();
        m.Field<TextBox>("pairCode").Text = "cmcp://" + code.Replace("/", " ");
        m.Answers.Enqueue(DialogResult.Yes);
        m.Click("Join main computer");
        m.Dialog("Join main computer succeeded");
        Assert.Contains("\"joined\"", m.CliState);
      }
    }

    [Fact]
    public void StartOffersTheJoinFileAndJoinsFromIt() {
      using (var m = new Manager()) {
        // invite --file prints the path of a join file. Copying it in as join.json before Open
        // makes the form offer it at start, and the queued Yes accepts the offer.
        File.Copy(m.Cli("invite --file"), Path.Combine(m.CliDir, "join.json"));
        m.Answers.Enqueue(DialogResult.Yes);
        m.Open();
        Assert.Contains("Main computer: https://", m.Dialog("Join from file: Found a join file"));
        m.Dialog("Join from file succeeded");
      }
    }

    [Fact]
    public void UpdateDownloadsRunsTheInstallerAndCloses() {
      using (var m = new Manager()) {
        m.Open();
        m.Until(() => m.Field<Button>("updateButton").Visible, "the update button");
        // OK answers the update prompt, after which the form closes itself.
        m.Answers.Enqueue(DialogResult.OK);
        m.Field<Button>("updateButton").PerformClick();
        m.Until(() => m.Form.IsDisposed, "the manager to close");
        string installed = Path.Combine(m.CliDir, "installed-version");
        m.Until(() => File.Exists(installed) && File.ReadAllText(installed) == "1.1.0", "the installed version");
      }
    }

    [Fact]
    public void PlanDialogBuysOrTakesAKeyThatTheLicenceServerRefuses() {
      using (var m = new Manager()) {
        m.OnForm = form => {
          if (form.Text == "Plan and what's included") {
            Manager.Find<Button>(form, "Buy Pro").PerformClick();
            // Buy runs first and raises the copied-address dialog. Enter Pro key then opens a
            // second form, which the next branch fills in.
            Manager.Find<Button>(form, "Enter Pro key").PerformClick();
          } else if (form.Text == "Enter Pro key") {
            Manager.All(form).OfType<TextBox>().Single().Text = "MIBERIA-AAAA-BBBB-CCCC-DDDD";
            Manager.Find<Button>(form, "Activate").PerformClick();
          }
        };
        m.Open();
        m.Until(() => m.Field<Button>("planButton").Text == "Free · see what's included", "the plan");
        m.Field<Button>("planButton").PerformClick();
        Assert.Contains("https://shop.example/assets/buy.html", m.Dialog("the address was copied"));
        Assert.Equal("https://shop.example/assets/buy.html", Clipboard.GetText());
        Assert.Contains("licence server refused", m.Dialog("Pro setup failed"));
        m.Until(() => m.Field<Button>("planButton").Text == "Free · see what's included", "the plan after the refusal");
      }
    }

    [Fact]
    public void ChecksRefuseBadProxyDomainPairingCodeAndKeyBeforeRunningAnything() {
      using (var m = new Manager()) {
        m.OnForm = form => {
          if (form.Text == "Plan and what's included") Manager.Find<Button>(form, "Enter Pro key").PerformClick();
          else { Manager.All(form).OfType<TextBox>().Single().Text = "MIBERIA"; Manager.Find<Button>(form, "Activate").PerformClick(); }
        };
        m.Open();
        // An address without a scheme must be refused.
        m.Field<TextBox>("proxy").Text = "127.0.0.1:7890";
        m.Answers.Enqueue(DialogResult.Yes);
        m.Click("▶ Start temporary connection");
        Assert.Contains("The proxy address is not valid.", m.Dialog("Couldn’t start"));
        Assert.False(File.Exists(Path.Combine(m.StateDir, "managed-quick.pid")));
        // The proxy is cleared so the next click gets as far as the empty domain check.
        m.Field<TextBox>("proxy").Text = "";
        m.Click("Set up fixed domain");
        m.Dialog("Enter a domain you manage in Cloudflare");
        m.Field<TextBox>("pairCode").Text = "host/1234";
        m.Click("Join main computer");
        m.Dialog("That pairing code isn’t right");
        m.Until(() => m.Field<Button>("planButton").Text == "Free · see what's included", "the plan");
        m.Field<Button>("planButton").PerformClick();
        m.Dialog("That key doesn't look right");
        // An empty CliState means state.json was never written, so no Cli command ran.
        Assert.Equal("", m.CliState);
        Assert.DoesNotContain(m.Dialogs, d => d.Contains("succeeded") || d.Contains("failed"));
      }
    }

    [Fact]
    public void CopyWhenTheConnectionIsGoneAsksToStartItFirst() {
      using (var m = new Manager()) {
        m.Cli("setup windows-pc --domain my-domain.dev --cloudflared cloudflared.exe");
        m.Open();
        m.Until(() => m.Field<Button>("full").Enabled, "the copy buttons");
        // state.json is removed after the buttons turn on, so the copy finds no connection.
        File.Delete(Path.Combine(m.CliDir, "state.json"));
        m.Click("Copy full link");
        Assert.Contains("Start the connection first.", m.Dialog("Copy failed"));
      }
    }

    static string JoinCode(Manager m) {
      // Pulls the origin host and code out of the join file. They are joined as "host/code", the
      // form the pairing field takes.
      var join = Regex.Match(File.ReadAllText(m.Cli("invite --file")), @"""origin"":""https://([^""]+)"",""code"":""([^""]+)""");
      return join.Groups[1].Value + "/" + join.Groups[2].Value;
    }
  }
}
