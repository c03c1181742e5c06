/*
 * Renders WPF elements into bitmaps and checks validation errors across the logical tree. ToPng
 * captures an element at its current RenderSize and encodes it as PNG. RenderToBitmap can first
 * force a layout pass at a requested size before rendering. IsValid and GetFirstError both recurse
 * through logical children, and GetFirstError calls IsValid to choose which child to descend into.
 */
namespace CommonWindows.Extensions {
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Net.Http.Headers;
    using System.IO;

    public static class UIElementExtensions {
        /// <summary>
        /// The returned stream's Position is at the end after Save, so a caller must rewind it
        /// before reading the PNG bytes.
        /// </summary>
        public static MemoryStream ToPng( this UIElement element) {
            // RenderSize comes from the last layout pass, and the casts truncate fractions: 100.7
            // x 50.2 becomes a 100 x 50 pixel bitmap.
            var size = element.RenderSize;
            var target = new RenderTargetBitmap(
                (int)size.Width,
                (int)size.Height,
                96,  // this will render at 96 DPI
                96,
                System.Windows.Media.PixelFormats.Default);
            target.Render(element); //Pilkorulys, bet geriau taip nurodyt ir nedot...

            BitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(target));
            MemoryStream ms = new MemoryStream();
            encoder.Save(ms);

            return ms;
        }

        public static bool IsValid(this DependencyObject obj) {
            // The dependency object is valid if it has no errors and all of its children (that are dependency objects) are error-free.
            return !Validation.GetHasError(obj) && System.Linq.Enumerable.All(System.Linq.Enumerable.OfType<DependencyObject>(System.Windows.LogicalTreeHelper.GetChildren(obj)), IsValid);
        }
        /// <summary>
        /// Reports the element's own first error before any child's error. Otherwise it descends
        /// into the first child that IsValid rejects, and returns null when the whole subtree is
        /// valid.
        /// </summary>
        public static string GetFirstError(this DependencyObject obj)
        {
            if (System.Windows.Controls.Validation.GetHasError(obj))
                return System.Linq.Enumerable.First(System.Windows.Controls.Validation.GetErrors(obj)).ErrorContent.ToString();
            var invalidChild = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<DependencyObject>(System.Windows.LogicalTreeHelper.GetChildren(obj)), o => !o.IsValid());
            return invalidChild == null ? null : invalidChild.GetFirstError();
        }


        /// <summary>
        /// Defaults to forcing layout, so an element that has not been laid out still gets a size.
        /// </summary>
        public static BitmapSource RenderToBitmap( this UIElement element, Size size ){
            return RenderToBitmap(element, size, true);
        }

        public static BitmapSource RenderToBitmap( this UIElement element, Size size, bool adjustToSize ){
            // Measure, Arrange at the origin and UpdateLayout give the element the requested size
            // before it is drawn. With false, the element's existing layout is rendered into a
            // bitmap of the requested pixel size.
            if ( adjustToSize ){
                element.Measure(size);
                element.Arrange(new Rect(size));
                element.UpdateLayout();
            }

            var renderEngine = new RenderTargetBitmap( (int)size.Width, (int)size.Height, 96, 96,  System.Windows.Media.PixelFormats.Default);
            renderEngine.Render(element);

            return renderEngine;
        }
    }
}
