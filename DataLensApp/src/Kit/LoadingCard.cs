/*
 * Builds a self-animating loading card whose motion is tied to its load lifecycle. Loaded starts
 * an opacity pulse on the icon and a 500 ms timer that refreshes the optional live line on every
 * tick. Every third tick, the timer also advances the highlighted step and the elapsed-seconds
 * text, and Unloaded stops both the timer and the pulse. Step progress is driven by time, not by
 * real work: it stops on the last step and stays there.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI;

namespace DataLens.App.Kit;

/// <summary>Loading card for multi-second operations: a pulsing icon, steps marching along with an indeterminate bar,
/// elapsed seconds, an optional live status line and a note on why it takes a moment.</summary>
public static class LoadingCard
{
    public static UIElement Make(string title, string glyph, string why, string[] steps, Func<string>? live = null)
    {
        var ic = Ui.Icon(glyph, 40, T.Cyan);
        // Forever with AutoReverse swings the 900 ms fade from 0.35 to 1 and back, one full cycle
        // every 1.8 s.
        var pulse = new Storyboard { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true };
        var anim = new DoubleAnimation { From = 0.35, To = 1, Duration = TimeSpan.FromMilliseconds(900), EasingFunction = new SineEase() };
        Storyboard.SetTarget(anim, ic); Storyboard.SetTargetProperty(anim, "Opacity");
        pulse.Children.Add(anim);
        var bar = new ProgressBar { IsIndeterminate = true, Height = 4 };
        var rows = new List<(FontIcon ic, TextBlock t)>();
        var elapsed = Ui.Dim("0 s");
        var stepList = Ui.V(9);
        foreach (var s in steps)
        {
            var icon = Ui.Icon(G.Clock, 13, Color.FromArgb(90, 255, 255, 255)); var t = Ui.Text(s, 12.5, false, T.W(0.45));
            rows.Add((icon, t)); stepList.Children.Add(Ui.H(10, new Border { Width = 18, Child = icon }, t));
        }
        var liveText = Ui.Text("", 12.5, true, T.B(T.Cyan)); liveText.Visibility = live is null ? Visibility.Collapsed : Visibility.Visible;
        var header = Ui.H(16, ic, Ui.V(2, Ui.Text(title, 17, true), elapsed));
        ((FrameworkElement)header.Children[0]).VerticalAlignment = VerticalAlignment.Center;
        var card = Ui.Card(Ui.V(16,
            header,
            bar, stepList, liveText,
            Ui.Dim(why, 11.5, Microsoft.UI.Xaml.TextWrapping.Wrap)), accent: T.Cyan);
        DispatcherTimer? timer = null;
        // Step is the index of the current row and ticks counts timer ticks; both outlive a single
        // Loaded, so a reload resumes the march instead of restarting it.
        int step = 0; int ticks = 0;
        // Taken when the card is built, so the elapsed time also counts any delay before the card
        // loads.
        var start = DateTime.Now;
        card.Loaded += (_, _) =>
        {
            void Apply()
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    var (icon, t) = rows[i];
                    // Rows before step are done, the row at step is in progress, and later rows
                    // are pending.
                    if (i < step) { icon.Glyph = G.Check; icon.Foreground = T.B(T.Green); t.Foreground = T.W(0.8); }
                    else if (i == step) { icon.Glyph = G.Refresh; icon.Foreground = T.B(T.Cyan); t.Foreground = T.B(Microsoft.UI.Colors.White); }
                    else { icon.Glyph = G.Clock; icon.Foreground = T.W(0.35); t.Foreground = T.W(0.45); }
                }
            }
            Apply(); pulse.Begin();
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += (_, _) =>
            {
                ticks++;
                // Read every 0.5 s; an exception from the callback is swallowed and the previous
                // text stays.
                if (live is not null) { try { liveText.Text = live(); } catch { } }
                if (ticks % 3 != 0) { return; }
                // With three steps, step moves 0→1 at 1.5 s and 1→2 at 3 s, then stays on the last
                // row.
                if (step < rows.Count - 1) { step++; }
                Apply();
                elapsed.Text = $"{(int)(DateTime.Now - start).TotalSeconds} s so far";
            };
            timer.Start();
        };
        card.Unloaded += (_, _) => { timer?.Stop(); pulse.Stop(); };
        return card;
    }
}
