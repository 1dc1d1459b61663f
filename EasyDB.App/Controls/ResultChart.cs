/*
 * Draws a query result as a pie, bar, line, area or scatter chart on an Avalonia control. Render
 * paints a theme-dependent background and parses the Y columns of up to 2000 rows as
 * invariant-culture finite doubles. It then lays out a legend along the bottom and branches. Pie
 * charts sum positive values per X label into a ring, while the other kinds map values onto a plot
 * rectangle with gridlines and sampled X labels. NumericColumns samples rows to offer candidate Y
 * columns, and setting the properties does not by itself trigger a redraw.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using EasyDB.Core.Model;

namespace EasyDB.App.Controls;

public sealed class ResultChart : Control
{
    public QueryResult? Result { get; set; }
    public int XColumn { get; set; }
    /// <summary>
    /// Column indexes to plot; a column's position in this list picks its series colour and its bar
    /// offset.
    /// </summary>
    public IReadOnlyList<int> YColumns { get; set; } = [];
    public ChartKind Kind { get; set; }
    /// <summary>
    /// Colours repeat cyclically, so the seventh series or slice reuses the first colour.
    /// </summary>
    private static readonly IBrush[] Colors = [Brushes.DodgerBlue, Brushes.DarkOrange, Brushes.MediumSeaGreen, Brushes.MediumPurple, Brushes.Crimson, Brushes.Teal];

    /// <summary>
    /// A column qualifies when at least one of the first 50 rows has a non-null value and every
    /// such value parses as a finite double. For example, "1e3" passes, while "NaN" and "1,5" fail,
    /// and an all-null column is excluded.
    /// </summary>
    public static IReadOnlyList<ColumnMeta> NumericColumns(QueryResult result) => result.Columns.Where(c =>
    {
        var d = result.Rows.Take(50).Select(r => r.Values.ElementAtOrDefault(c.Index)).Where(v => v is not null).ToArray();
        return d.Length > 0 && d.All(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && double.IsFinite(n));
    }).ToList();

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var dark = ActualThemeVariant == ThemeVariant.Dark;
        IBrush bg = dark ? new SolidColorBrush(Color.Parse("#202020")) : Brushes.White;
        var ink = dark ? Brushes.White : Brushes.Black;
        context.DrawRectangle(bg, null, new Rect(Bounds.Size));
        var result = Result;
        if (result is null || YColumns.Count == 0) { Text("Choose numeric Y columns to draw a chart.", 24, 24); return; }
        var rows = result.Rows.Take(2000).ToArray();
        // Each point keeps its original row index, so skipped unparsable values leave gaps instead
        // of shifting the series left against the X labels.
        var seriesAll = YColumns.Select((column, series) => rows.Select((r, i) => new { Column = column, Series = series, Index = i, X = r.Values.ElementAtOrDefault(XColumn) ?? "NULL", Y = double.TryParse(r.Values.ElementAtOrDefault(column), NumberStyles.Float, CultureInfo.InvariantCulture, out var y) && double.IsFinite(y) ? (double?)y : null }).Where(p => p.Y is not null).ToArray()).ToArray();
        var all = seriesAll.SelectMany(x => x).ToArray();
        if (all.Length == 0) { Text("The selected columns have no numeric values.", 24, 24); return; }
        // Pie slices ignore which Y column a value came from: positive values of every series are
        // summed per X label, and zero or negative values are dropped.
        var pieSeries = all.Where(p => p.Y > 0).GroupBy(p => p.X).Select(g => new { Name = g.Key, Value = g.Sum(p => p.Y!.Value) }).ToArray();
        var names = Kind == ChartKind.Pie ? pieSeries.Select(s => s.Name).ToArray() : YColumns.Select(ColumnHeader).ToArray();
        // Legend slots are 160 wide. For example, width 500 gives 452/160 = 2 columns, and 15
        // names show 12 items plus a "3 more" entry, needing ceil(13/2) = 7 rows of 24.
        int columns = Math.Max(1, (int)((Bounds.Width - 48) / 160)), legendItems = Math.Min(names.Length, 12), legendRows = (int)Math.Ceiling((double)(legendItems + (names.Length > 12 ? 1 : 0)) / columns);
        double bottom = Bounds.Height - legendRows * 24;
        for (int i = 0; i < legendItems; i++) { var name = names[i]; context.DrawRectangle(Colors[i % Colors.Length], null, new Rect(24 + i % columns * 160, bottom + i / columns * 24, 10, 10)); Text(name.Length > 20 ? name[..20] + "…" : name, 40 + i % columns * 160, bottom + i / columns * 24 - 3); }
        // The overflow entry takes slot 12, the slot right after the last shown item.
        if (names.Length > 12) Text($"{names.Length - 12} more", 24 + 12 % columns * 160, bottom + 12 / columns * 24 - 3);

        if (Kind == ChartKind.Pie)
        {
            var sum = pieSeries.Sum(p => p.Value);
            if (sum <= 0) { Text("Pie charts need positive values.", 24, 24); return; }
            // The radius fits both the width and the height left above the legend, with at least 1
            // kept for tiny controls.
            var radius = Math.Max(1, Math.Min(Bounds.Width, Bounds.Height - legendRows * 24 - 56) / 2 - 24);
            var center = new Point(Bounds.Width / 2, (Bounds.Height - legendRows * 24 - 16) / 2);
            // Slices start at the top and run clockwise, because screen Y grows downward.
            double start = -Math.PI / 2;
            for (int i = 0; i < pieSeries.Length; i++)
            {
                var sweep = pieSeries[i].Value / sum * Math.PI * 2;
                // A slice covering the whole circle is drawn as an ellipse, because an arc whose
                // start and end points coincide would draw nothing.
                if (sweep >= Math.PI * 2 - 1e-5) context.DrawEllipse(Colors[i % Colors.Length], null, center, radius, radius);
                else
                {
                    var a = center + new Vector(Math.Cos(start) * radius, Math.Sin(start) * radius);
                    var b = center + new Vector(Math.Cos(start + sweep) * radius, Math.Sin(start + sweep) * radius);
                    // The large-arc flag must be set for slices wider than half the circle,
                    // otherwise the short arc would be drawn.
                    var geo = new StreamGeometry(); using (var ctx = geo.Open()) { ctx.BeginFigure(center, true); ctx.LineTo(a); ctx.ArcTo(b, new Size(radius, radius), 0, sweep > Math.PI, SweepDirection.Clockwise); ctx.EndFigure(true); }
                    context.DrawGeometry(Colors[i % Colors.Length], null, geo);
                }
                start += sweep;
            }
            // Covering the centre with the background colour turns the pie into a ring, and the
            // total is printed in the hole.
            context.DrawEllipse(bg, null, center, radius * .5, radius * .5);
            Text($"Total {sum:G5}", center.X - 45, center.Y - 8);
            return;
        }

        var plot = new Rect(76, 24, Math.Max(1, Bounds.Width - 100), Math.Max(1, Bounds.Height - 80 - legendRows * 24));
        // The range always includes zero so bars and areas have a baseline; when it collapses, for
        // example when all values are zero, it becomes 0 to 1.
        double min = Math.Min(0, all.Min(p => p.Y!.Value)), max = Math.Max(0, all.Max(p => p.Y!.Value));
        if (max == min) max = min + 1;
        double magnitude = Math.Max(Math.Abs(min), Math.Abs(max));
        // Maps min to plot.Bottom and max to plot.Top linearly. With min -10 and max 30, zero
        // lands a quarter of the height above the bottom.
        double Y(double v) => plot.Bottom - (v / magnitude - min / magnitude) / (max / magnitude - min / magnitude) * plot.Height;
        // Centres row i in its equal-width slot.
        double X(int i) => plot.X + (i + .5) * plot.Width / Math.Max(1, rows.Length);
        for (int i = 0; i <= 5; i++) { var v = min * (1 - i / 5.0) + max * i / 5.0; var y = Y(v); context.DrawLine(new Pen(dark ? Brushes.DimGray : Brushes.LightGray), new Point(plot.Left, y), new Point(plot.Right, y)); Text(v.ToString("G4", CultureInfo.CurrentCulture), 4, y - 8); }
        // At most about ten X labels are drawn; 2000 rows give a step of 200.
        int labelStep = Math.Max(1, (int)Math.Ceiling(rows.Length / 10.0));
        for (int i = 0; i < rows.Length; i += labelStep) { var label = rows[i].Values.ElementAtOrDefault(XColumn) ?? "NULL"; Text(label.Length > 12 ? label[..12] + "…" : label, X(i) - 22, plot.Bottom + 8, 10); }
        foreach (var points in seriesAll)
        {
            if (points.Length == 0) continue;
            var series = points[0].Series;
            var brush = Colors[series % Colors.Length];
            var line = new Pen(brush, 2);
            Point? previous = null;
            if (Kind == ChartKind.Area)
            {
                var g = new StreamGeometry(); using (var gc = g.Open())
                {
                    // The area polygon starts and ends on the zero baseline so the fill closes
                    // against it.
                    gc.BeginFigure(new Point(X(points[0].Index), Y(0)), true);
                    foreach (var p in points) gc.LineTo(new Point(X(p.Index), Y(p.Y!.Value)), true);
                    gc.LineTo(new Point(X(points[^1].Index), Y(0)), true); gc.EndFigure(true);
                }
                using (context.PushOpacity(.35)) context.DrawGeometry(brush, null, g);
            }
            // Area charts also reach the line branch, so their outline is drawn over the
            // translucent fill.
            foreach (var p in points)
            {
                var pt = new Point(X(p.Index), Y(p.Y!.Value));
                if (Kind == ChartKind.Bar)
                {
                    // Each row slot's 80 percent is shared between all Y columns, and each series
                    // is offset by its index.
                    var width = Math.Max(.5, plot.Width / Math.Max(1, rows.Length) / YColumns.Count * .8);
                    var x = pt.X - plot.Width / Math.Max(1, rows.Length) * .4 + series * width;
                    context.DrawRectangle(brush, null, new Rect(x, Math.Min(Y(0), pt.Y), width, Math.Max(.5, Math.Abs(pt.Y - Y(0)))));
                }
                else if (Kind == ChartKind.Scatter) context.DrawEllipse(brush, null, pt, 3, 3);
                else if (previous is { } prev) context.DrawLine(line, prev, pt);
                // Line segments join consecutive parsed points, so a skipped value is bridged by a
                // straight segment.
                previous = pt;
            }
        }

        void Text(string value, double x, double y, double size = 12) => context.DrawText(new FormattedText(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, size, ink), new Point(x, y));
        // Looks a column up by its Index field rather than its list position.
        string ColumnHeader(int index) => result!.Columns.First(c => c.Index == index).Name;
    }
}
