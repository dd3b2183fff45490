using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace ValvoTo;

/// <summary>
/// The licence agreement: accepted once, remembered by a marker file, readable again from the
/// tray. Only the user's Accept writes the marker.
/// </summary>
internal static class Eula
{
    private static string MarkerPath => Path.Combine(ConfigService.ConfigDir, "eula-accepted");

    private static Window? _review;

    /// <summary>True when the agreement was accepted before or is accepted now.</summary>
    public static bool EnsureAccepted()
    {
        if (File.Exists(MarkerPath)) return true;
        // Closing the window leaves DialogResult null, which counts as Decline.
        if (Build(review: false).ShowDialog() != true) return false;
        try
        {
            Directory.CreateDirectory(ConfigService.ConfigDir);
            File.WriteAllText(MarkerPath, DateTime.Now.ToString("o"));
        }
        catch (Exception e)
        {
            // The user did accept; a marker that can't be written only means being asked again.
            ConfigService.Log($"EULA marker not written: {e.Message}");
        }
        return true;
    }

    /// <summary>
    /// Modeless, because ShowDialog would disable the Dock and the menu bar (windows of the same
    /// thread) while the text is open.
    /// </summary>
    public static void ShowForReview()
    {
        if (_review is not null) { _review.Activate(); return; }
        _review = Build(review: true);
        _review.Closed += (_, _) => _review = null;
        _review.Show();
    }

    private static Window Build(bool review)
    {
        string text;
        using (var stream = typeof(Eula).Assembly.GetManifestResourceStream("ValvoTo.Eula.txt")!)
        using (var reader = new StreamReader(stream))
            text = reader.ReadToEnd();

        var window = new Window
        {
            Title = "ValvoTo Licence Agreement",
            Width = 560,
            Height = 440,
            MinWidth = 320,
            MinHeight = 240,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12, 0, 12, 12),
        };
        Button AddButton(string label)
        {
            var button = new Button { Content = label, MinWidth = 88, Margin = new Thickness(8, 0, 0, 0) };
            buttons.Children.Add(button);
            return button;
        }
        if (review)
        {
            AddButton("Close").Click += (_, _) => window.Close();
        }
        else
        {
            // Under ShowDialog, setting DialogResult closes the window; a cancel button (and Esc)
            // sets it to false by itself.
            AddButton("Accept").Click += (_, _) => window.DialogResult = true;
            AddButton("Decline").IsCancel = true;
        }

        var body = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(12),
            Padding = new Thickness(6),
        };

        var layout = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        layout.Children.Add(buttons);
        layout.Children.Add(body);
        window.Content = layout;
        return window;
    }
}
