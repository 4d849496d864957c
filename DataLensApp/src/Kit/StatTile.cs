/*
 * Builds a stat card with a header row (colored icon box and dim title), the value in large bold
 * text, and an optional footnote, inside a card tinted with the same color.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace DataLens.App.Kit;

/// <summary>The big number up top.</summary>
public sealed class StatTile
{
    public static Border Make(string title, string value, string glyph, Color c, string? footnote = null)
    {
        // Child 1 of the header row is the title, centered vertically against the 30-pixel icon
        // box.
        var head = Ui.H(10, Ui.IconBox(glyph, c, 30), Ui.Dim(title, 12, wrap: TextWrapping.NoWrap));
        ((FrameworkElement)head.Children[1]).VerticalAlignment = VerticalAlignment.Center;
        // Without a footnote, a zero-height border stands in, so the stack always has three
        // children.
        return Ui.Card(
            Ui.V(8,
                head,
                Ui.Text(value, 30, bold: true, wrap: TextWrapping.NoWrap),
                footnote is null ? new Border { Height = 0 } : (FrameworkElement)Ui.Dim(footnote, 11, wrap: TextWrapping.NoWrap)),
            16, c);
    }
}
