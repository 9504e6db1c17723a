using System;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace DravaLia {
/// <summary>
/// Host UI language, persisted next to the exe in language.txt as "zh" or "en".
/// Defaults to the OS UI culture when nothing has been saved.
/// </summary>
internal static class UiLang {
  public static bool English;
  static string savedFile;

  public static void Init(string dir) {
    savedFile = Path.Combine(dir, "language.txt");
    string saved = null;
    // Read errors are swallowed, so an unreadable file falls back to the OS culture; trimming and
    // lowercasing also accept " EN\n".
    try { if (File.Exists(savedFile)) saved = File.ReadAllText(savedFile).Trim().ToLowerInvariant(); } catch { }
    if (saved == "en") { English = true; return; }
    if (saved == "zh") { English = false; return; }
    // Any culture other than Chinese selects English.
    English = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "zh";
  }

  /// <summary>
  /// Write errors are ignored, so the choice just isn't persisted.
  /// </summary>
  public static void Save(bool english) { try { File.WriteAllText(savedFile, english ? "en" : "zh"); } catch { } }
}

/// <summary>
/// This framework's TextBox has no placeholder text; the example in the label under the box stands in for it.
/// </summary>
internal static class NoPlaceholder {
  public static void PlaceholderUnsupported(TextBox box) { }
}

internal static class Program {
  /// <summary>
  /// WinForms needs a single-threaded apartment for the clipboard and common dialogs.
  /// </summary>
  [STAThread]
  static void Main() { Application.Run(new ManagerForm()); }
}

}
