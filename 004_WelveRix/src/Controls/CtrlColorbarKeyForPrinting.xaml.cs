/*
 * Draws a colour-scale key for printing and renders it to a PNG stream. Min, Max, Mean and the two
 * quarter marks are plain properties that raise no change notifications. For that reason SetValues
 * computes the marks, rebuilds the colour bitmap and then resets DataContext so that the labels
 * rebind. MemoryStreamPng captures the laid-out root grid as an image.
 */
using CommonLib.HelperCode;
using MapLib;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelveRix.Controls
{
    /// <summary>
    /// Interaction logic for CtrlColorbarKeyForPrinting.xaml
    /// </summary>
    public partial class CtrlColorbarKeyForPrinting : UserControl
    {
        public CtrlColorbarKeyForPrinting()
        {
            InitializeComponent();
            // The placeholder range is 0 to 1 with evenly spaced marks, so the key shows a scale
            // before any values are set.
            this.Min = 0.0;
            this.Quarter1= 0.25;
            this.Quarter3 = 0.75;
            this.Max = 1.0;
            this.Mean = 0.5;

            createScale();

            // The control binds to its own properties.
            DataContext = this;
        }

        public void SetValues(double min, double max)
        {
            this.Min = min;
            this.Max = max;
            // The marks are linear blends of the ends, rounded to 0.001. For example, min 100 and
            // max 104 give Mean 102, Quarter1 75 + 26 = 101 and Quarter3 25 + 78 = 103.
            this.Mean = ((min + max) / 2).RoundToNearest(0.001);
            this.Quarter1 = ((0.75 * min) + (0.25 * max)).RoundToNearest(0.001);
            this.Quarter3 = ((0.25 * min) + (0.75 * max)).RoundToNearest(0.001);

            createScale();

            // Assigning the same object again would not refresh bindings, so clearing DataContext
            // first forces every label to reread the unnotified properties.
            DataContext = null;
            DataContext = this;
        }

        public void SetValues(double min, double max,ContinuousColorTables continuousColorTables)
        {
            this.Min = min;
            this.Max = max;
            this.Mean = ((min + max) / 2).RoundToNearest(0.001);
            this.Quarter1 = ((0.75 * min) + (0.25 * max)).RoundToNearest(0.001);
            this.Quarter3 = ((0.25 * min) + (0.75 * max)).RoundToNearest(0.001);

            // The bitmap here comes only from the given table, so Min and Max affect the labels
            // but not the colours.
            createScale( continuousColorTables);

            DataContext = null;
            DataContext = this;
        }

        private void createScale()
        {
            // The bitmap is graded between the current Min and Max, so those must be set before
            // this call.
            ColorBarImage = new GradedColorScale(Min, Max).createBitmap();
        }

        private void createScale(ContinuousColorTables continuousColorTables)
        {
            ColorBarImage = continuousColorTables.createBitmap();
        }

        public MemoryStream MemoryStreamPng
        {
            get
            {
                // The size comes from the last layout, so the control must already be measured and
                // arranged. Fractional sizes are truncated to whole pixels, and at 96 dpi one
                // pixel equals one device-independent unit.
                Size size = RootGrid.RenderSize;
                var renderTargetBitmap = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, PixelFormats.Default);
                renderTargetBitmap.Render(RootGrid);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                MemoryStream memStream = new MemoryStream();
                encoder.Save(memStream);
                // After Save the stream is positioned at its end, so the caller must rewind it
                // before reading and owns its disposal.
                return memStream;
            }
        }
        public static readonly DependencyProperty ShowTitleProperty =
            DependencyProperty.Register("ShowTitle", typeof(bool), typeof(CtrlColorbarKeyForPrinting), new UIPropertyMetadata(true));
        public bool ShowTitle
        {
            get { return (bool)GetValue(ShowTitleProperty); }
            set { SetValue(ShowTitleProperty, value); }
        }

        public double Min { get; set; }
        public double Mean { get; set; }
        public double Max { get; set; }
        public double Quarter1 { get; set; }
        public double Quarter3 { get; set; }
        /// <summary>
        /// The quarter marks are hidden unless a caller sets this to Visible.
        /// </summary>
        public static readonly DependencyProperty ShowQuartersProperty =
            DependencyProperty.Register("ShowQuarters", typeof(Visibility), typeof(CtrlColorbarKeyForPrinting), new PropertyMetadata(Visibility.Collapsed));
        public Visibility ShowQuarters
        {
            get { return (Visibility)GetValue(ShowQuartersProperty); }
            set { SetValue(ShowQuartersProperty, value); }
        }
        public static readonly DependencyProperty ColorBarImageProperty =
            DependencyProperty.Register("ColorBarImage", typeof(WriteableBitmap), typeof(CtrlColorbarKeyForPrinting));
        public WriteableBitmap ColorBarImage
        {
            get { return (WriteableBitmap)GetValue(ColorBarImageProperty); }
            set { SetValue(ColorBarImageProperty, value); }
        }
    }
}
