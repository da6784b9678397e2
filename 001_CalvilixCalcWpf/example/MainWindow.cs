// The library's example: a page that docks a CalculatorPanel, hands it the keyboard and shows
// what →Board sends. It builds anywhere; WPF runs it on Windows only.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Calvilix.Calc.Wpf.Example;

public sealed class MainWindow : Window
{
    [STAThread]
    public static void Main() => new Application().Run(new MainWindow());

    public MainWindow()
    {
        Title = "Calvilix calculator example";
        Width = 900;
        Height = 760;
        var board = new TextBox { IsReadOnly = true, AcceptsReturn = true, FontSize = 18, Margin = new Thickness(12) };
        var page = new Grid();
        page.Children.Add(board);
        Content = page;

        var panel = new CalculatorPanel(this)
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12),
        };
        panel.SendToBoard += text => board.AppendText(text + "\n");
        page.Children.Add(panel);

        // The page owns the keyboard: keys the calculator does not take stay with the page.
        PreviewKeyDown += (_, e) => e.Handled = panel.IsVisible && panel.HandleKey(e.Key);
        PreviewTextInput += (_, e) => e.Handled = panel.IsVisible && panel.HandleText(e.Text);
    }
}
