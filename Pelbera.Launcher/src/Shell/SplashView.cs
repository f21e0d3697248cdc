using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Pelbera.Launcher.Shell;

/// <summary>The cover shown while the launcher starts: a loading phrase that changes every few
/// seconds and a status line below it.</summary>
public class SplashView : UserControl
{
    private readonly TextBlock _phrase = new() { FontSize = 22, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _status = new() { FontSize = 13, Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };

    public SplashView()
    {
        // The same dark as the web view's background, so the hand-over doesn't flash.
        Background = new SolidColorBrush(Color.FromRgb(17, 17, 17));
        Content = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { _phrase, _status } };
    }

    public void Start(IReadOnlyList<string> phrases)
    {
        if (phrases.Count == 0) return;
        var next = 0;
        _phrase.Text = phrases[0];
        _timer.Tick += (_, _) => _phrase.Text = phrases[++next % phrases.Count];
        _timer.Start();
    }

    public void SetStatus(string text) => _status.Text = text;

    public void Dismiss()
    {
        _timer.Stop();
        Visibility = Visibility.Collapsed;
    }
}
