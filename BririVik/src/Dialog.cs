/*
 * Builds a modal WPF window at run time: the wrapped text sits above a right-aligned row with one
 * button per label, and Show returns once the window closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace BririVik;

/// <summary>A message with buttons labelled as the caller wants, which MessageBox can't do.</summary>
public static class Dialog
{
    /// <summary>The label of the button clicked, or "" when the window was closed.</summary>
    public static string Show(string title, string text, params string[] buttons)
    {
        var clicked = "";
        var window = new Window { Title = title, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
                                  WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // The window is owned only by a main window that is already showing, so it can centre over
        // that window; otherwise it stands alone.
        if (Application.Current?.MainWindow is { IsVisible: true } owner) window.Owner = owner;
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var label in buttons)
        {
            var b = new Button { Content = label, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
            // Each handler closes over its own label, so the clicked button's label comes back.
            // Closing by the title bar leaves "", and so does a call with no buttons. Two buttons
            // with the same label can't be told apart.
            b.Click += (_, _) => { clicked = label; window.Close(); };
            row.Children.Add(b);
        }
        var body = new StackPanel { Margin = new Thickness(16), MaxWidth = 460 };
        body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
        body.Children.Add(row);
        window.Content = body;
        window.ShowDialog();
        return clicked;
    }
}
