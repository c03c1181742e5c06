// Stand-in for NGettext.Wpf's Gettext markup extension ({wpf:Gettext Text} in XAML): gives the text
// through Translation._ (the served NGettext catalog) and sets it again on its element when the culture changes.
using System;
using System.Windows;
using System.Windows.Markup;

namespace NGettext.Wpf
{
    [MarkupExtensionReturnType(typeof(string))]
    public class GettextExtension : MarkupExtension
    {
        public GettextExtension(string msgId)
        {
            MsgId = msgId;
        }

        [ConstructorArgument("msgId")]
        public string MsgId { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var localizer = Translation.Localizer;
            if (localizer != null && serviceProvider?.GetService(typeof(IProvideValueTarget)) is IProvideValueTarget { TargetObject: DependencyObject target, TargetProperty: DependencyProperty property })
            {
                // the element is held weakly; the handler leaves when its element is gone
                var element = new WeakReference<DependencyObject>(target);
                EventHandler changed = null;
                changed = (s, e) =>
                {
                    if (element.TryGetTarget(out var t))
                        t.Dispatcher.Invoke(() => t.SetValue(property, Translation._(MsgId)));
                    else
                        localizer.CultureTracker.CultureChanged -= changed;
                };
                localizer.CultureTracker.CultureChanged += changed;
            }
            return Translation._(MsgId);
        }
    }
}
