// Stand-in for OxyPlot.Wpf (not served): PlotView, a plain WPF control that shows a PlotModel of the
// served OxyPlot.Core. It attaches itself to the model as its view, updates the model when asked,
// and draws it with a small WPF render context. It has no mouse interaction (no pan, zoom or tracker
// by mouse); a tracker shown by code is drawn as its text at its point.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, onModelChanged));

        private PlotModel _attachedModel;
        private TrackerHitResult _tracker;

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public PlotModel ActualModel => _attachedModel;

        Model IView.ActualModel => _attachedModel;

        public IController ActualController => null;

        public OxyRect ClientArea => new OxyRect(0, 0, ActualWidth, ActualHeight);

        private static void onModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (PlotView)d;
            if (view._attachedModel != null)
                ((IPlotModel)view._attachedModel).AttachPlotView(null);
            view._attachedModel = (PlotModel)e.NewValue;
            view._tracker = null;
            if (view._attachedModel != null)
                ((IPlotModel)view._attachedModel).AttachPlotView(view);
            view.InvalidatePlot(true);
        }

        public void InvalidatePlot(bool updateData = true)
        {
            var model = _attachedModel;
            if (model != null)
            {
                lock (model.SyncRoot)
                {
                    ((IPlotModel)model).Update(updateData);
                }
            }
            if (Dispatcher.CheckAccess())
                InvalidateVisual();
            else
                Dispatcher.BeginInvoke(new Action(InvalidateVisual));
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var area = new Rect(0, 0, ActualWidth, ActualHeight);
            var model = _attachedModel;
            var background = model != null && model.Background.IsVisible() ? WpfRenderContext.ToBrush(model.Background) : Brushes.Transparent;
            // a filled background keeps the whole control hit-testable for its mouse events
            drawingContext.DrawRectangle(background, null, area);
            if (model == null || area.Width <= 0 || area.Height <= 0)
                return;

            var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var context = new WpfRenderContext(drawingContext, pixelsPerDip);
            lock (model.SyncRoot)
            {
                ((IPlotModel)model).Render(context, new OxyRect(0, 0, area.Width, area.Height));
            }

            var tracker = _tracker;
            if (tracker != null && !string.IsNullOrEmpty(tracker.Text))
            {
                context.DrawText(tracker.Position, tracker.Text, OxyColors.Black, null, 12, 400, 0,
                    OxyPlot.HorizontalAlignment.Left, OxyPlot.VerticalAlignment.Bottom, null);
            }
        }

        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
            _tracker = trackerHitResult;
            InvalidateVisual();
        }

        public void HideTracker()
        {
            _tracker = null;
            InvalidateVisual();
        }

        public void SetClipboardText(string text)
        {
            Clipboard.SetText(text);
        }

        public void SetCursorType(CursorType cursorType)
        {
        }

        public void ShowZoomRectangle(OxyRect rectangle)
        {
        }

        public void HideZoomRectangle()
        {
        }
    }
}
