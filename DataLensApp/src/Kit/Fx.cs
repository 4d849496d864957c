/*
 * Gives code-built UI its motion pieces: Xf attaches a centred CompositeTransform whose properties
 * callers animate, and A builds a DoubleAnimation bound to a target and property name, for the
 * caller to add to a Storyboard and begin. The easings are shared static instances passed to A.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace DataLens.App.Kit;

/// <summary>Motion for code-built UI: a transform to animate, one-line animations and the easings they share.</summary>
public static class Fx
{
    /// <summary>Slow drifts that ease in and out.</summary>
    public static readonly EasingFunctionBase Soft = new SineEase { EasingMode = EasingMode.EaseInOut };
    public static readonly EasingFunctionBase Out = new CubicEase { EasingMode = EasingMode.EaseOut };
    public static readonly EasingFunctionBase In = new CubicEase { EasingMode = EasingMode.EaseIn };
    /// <summary>Overshoots a little before settling.</summary>
    public static readonly EasingFunctionBase Pop = new BackEase { Amplitude = .7, EasingMode = EasingMode.EaseOut };

    public static CompositeTransform Xf(UIElement e)
    {
        var t = new CompositeTransform();
        // Centring the origin makes scale and rotation pivot on the middle of the element.
        e.RenderTransformOrigin = new Windows.Foundation.Point(.5, .5);
        e.RenderTransform = t;
        return t;
    }

    public static DoubleAnimation A(DependencyObject target, string prop, double from, double to,
                                    double ms, double beginMs = 0,
                                    EasingFunctionBase? ease = null)
    {
        // A null ease means linear motion, and beginMs delays the start after the Storyboard
        // begins.
        var a = new DoubleAnimation { From = from, To = to, Duration = TimeSpan.FromMilliseconds(ms), BeginTime = TimeSpan.FromMilliseconds(beginMs), EasingFunction = ease };
        Storyboard.SetTarget(a, target);
        // The property name is resolved on the target, such as "TranslateX" on a transform
        // returned by Xf.
        Storyboard.SetTargetProperty(a, prop);
        return a;
    }
}
