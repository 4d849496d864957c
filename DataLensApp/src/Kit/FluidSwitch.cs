using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace DataLens.App.Kit;

/// <summary>An on/off pill whose knob glides across and whose colour fades in, in about 400 ms.</summary>
public sealed class FluidSwitch : Grid
{
    const double Track = 46, Knob = 20, Inset = 3, Travel = Track - Knob - 2 * Inset;

    readonly Border _fill;
    readonly CompositeTransform _knob;
    Storyboard? _sb;
    bool _on;

    /// <summary>Raised when the user flips the switch, with the new state; not raised by Set.</summary>
    public event Action<bool>? Toggled;

    public FluidSwitch(bool on, Color color, string name)
    {
        Width = Track;
        Height = Knob + 2 * Inset;
        AutomationProperties.SetName(this, name);
        Children.Add(new Border { CornerRadius = new CornerRadius(Height / 2), Background = T.W(0.12), BorderBrush = T.W(0.18), BorderThickness = new Thickness(1) });
        _fill = new Border { CornerRadius = new CornerRadius(Height / 2), Background = T.Grad(color, T.Alpha(color, 0.7)) };
        Children.Add(_fill);
        var knob = new Ellipse { Width = Knob, Height = Knob, Fill = T.B(Colors.White), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(Inset, 0, 0, 0) };
        _knob = Fx.Xf(knob);
        Children.Add(knob);
        Set(on, false);
        Tapped += (_, _) => Flip();
    }

    public void Flip()
    {
        Set(!_on, true);
        Toggled?.Invoke(_on);
    }

    public void Set(bool on, bool animate)
    {
        _on = on;
        // Read before stopping, so a flip in mid-glide starts from where the knob is now.
        double fill = _fill.Opacity, x = _knob.TranslateX;
        _sb?.Stop();
        _fill.Opacity = on ? 1 : 0;
        _knob.TranslateX = on ? Travel : 0;
        if (!animate) return;
        _sb = new Storyboard();
        _sb.Children.Add(Fx.A(_fill, "Opacity", fill, _fill.Opacity, 400));
        _sb.Children.Add(Fx.A(_knob, "TranslateX", x, _knob.TranslateX, 400, 0, Fx.Pop));
        _sb.Begin();
    }
}
