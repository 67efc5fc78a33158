// Stand-in for the LiveCharts and LiveCharts.Wpf packages: the series objects hold the values and
// brushes the program gives them; nothing draws a chart.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace LiveCharts
{
    public class SeriesCollection : ObservableCollection<object>
    {
    }

    public class ChartValues<T> : ObservableCollection<T>
    {
        public ChartValues()
        {
        }

        public ChartValues(IEnumerable<T> values) : base(values)
        {
        }
    }
}

namespace LiveCharts.Configurations
{
    // The program imports this namespace only; a namespace needs a type to exist in an assembly.
    internal static class NamespaceMarker
    {
    }
}

namespace LiveCharts.Wpf
{
    public class LineSeries
    {
        public string Name { get; set; } = "";
        public string Title { get; set; } = "";
        public IList? Values { get; set; }
        public double PointGeometrySize { get; set; }
        public double LineSmoothness { get; set; }
        public Brush? Stroke { get; set; }
        public Brush? Fill { get; set; }
    }
}
