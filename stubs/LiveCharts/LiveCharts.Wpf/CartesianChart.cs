// Stand-in for the LiveCharts WPF controls (not served by the package registry): the chart,
// series and axis types that CMM-xCH's XAML uses. The chart draws each line series as a plain
// polyline between the axis limits.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    /// <summary>
    /// Step is only stored and never read, so no separator lines are drawn, unlike LiveCharts,
    /// which draws them on its axes.
    /// </summary>
    public class Separator : FrameworkElement
    {
        public static readonly DependencyProperty StepProperty = DependencyProperty.Register(nameof(Step), typeof(double), typeof(Separator), new PropertyMetadata(double.NaN));
        public double Step { get => (double)GetValue(StepProperty); set => SetValue(StepProperty, value); }
    }

    public class Axis : FrameworkElement
    {
        /// <summary>
        /// LabelFormatter, Unit and Separator are only stored here; this chart draws no axis line,
        /// labels or separators at all, unlike LiveCharts, which draws labelled axes.
        /// </summary>
        public static readonly DependencyProperty LabelFormatterProperty = DependencyProperty.Register(nameof(LabelFormatter), typeof(Func<double, string>), typeof(Axis));
        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(nameof(MaxValue), typeof(double), typeof(Axis), new PropertyMetadata(double.NaN, Redraw));
        public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(nameof(MinValue), typeof(double), typeof(Axis), new PropertyMetadata(double.NaN, Redraw));
        public static readonly DependencyProperty UnitProperty = DependencyProperty.Register(nameof(Unit), typeof(double), typeof(Axis), new PropertyMetadata(double.NaN));

        public Func<double, string> LabelFormatter { get => (Func<double, string>)GetValue(LabelFormatterProperty); set => SetValue(LabelFormatterProperty, value); }
        public double MaxValue { get => (double)GetValue(MaxValueProperty); set => SetValue(MaxValueProperty, value); }
        public double MinValue { get => (double)GetValue(MinValueProperty); set => SetValue(MinValueProperty, value); }
        public double Unit { get => (double)GetValue(UnitProperty); set => SetValue(UnitProperty, value); }
        public Separator Separator { get; set; } = new Separator();

        internal CartesianChart Chart;

        private static void Redraw(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Axis)d).Chart?.InvalidateVisual();
        }
    }

    public class LineSeries : FrameworkElement
    {
        public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(nameof(Values), typeof(IEnumerable), typeof(LineSeries), new PropertyMetadata(null, ValuesChanged));
        public static readonly DependencyProperty PointGeometryProperty = DependencyProperty.Register(nameof(PointGeometry), typeof(Geometry), typeof(LineSeries));
        /// <summary>
        /// LineSmoothness and PointGeometry are ignored, so segments are straight and no point
        /// markers appear, unlike LiveCharts, whose line series are curved and show points by
        /// default.
        /// </summary>
        public static readonly DependencyProperty LineSmoothnessProperty = DependencyProperty.Register(nameof(LineSmoothness), typeof(double), typeof(LineSeries));

        public IEnumerable Values { get => (IEnumerable)GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
        public Geometry PointGeometry { get => (Geometry)GetValue(PointGeometryProperty); set => SetValue(PointGeometryProperty, value); }
        public double LineSmoothness { get => (double)GetValue(LineSmoothnessProperty); set => SetValue(LineSmoothnessProperty, value); }

        internal CartesianChart Chart;

        private static void ValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var series = (LineSeries)d;
            if (e.NewValue is INotifyCollectionChanged values)
                values.CollectionChanged += (s, a) => series.Chart?.InvalidateVisual();
            series.Chart?.InvalidateVisual();
        }
    }

    public class CartesianChart : Control
    {
        public ObservableCollection<LineSeries> Series { get; } = new ObservableCollection<LineSeries>();
        public ObservableCollection<Axis> AxisX { get; } = new ObservableCollection<Axis>();
        public ObservableCollection<Axis> AxisY { get; } = new ObservableCollection<Axis>();
        /// <summary>
        /// DisableAnimations, Hoverable and DataTooltip have no effect in this stub, while
        /// LiveCharts animates changes and shows a tooltip on hover.
        /// </summary>
        public bool DisableAnimations { get; set; }
        public bool Hoverable { get; set; }
        public object DataTooltip { get; set; }

        public CartesianChart()
        {
            Series.CollectionChanged += Attach;
            AxisX.CollectionChanged += Attach;
            AxisY.CollectionChanged += Attach;
            // Bindings of the series and axes resolve against the chart's data context.
            DataContextChanged += (s, e) =>
            {
                foreach (var element in Series.Cast<FrameworkElement>().Concat(AxisX).Concat(AxisY))
                    element.DataContext = e.NewValue;
            };
        }

        private void Attach(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var item in e.NewItems ?? new object[0])
            {
                if (item is LineSeries series) series.Chart = this;
                if (item is Axis axis) axis.Chart = this;
                ((FrameworkElement)item).DataContext = DataContext;
            }
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            foreach (var series in Series)
            {
                var points = (series.Values ?? new object[0]).Cast<object>().Select(Map).ToList();
                if (points.Count < 2) continue;

                // Without fixed axis limits, each series gets its own range and stretches over the
                // whole chart, whereas LiveCharts fits one range to all series on an axis.
                double minX = Limit(AxisX, a => a.MinValue, points.Min(p => p.X));
                double maxX = Limit(AxisX, a => a.MaxValue, points.Max(p => p.X));
                double minY = Limit(AxisY, a => a.MinValue, points.Min(p => p.Y));
                double maxY = Limit(AxisY, a => a.MaxValue, points.Max(p => p.Y));
                double width = Math.Max(maxX - minX, double.Epsilon), height = Math.Max(maxY - minY, double.Epsilon);

                // Every series is drawn with the chart's Foreground at one pixel, whereas
                // LiveCharts gives each series its own stroke colour and fill.
                var pen = new Pen(Foreground ?? Brushes.Black, 1);
                for (int i = 1; i < points.Count; i++)
                {
                    drawingContext.DrawLine(pen,
                        new Point((points[i - 1].X - minX) / width * ActualWidth, ActualHeight - (points[i - 1].Y - minY) / height * ActualHeight),
                        new Point((points[i].X - minX) / width * ActualWidth, ActualHeight - (points[i].Y - minY) / height * ActualHeight));
                }
            }
        }

        private static double Limit(ObservableCollection<Axis> axes, Func<Axis, double> limit, double automatic)
        {
            var value = axes.Count > 0 ? limit(axes[0]) : double.NaN;
            return double.IsNaN(value) ? automatic : value;
        }

        /// <summary>
        /// Maps a point with the mapper registered through Charting.For.
        /// </summary>
        private static Point Map(object value)
        {
            var getMapper = typeof(Charting).GetMethod(nameof(Charting.GetMapper)).MakeGenericMethod(value.GetType());
            var mapper = getMapper.Invoke(null, null);
            if (mapper == null) return new Point(0, Convert.ToDouble(value));
            return new Point(Invoke(mapper, "XFunc", value), Invoke(mapper, "YFunc", value));
        }

        private static double Invoke(object mapper, string name, object value)
        {
            return (double)((Delegate)mapper.GetType().GetProperty(name).GetValue(mapper)).DynamicInvoke(value);
        }
    }
}
