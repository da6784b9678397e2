using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Calvilix.Calc.Wpf;

// The little modal dialogs the options and programming commands need - a pick-one list and a
// plain message - built in code rather than as .xaml because they have nothing to design.
internal static class PickWindow
{
    private static Window Make(Window? owner, string title, bool topmost)
    {
        var w = new Window
        {
            Title = title,
            WindowStyle = WindowStyle.ToolWindow,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = owner != null && owner.IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            ShowInTaskbar = false,
            Topmost = topmost,
            // Caps the height so a long list scrolls and the button stays on screen.
            MaxHeight = SystemParameters.WorkArea.Height * 0.9,
        };
        if (owner != null && owner.IsVisible)
        {
            w.Owner = owner;
        }
        return w;
    }

    // A list of choices; a click or Enter takes the highlighted one; Esc, Cancel or closing
    // the window cancels. Returns the chosen index, or -1.
    public static int Choose(Window? owner, string title, string[] items, bool topmost)
    {
        Window w = Make(owner, title, topmost);
        // Stays -1 unless a click or Enter sets it before the window closes.
        int result = -1;

        var list = new ListBox
        {
            FontSize = 18,
            MinWidth = 380,
            MaxHeight = SystemParameters.WorkArea.Height * 0.75,
            BorderThickness = new Thickness(0),
        };
        foreach (string it in items)
        {
            list.Items.Add(new ListBoxItem { Content = it, Padding = new Thickness(10, 8, 10, 8) });
        }
        // Takes whatever is selected when the button comes up; with nothing selected the click
        // does nothing.
        list.MouseLeftButtonUp += (_, e) =>
        {
            if (list.SelectedIndex >= 0)
            {
                result = list.SelectedIndex;
                w.Close();
            }
        };
        list.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter && list.SelectedIndex >= 0)
            {
                result = list.SelectedIndex;
                w.Close();
            }
        };

        // IsCancel makes Esc press this button.
        var cancel = new Button { Content = "Cancel", FontSize = 16, Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true };
        cancel.Click += (_, e) => w.Close();

        var panel = new DockPanel();
        // Cancel is added first so the list, as the last child, fills the rest of the panel.
        DockPanel.SetDock(cancel, Dock.Bottom);
        panel.Children.Add(cancel);
        panel.Children.Add(list);
        w.Content = panel;

        // Blocks until the window closes, so result is read only after a choice or cancel.
        w.ShowDialog();
        return result;
    }

    public static void Message(Window? owner, string title, string text, bool topmost)
    {
        Window w = Make(owner, title, topmost);

        // Both default and cancel, so Enter and Esc each dismiss the message.
        var ok = new Button { Content = "OK", FontSize = 16, Padding = new Thickness(20, 6, 20, 6), Margin = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, IsCancel = true };
        ok.Click += (_, e) => w.Close();

        var panel = new DockPanel { Margin = new Thickness(16, 12, 16, 4) };
        DockPanel.SetDock(ok, Dock.Bottom);
        panel.Children.Add(ok);
        // The width cap makes long text wrap instead of widening the size-to-content window.
        panel.Children.Add(new TextBlock { Text = text, FontSize = 15, TextWrapping = TextWrapping.Wrap, MaxWidth = 720 });
        w.Content = panel;

        w.ShowDialog();
    }
}
