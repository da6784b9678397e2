// Stand-in for the TelriRa whiteboard app: the real app is not part of this project. The
// installer embeds this exe as payload.exe and installs it as TelriRa.exe.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelriRa.Stub
{
  internal static class Program
  {
    [STAThread]
    static void Main()
    {
      Application.EnableVisualStyles();
      var form = new Form { Text = "TelriRa-Windows-Prime", ClientSize = new Size(480, 160) };
      form.Controls.Add(new Label
      {
        Text = "This program stands in for the TelriRa whiteboard app, which is not part of this project.",
        Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter
      });
      Application.Run(form);
    }
  }
}
