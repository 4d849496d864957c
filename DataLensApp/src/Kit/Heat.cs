/*
 * Builds a weekday-by-hour heatmap from per-slot byte totals. Each of the 7 rows gets a day label
 * in column 0 and 24 cells whose cyan opacity grows with that slot's share of the busiest slot.
 * Below the rows, an auto-height row of hour labels spans the cell columns. The input must be
 * non-empty and hold a cell for every weekday 0–6 and hour 0–23, or Max or First throws; weekday 0
 * is labelled Mon.
 */
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DataLens.Core.Data;
using Windows.UI;

namespace DataLens.App.Kit;

/// <summary>Activity heatmap (Weekday × Hour): 7×24 grid of rounded cells lit by volume, hour labels.</summary>
public static class Heat
{
    public static UIElement Build(List<HeatCell> cells)
    {
        // The floor of 1 keeps the division below finite when every slot is zero.
        double max = Math.Max(cells.Max(c => c.Bytes), 1);
        string[] wdays = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];
        var grid = new Grid { RowSpacing = 3, ColumnSpacing = 3 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        for (int h = 0; h < 24; h++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int d = 0; d < 7; d++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            var lbl = Ui.Dim(wdays[d], 10, TextWrapping.NoWrap);
            Grid.SetRow(lbl, d); grid.Children.Add(lbl);
            for (int h = 0; h < 24; h++)
            {
                var cell = cells.First(c => c.Weekday == d && c.Hour == h);
                double f = cell.Bytes / max;
                // The square root lifts quiet slots: a slot at a quarter of the peak gets alpha
                // 0.15 + 0.85 × 0.5 = 0.575 instead of 0.36, and zero slots get the flat
                // background.
                var cellEl = new Border { CornerRadius = new CornerRadius(4), Background = f <= 0 ? T.W(0.05) : T.B(T.Alpha(T.Cyan, 0.15 + 0.85 * Math.Sqrt(f))) };
                ToolTipService.SetToolTip(cellEl, $"{wdays[d]} {h:00}:00  {Fmt.Bytes(cell.Bytes)}");
                Grid.SetRow(cellEl, d); Grid.SetColumn(cellEl, h + 1);
                grid.Children.Add(cellEl);
            }
        }
        // hour strip under the grid (00/06/12/18)
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var strip = new Grid();
        // Row 7 is the auto row added just above, under the seven day rows.
        Grid.SetRow(strip, 7); Grid.SetColumn(strip, 1); Grid.SetColumnSpan(strip, 24);
        foreach (int h in new[] { 0, 6, 12, 18 })
        {
            var l = Ui.Dim($"{h:00}:00", 10, TextWrapping.NoWrap);
            l.HorizontalAlignment = HorizontalAlignment.Left;
            l.Margin = new Thickness(0);
            strip.Children.Add(l);
        }
        // one equal column per label
        strip.ColumnDefinitions.Clear();
        // All four labels first share the strip's single cell; these loops add four equal columns
        // and move label i into column i, so each label sits at the left of a six-hour quarter.
        for (int i = 0; i < 4; i++) strip.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < 4; i++) Grid.SetColumn((FrameworkElement)strip.Children[i], i);
        grid.Children.Add(strip);
        return grid;
    }
}
