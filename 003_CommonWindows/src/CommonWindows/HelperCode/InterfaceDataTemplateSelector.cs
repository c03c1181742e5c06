/*
 * Chooses a DataTemplate for an item by looking up implicit templates keyed by type. The lookup
 * tries the exact runtime type first, then its interfaces, then its base classes. SelectTemplate
 * takes its resource lookup from the container, or from the application when the container is not
 * a FrameworkElement. The first template found wins. Null items get no template, and the static
 * Instance lets XAML share one selector.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CommonWindows.HelperCode {
    public class InterfaceDataTemplateSelector : DataTemplateSelector {
        private delegate object ResourceFinder(object key);
        public static InterfaceDataTemplateSelector Instance { get; } = new InterfaceDataTemplateSelector();

        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            if (item == null) {
                return null;
            }

            var resourceFinder = getResourceFinder(container);
            return tryGetDataTemplateRecursively(item.GetType(), resourceFinder);
        }

        private static ResourceFinder getResourceFinder(DependencyObject container) {
            // Looking up through the container lets templates defined in enclosing element
            // resources be found, not only application-level ones.
            if (container is FrameworkElement frameworkElement) {
                return frameworkElement.TryFindResource;
            } else {
                return Application.Current.TryFindResource;
            }
        }

        /// <summary>
        /// For B : A where A implements I, the order is B, then I (GetInterfaces on B includes
        /// inherited interfaces), then A and its own interfaces again.
        /// </summary>
        private static DataTemplate tryGetDataTemplateRecursively(Type type, ResourceFinder resourceFinder) {
            return tryGetDataTemplateFromType(type, resourceFinder)
                ?? tryGetDataTemplateFromInterfacesRecursively(type, resourceFinder)
                ?? tryGetDataTemplateFromSuperTypeRecursively(type, resourceFinder);
        }

        private static DataTemplate tryGetDataTemplateFromType(Type type, ResourceFinder tryFindResource) {
            // Any exception during lookup is swallowed and treated as no template for this type.
            try {
                // Skipping object keeps a template keyed on object from matching everything. The
                // recursion still ends because object's BaseType is null.
                if (type == typeof(object)) {
                    return null;
                }

                var key = new DataTemplateKey(type);
                var dataTemplate = tryFindResource(key) as DataTemplate;

                if (dataTemplate != null) {
                    // A sealed template cannot be modified, so DataType is only assigned while the
                    // template is unsealed.
                    if (!dataTemplate.IsSealed) {
                        dataTemplate.DataType = type;
                    }

                    return dataTemplate;
                }
            } catch (Exception) {
                //ignore
            }

            return null;
        }

        private static DataTemplate tryGetDataTemplateFromInterfacesRecursively(Type type, ResourceFinder resourceFinder) {
            // Each interface is searched recursively through its own interfaces. An interface has
            // no BaseType, so the base-class step stops there.
            foreach (var interfaceType in type.GetInterfaces()) {
                var interfaceDataTemplate = tryGetDataTemplateRecursively(interfaceType, resourceFinder);

                if (interfaceDataTemplate != null) {
                    return interfaceDataTemplate;
                }
            }
            return null;
        }

        private static DataTemplate tryGetDataTemplateFromSuperTypeRecursively(Type type, ResourceFinder resourceFinder) {
            if (type.BaseType != null) {
                return tryGetDataTemplateRecursively(type.BaseType, resourceFinder);
            }

            return null;
        }
    }
}
