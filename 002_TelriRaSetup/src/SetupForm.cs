/*
 * Shows the setup window: a fixed-size dialog of absolutely placed controls that collects three
 * options and drives Program's install, pin and launch calls. The action button has two roles,
 * tracked by the installed flag: the first successful click installs on a background task while
 * the controls are disabled, then pins and relabels the button Launch; the next click starts the
 * app and closes the window. A failed install shows the error and re-enables only the action and
 * Close buttons.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace TelriRa.Setup
{
  internal sealed class SetupForm : Form
  {
    static readonly Color Navy = Color.FromArgb(11, 45, 76);
    static readonly Color Blue = Color.FromArgb(0, 174, 239);
    static readonly Color Gray = Color.FromArgb(91, 107, 123);
    readonly CheckBox desktop, openWith, pin;
    readonly Button action, close;
    readonly ProgressBar progress;
    readonly Label status;
    /// <summary>
    /// False until Install has completed without error; from then on the action button launches
    /// instead of installing.
    /// </summary>
    bool installed;

    public SetupForm()
    {
      Text = Program.Name + " Setup";
      // The window icon is taken from the setup executable's own file.
      Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      BackColor = Color.White;
      // Pixel geometry, scaled with the screen DPI.
      AutoScaleMode = AutoScaleMode.Dpi;
      AutoScaleDimensions = new SizeF(96, 96);
      ClientSize = new Size(560, 500);
      Font = new Font("Segoe UI", 10f);

      var logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(155, 20, 250, 70) };
      using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
        logo.Image = Image.FromStream(s);
      Controls.Add(logo);

      Controls.Add(Centered(Program.Name + " v" + Program.ShortVersion, 104, 34, new Font("Segoe UI", 16f, FontStyle.Bold), Navy));
      Controls.Add(Centered("Interactive whiteboard", 142, 26, Font, Blue));
      Controls.Add(Centered("For Promethean ActivPanel AP7 and interactive touch displays", 168, 24, new Font("Segoe UI", 9f), Gray));

      // Every option starts ticked, including “Pin to the taskbar”.
      desktop = Option("Desktop shortcut",                                 212);
      openWith = Option("Add to \"Open with\" for PDF and TelriRa files", 244);
      pin      = Option("Pin to the taskbar",                              276);

      Controls.Add(Centered("Installs to:  %LOCALAPPDATA%\\Programs\\TelriRa", 312, 22, new Font("Segoe UI", 8.5f), Gray));

      progress = new ProgressBar { Bounds = new Rectangle(40, 346, 480, 10), Style = ProgressBarStyle.Marquee, Visible = false };
      Controls.Add(progress);
      // The 52-pixel height fits two text lines, the status plus a hint or error message.
      status = Centered("", 362, 52, Font, Navy);
      Controls.Add(status);

      // The label is chosen once, from whether the app's executable already exists when the window
      // opens.
      action = new Button
      {
        Text = Program.AlreadyInstalled ? "Update" : "Install",
        Bounds = new Rectangle(120, 422, 260, 46),
        BackColor = Blue, ForeColor = Color.White,
        FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 12f, FontStyle.Bold)
      };
      action.FlatAppearance.BorderSize = 0;
      action.Click += OnAction;
      Controls.Add(action);
      close = new Button
      {
        Text = "Close", Bounds = new Rectangle(394, 430, 146, 32),
        FlatStyle = FlatStyle.Flat, ForeColor = Navy
      };
      close.Click += (s, e) => Close();
      Controls.Add(close);
      // While Close is disabled (mid-install), the title-bar close box and Alt+F4 are refused too.
      FormClosing += (s, e) => { if (!close.Enabled) e.Cancel = true; };
      // Pressing Enter clicks the action button.
      AcceptButton = action;
    }

    Label Centered(string text, int y, int h, Font font, Color color)
    {
      // Labels span x 10 to 550 of the 560-pixel client width, a 10-pixel margin on each side, so
      // centered text sits in the middle of the window.
      return new Label { Text = text, Bounds = new Rectangle(10, y, 540, h),
        TextAlign = ContentAlignment.MiddleCenter, Font = font, ForeColor = color };
    }

    CheckBox Option(string text, int y)
    {
      var cb = new CheckBox
      {
        Text = text, Checked = true,
        Bounds = new Rectangle(40, y, 490, 28), ForeColor = Navy
      };
      Controls.Add(cb);
      return cb;
    }

    async void OnAction(object sender, EventArgs e)
    {
      if (installed) { Program.Launch(); Close(); return; }

      action.Enabled = close.Enabled = desktop.Enabled = openWith.Enabled = pin.Enabled = false;
      progress.Visible = true;
      status.Text = "Installing…";
      // The checkbox values are read here on the UI thread, because the install lambda runs on a
      // pool thread where WinForms controls must not be touched.
      bool wantDesktop = desktop.Checked, wantOpenWith = openWith.Checked;

      // Written by the background lambda and read after the await, once execution is back on the
      // UI thread.
      string error = null;
      await System.Threading.Tasks.Task.Run(() =>
      {
        // Pinning is passed as false here and done after the await on the UI thread, where its
        // result can be shown.
        try { Program.Install(wantDesktop, wantOpenWith, false); }
        catch (Exception ex) { error = ex.Message; }
      });

      progress.Visible = false;
      close.Enabled = true;
      if (error != null)
      {
        status.ForeColor = Color.FromArgb(229, 57, 53);
        status.Text = "Installation failed\n" + error;
        // Only the action and Close buttons come back; the checkboxes stay disabled, so a retry
        // uses the same choices.
        action.Enabled = true;
        return;
      }

      installed = true;
      status.Text = Program.Name + " is installed";
      // PinToTaskbar returns at once if the link already exists, and otherwise can hold this
      // thread for about a second while it polls.
      if (pin.Checked && !Program.PinToTaskbar())
        status.Text += "\nTo pin it: open it, then right-click its taskbar icon > Pin to taskbar.";
      action.Text = "Launch";
      action.Enabled = true;
      action.Focus();
    }
  }
}
