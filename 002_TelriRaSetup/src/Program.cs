/*
 * Installs the app for the current user: an executable embedded in this setup program is copied
 * under the user's local application data, shortcuts are written, and file-type, default-app and
 * uninstall entries go under HKEY_CURRENT_USER. Main either runs Install directly when given /S or
 * /silent, or opens SetupForm, which calls Install and then PinToTaskbar and Launch. Install's
 * steps have a fixed order: running copies are closed before the file is replaced, the Start menu
 * shortcut exists before pinning looks for it, and the new executable exists before the uninstall
 * entry reads its size.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TelriRa.Setup
{
  internal static class Program
  {
    const string AppName = "TelriRa";
    const string DisplayName = "TelriRa-Windows-Prime";
    const string Version = "1.0.0";
    const string Publisher = "CALVILIX";
    const string PdfProgId = "TelriRa.Pdf";
    const string BoardProgId = "TelriRa.Board";
    /// <summary>
    /// Resolved once at startup from the current user's local application data folder, so every
    /// path built from it is per user.
    /// </summary>
    static readonly string InstallDir = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "Programs", AppName);
    static string ExePath {
      get { return Path.Combine(InstallDir, AppName + ".exe"); }
    }

    [STAThread]
    static int Main(string[] args)
    {
      // Any argument equal to /S or /silent, in any letter case, skips the window and installs
      // with all three options on; the exit code is 0 on success and 1 if Install throws, with no
      // message shown.
      if (Array.Exists(args, a =>
        a.Equals("/S", StringComparison.OrdinalIgnoreCase) ||
        a.Equals("/silent", StringComparison.OrdinalIgnoreCase)))
      {
        try {
          Install(true, true, true);
          return 0;
        } catch (Exception) {
          return 1;
        }
      }
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // Otherwise the window runs until closed, and the exit code is then 0 whatever happened
      // inside it.
      Application.Run(new SetupForm());
      return 0;
    }

    // Everything the wizard does, in one place. Also usable silently:
    //   TelriRa-Setup.exe /S        install defaults (desktop shortcut, Open with, taskbar pin)
    public static void Install(bool desktopShortcut, bool openWith, bool pinTaskbar)
    {
      // A running copy would keep TelriRa.exe open and stop it from being replaced, so the app is
      // closed first.
      CloseRunningApp();
      Directory.CreateDirectory(InstallDir);

      // The payload is first written to a side file with a 1 MiB copy buffer, so a failed copy
      // leaves any existing executable in place; only after the copy completes is the old file
      // deleted and the new one moved into its name.
      var tmp = ExePath + ".new";
      using (var src = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.exe"))
      using (var dst = File.Create(tmp))
        src.CopyTo(dst, 1 << 20);
      if (File.Exists(ExePath)) File.Delete(ExePath);
      File.Move(tmp, ExePath);

      var programsDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
      var desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
      // Shortcuts under older names are removed before the current ones are written.
      foreach (var name in new[] { AppName, "TelriRa Prime", DisplayName })
        foreach (var oldLnk in new[] { Path.Combine(programsDir, name + ".lnk"), Path.Combine(desktopDir, name + ".lnk") })
          if (File.Exists(oldLnk)) File.Delete(oldLnk);

      // The Start menu shortcut is written on every install; PinToTaskbar later pins this same
      // file, so it has to exist first.
      var startLnk = Path.Combine(programsDir, DisplayName + ".lnk");
      var desktopLnk = Path.Combine(desktopDir, DisplayName + ".lnk");
      CreateShortcut(startLnk, ExePath);
      if (desktopShortcut) CreateShortcut(desktopLnk, ExePath);
      else if (File.Exists(desktopLnk)) File.Delete(desktopLnk);

      // "Open with" without "set as my default app": the program is registered, but
      // .pdf / .ainx keep their current default until the customer picks TelriRa.
      RegisterApp(openWith);
      // Must run after the executable is in place, since it reads the file's size.
      RegisterUninstall();
      // SHCNE_ASSOCCHANGED tells the shell that file associations changed, so it refreshes what it
      // shows for them.
      SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0, IntPtr.Zero, IntPtr.Zero);

      if (pinTaskbar)
        PinToTaskbar();   // best effort: the verb was removed from Win 11 context menus
    }

    static string StartMenuLink { get {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), DisplayName + ".lnk"); } }
    static string PinnedLink { get {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar", DisplayName + ".lnk"); } }

    // Try to pin like a user would (shell verb), then check that the pinned link exists.
    public static bool PinToTaskbar()
    {
      // An existing pinned link counts as success, so a second call does nothing.
      if (File.Exists(PinnedLink)) return true;
      // Declared outside the try so the finally block can release the Shell COM object even when a
      // call throws.
      object shell = null;
      try {
        // Shell.Application is driven through late-bound InvokeMember calls: NameSpace opens the
        // Start menu Programs folder and ParseName finds the shortcut Install created there.
        var t = Type.GetTypeFromProgID("Shell.Application");
        shell = Activator.CreateInstance(t);
        var folder = t.InvokeMember("NameSpace", BindingFlags.InvokeMethod,
          null, shell, new object[] { Path.GetDirectoryName(StartMenuLink) });
        // The ?. operators stop the chain quietly if the folder or shortcut is not found, leaving
        // verbs null.
        var item = folder?.GetType().InvokeMember("ParseName",
          BindingFlags.InvokeMethod, null, folder, new object[] { Path.GetFileName(StartMenuLink) });
        var verbs = item?.GetType().InvokeMember("Verbs", BindingFlags.InvokeMethod, null, item, null);
        if (verbs != null) {
          int count = (int)verbs.GetType().InvokeMember("Count", BindingFlags.GetProperty, null, verbs, null);
          for (int i = 0; i < count; i++) {
            var v = verbs.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, verbs, new object[] { i });
            // Ampersands are accelerator marks in verb names, e.g. "Pin to tas&kbar" becomes "Pin
            // to taskbar"; a null name becomes empty.
            var name = ((string)v.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, v, null) ?? "").Replace("&", "");
            // The first verb whose name mentions taskbar but not unpin is run, so an Unpin verb is
            // never chosen.
            if (name.IndexOf("taskbar", StringComparison.OrdinalIgnoreCase) >= 0 &&
                name.IndexOf("unpin", StringComparison.OrdinalIgnoreCase) < 0) {
              v.GetType().InvokeMember("DoIt", BindingFlags.InvokeMethod, null, v, null);
              break;
            }
          }
        }
      } catch (Exception) {
      } finally {
        if (shell != null) Marshal.FinalReleaseComObject(shell);
      }
      // The shell may write the pinned link after DoIt returns, so this polls up to 10 times at
      // 100 ms, about one second, before the final check.
      for (int i = 0; i < 10 && !File.Exists(PinnedLink); i++) Thread.Sleep(100);
      // Any exception above was swallowed, so the result rests only on whether the pinned link
      // file exists.
      return File.Exists(PinnedLink);
    }

    static void CloseRunningApp()
    {
      // Asks each process with the app's name to close its main window, waits up to 6 seconds,
      // kills it if still running, then waits up to 3 more seconds; errors such as a process that
      // already ended are ignored so the install goes on.
      foreach (var p in Process.GetProcessesByName(AppName)) {
        try { p.CloseMainWindow(); if (!p.WaitForExit(6000)) p.Kill(); p.WaitForExit(3000); }
        catch (Exception) { /* not running */ }
      }
    }

    static void CreateShortcut(string lnk, string target)
    {
      // WScript.Shell ships with every Windows version, so no COM interop assemblies needed.
      var t = Type.GetTypeFromProgID("WScript.Shell");
      // The shell object is released in finally even if a property set or Save throws.
      var shell = Activator.CreateInstance(t);
      try {
        var link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod,
                                  null, shell, new object[] { lnk });
        var lt = link.GetType();
        lt.InvokeMember("TargetPath",       BindingFlags.SetProperty, null, link, new object[] { target });
        lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(target) });
        // ",0" selects the first icon stored in the executable.
        lt.InvokeMember("IconLocation",     BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
        lt.InvokeMember("Description",      BindingFlags.SetProperty, null, link, new object[] { DisplayName + " - interactive whiteboard" });
        lt.InvokeMember("Save",             BindingFlags.InvokeMethod, null, link, null);
        Marshal.FinalReleaseComObject(link);
      } finally { Marshal.FinalReleaseComObject(shell); }
    }

    // HKCU\Software\Classes\Applications\TelriRa.exe\SupportedTypes is what makes
    // the app show up in “Open with…” without taking over as the default program.
    static void RegisterApp(bool openWith)
    {
      // Command line shared by every open verb below: the quoted executable path, then the opened
      // file as quoted %1.
      var open = "\"" + ExePath + "\" \"%1\"";
      foreach (var fileType in new[] {
        new { ProgId = PdfProgId, Label = "PDF document" },
        new { ProgId = BoardProgId, Label = "TelriRa board" } })
      {
        // Each ProgID gets a label, an icon and an open command; these keys are written whether or
        // not openWith is set, and only the OpenWithProgids entries depend on it.
        using (var p = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + fileType.ProgId)) {
          p.SetValue("", fileType.Label + " (TelriRa-Windows-Prime)");
          using (var ic = p.CreateSubKey("DefaultIcon")) ic.SetValue("", ExePath + ",0");
          using (var sh = p.CreateSubKey(@"shell\open\command")) sh.SetValue("", open);
        }
      }
      using (var app = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\TelriRa.exe")) {
        app.SetValue("FriendlyAppName", DisplayName);
        using (var types = app.CreateSubKey("SupportedTypes")) {
          types.SetValue(".pdf", "");
          types.SetValue(".ainx", "");
        }
        using (var pr = app.CreateSubKey(@"shell\open\command"))
          pr.SetValue("", open);
      }
      foreach (var ext in new[] { ".pdf", ".ainx" })
      {
        var progId = ext == ".pdf" ? PdfProgId : BoardProgId;
        using (var list = Registry.CurrentUser.CreateSubKey(
          @"Software\Classes\" + ext + @"\OpenWithProgids")) {
          // The value name is the ProgID with empty REG_NONE data; with the option off an existing
          // entry is deleted and a missing one is left alone.
          if (openWith) list.SetValue(progId, new byte[0], RegistryValueKind.None);
          else if (list.GetValue(progId) != null) list.DeleteValue(progId, false);
        }
      }
      // So the app is listed in Settings > Default apps.
      using (var cap = Registry.CurrentUser.CreateSubKey(@"Software\TelriRa\Capabilities")) {
        cap.SetValue("ApplicationName", DisplayName);
        cap.SetValue("ApplicationDescription", "Interactive whiteboard for CALVILIX and Promethean interactive displays.");
        using (var fa = cap.CreateSubKey("FileAssociations")) {
          fa.SetValue(".pdf", PdfProgId);
          fa.SetValue(".ainx", BoardProgId);
        }
      }
      // The value is the path of the Capabilities key written above, relative to
      // HKEY_CURRENT_USER.
      using (var ra = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
        ra.SetValue(AppName, @"Software\TelriRa\Capabilities");
    }

    static void RegisterUninstall()
    {
      // A per-user uninstall entry keyed by the app name, so rerunning setup overwrites the same
      // entry instead of adding another.
      const string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppName;
      using (var u = Registry.CurrentUser.CreateSubKey(key)) {
        u.SetValue("DisplayName", DisplayName);
        u.SetValue("DisplayVersion", Version);
        u.SetValue("Publisher", Publisher);
        u.SetValue("DisplayIcon", ExePath + ",0");
        u.SetValue("InstallLocation", InstallDir);
        // Both uninstall commands run the installed executable itself with --uninstall; the quiet
        // form adds /S.
        u.SetValue("UninstallString", "\"" + ExePath + "\" --uninstall");
        u.SetValue("QuietUninstallString", "\"" + ExePath + "\" --uninstall /S");
        // NoModify and NoRepair set to 1 leave only the uninstall action for this entry.
        u.SetValue("NoModify", 1, RegistryValueKind.DWord);
        u.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // Size in kilobytes of the executable alone, e.g. 5,242,880 bytes gives 5120;
        // FileInfo.Length throws if the file is missing.
        u.SetValue("EstimatedSize", (int)(new FileInfo(ExePath).Length / 1024), RegistryValueKind.DWord);
        u.SetValue("URLInfoAbout", "mailto:info@vendor.example");
        u.SetValue("HelpLink", "mailto:support@vendor.example");
      }
    }

    public static void Launch()
    {
      // Starts the installed executable through the shell with the install folder as working
      // directory; a failure is ignored and the caller is not told.
      try { Process.Start(new ProcessStartInfo(ExePath) { UseShellExecute = true, WorkingDirectory = InstallDir }); }
      catch (Exception) { /* best effort */ }
    }

    /// <summary>
    /// True when the executable exists at the install path, whether or not the registry entries do.
    /// </summary>
    public static bool AlreadyInstalled { get { return File.Exists(ExePath); } }
    public static string Name { get { return DisplayName; } }
    /// <summary>
    /// Drops the last version part: "1.0.0" has its last dot at index 3, so Substring(0, 3) gives
    /// "1.0".
    /// </summary>
    public static string ShortVersion { get { return Version.Substring(0, Version.LastIndexOf('.')); } }

    /// <summary>
    /// Used only for the association-changed notice at the end of Install.
    /// </summary>
    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);
  }
}
