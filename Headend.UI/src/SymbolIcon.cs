/*
 * Draws a library symbol's strokes, looked up by SymbolKey, as a line icon. The strokes' combined
 * bounds are scaled uniformly into the control with a 2-pixel margin, centered, with y flipped so
 * symbol y points up. It repaints when the key or the app theme changes, drawing white on dark and
 * black otherwise.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Headend.Core.Plans;
using System;
using System.Linq;


namespace Headend.UI.Controls;

/// <summary>A library symbol's own strokes, scaled to fit a small grid cell; follows app light/dark.</summary>
public sealed class SymbolIcon : Control
{
    public static readonly StyledProperty<string> SymbolKeyProperty =
        AvaloniaProperty.Register<SymbolIcon, string>(nameof(SymbolKey), "");
    static SymbolIcon() => AffectsRender<SymbolIcon>(SymbolKeyProperty);
    public SymbolIcon() => ActualThemeVariantChanged += delegate { InvalidateVisual(); };
    public string SymbolKey { get => GetValue(SymbolKeyProperty); set => SetValue(SymbolKeyProperty, value); }

    public override void Render(DrawingContext ctx)
    {
        // An unknown key draws nothing.
        if (Symbols.Get(SymbolKey) is not { } def) return;
        var points = def.Strokes.SelectMany(s => s.pts).ToList();
        double minX = points.Min(p => p.X), maxX = points.Max(p => p.X), minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
        // Flat extents count as .01, so a purely horizontal or vertical symbol does not divide by
        // zero.
        double scale = Math.Min((Bounds.Width - 4) / Math.Max(.01, maxX - minX), (Bounds.Height - 4) / Math.Max(.01, maxY - minY));
        Point Screen(Pt p) => new(2 + (p.X - minX) * scale + (Bounds.Width - 4 - (maxX - minX) * scale) / 2,
                                  2 + (maxY - p.Y) * scale + (Bounds.Height - 4 - (maxY - minY) * scale) / 2);
        var ink = ActualThemeVariant == ThemeVariant.Dark ? Brushes.White : Brushes.Black;
        var pen = new Pen(ink, 1.2);
        foreach (var (pts, closed, fill) in def.Strokes)
        {
            // Strokes with fewer than two points are skipped.
            if (pts.Count < 2) continue;
            var g = new StreamGeometry();
            using (var gc = g.Open()) { gc.BeginFigure(Screen(pts[0]), fill); foreach (var p in pts.Skip(1)) gc.LineTo(Screen(p)); gc.EndFigure(closed); }
            ctx.DrawGeometry(fill ? ink : null, pen, g);
        }
    }
}
