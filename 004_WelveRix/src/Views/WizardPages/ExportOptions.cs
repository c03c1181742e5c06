/*
 * Picks the options panel for an export format in the export wizard. Formats that support
 * reprojection all share one template. Other formats use the template keyed by their own type, or
 * an empty template when none exists.
 */
using ImportExportLib;
using System.Windows;
using System.Windows.Controls;

namespace WelveRix.Views.WizardPages
{
    public class ExportOptions : DataTemplateSelector
    {
        public static ExportOptions TemplateSelector = new ExportOptions();

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item == null)
                return null;

            // The container is cast without a check, so it must be a FrameworkElement, or the cast
            // throws.
            var el = (FrameworkElement)container;
            var key = new DataTemplateKey(item.GetType());

            // fall back to type if it's a less concrete type
            if (item is IExportWithReprojection) // MUST COME FIRST
                return (DataTemplate)el.FindResource("IExportWithReprojection");

            // Subclasses of these exporters reuse the base type's template instead of looking up a
            // key for their own type.
            if (item is FieldLevelII_QuareNo_TMX_Export)
                key = new DataTemplateKey(typeof(FieldLevelII_QuareNo_TMX_Export));
            if (item is RCD_Curve_Export)
                key = new DataTemplateKey(typeof(RCD_Curve_Export));
            if (item is Shapefile_Prescription_Export)
                key = new DataTemplateKey(typeof(Shapefile_Prescription_Export));
            if (item is KML_Export)
                key = new DataTemplateKey(typeof(KML_Export));

            //fallback to no-options template
            return (DataTemplate)el.TryFindResource(key) ?? new DataTemplate();
        }
    }
}
