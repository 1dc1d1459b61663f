/*
 * Defines five chart kinds: bar, line, area, scatter and pie.
 */
using EasyDB.App.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace EasyDB.App.Controls;

public enum ChartKind
{
    Bar,
    Line,
    Area,
    Scatter,
    Pie
}
