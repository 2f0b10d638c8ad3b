// Stand-in for the Sparrow toolkit's WPF chart (Sparrow.Chart). No package registry serves it and a
// chart is a renderer, so this is a plain replacement with only what MainWindow_EFM.xaml uses: a
// chart holding its axes and a LineSeries that draws its points as one line scaled to its size.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://sparrowtoolkit.codeplex.com/wpf", "Sparrow.Chart")]

namespace Sparrow.Chart
{
    public class LinearXAxis { }

    public class LinearYAxis { }

    /// <summary>
    /// The series are the chart's children, so each fills the chart and takes its DataContext.
    /// </summary>
    public class SparrowChart : Grid
    {
        public LinearXAxis XAxis { get; set; }
        public LinearYAxis YAxis { get; set; }
    }

    public class LineSeries : FrameworkElement
    {
        public static readonly DependencyProperty PointsSourceProperty = DependencyProperty.Register(
            "PointsSource", typeof(IEnumerable), typeof(LineSeries),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnPointsSourceChanged));

        public IEnumerable PointsSource
        {
            get { return (IEnumerable)GetValue(PointsSourceProperty); }
            set { SetValue(PointsSourceProperty, value); }
        }

        /// <summary>
        /// Names of the point properties that give X and Y.
        /// </summary>
        public string XPath { get; set; }
        public string YPath { get; set; }

        private static void OnPointsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            LineSeries series = (LineSeries)d;
            INotifyCollectionChanged oldPoints = e.OldValue as INotifyCollectionChanged;
            if (oldPoints != null)
                oldPoints.CollectionChanged -= series.PointsChanged;
            INotifyCollectionChanged newPoints = e.NewValue as INotifyCollectionChanged;
            if (newPoints != null)
                newPoints.CollectionChanged += series.PointsChanged;
        }

        private void PointsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (PointsSource == null)
                return;
            List<Point> points = PointsSource.Cast<object>()
                .Select(item => new Point(Value(item, XPath), Value(item, YPath))).ToList();
            if (points.Count < 2)
                return;

            double minX = points.Min(p => p.X), spanX = points.Max(p => p.X) - minX;
            double minY = points.Min(p => p.Y), spanY = points.Max(p => p.Y) - minY;
            Func<Point, Point> scale = p => new Point(
                spanX > 0 ? (p.X - minX) / spanX * ActualWidth : 0,
                ActualHeight - (spanY > 0 ? (p.Y - minY) / spanY * ActualHeight : ActualHeight / 2));

            StreamGeometry line = new StreamGeometry();
            using (StreamGeometryContext context = line.Open())
            {
                context.BeginFigure(scale(points[0]), false, false);
                context.PolyLineTo(points.Skip(1).Select(scale).ToList(), true, false);
            }
            drawingContext.DrawGeometry(null, new Pen(Brushes.Blue, 1), line);
        }

        private static double Value(object item, string path)
        {
            return Convert.ToDouble(item.GetType().GetProperty(path).GetValue(item, null));
        }
    }
}
