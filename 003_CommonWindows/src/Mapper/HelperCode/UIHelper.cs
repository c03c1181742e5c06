/*
 * Extension helpers for walking WPF's visual and logical trees. Upward searches find an ancestor
 * by type or name, while downward searches return the first match depth-first or lazily yield
 * every match. GetParentObject is the single upward step behind TryFindParent: a content element's
 * content parent, else its visual parent, else its logical parent. Most downward searches use only
 * VisualTreeHelper, so they see templated parts only after templates are applied. FindChildren and
 * FindLogicalChild also cover logical children. Refresh and ShowToolTip are small dispatcher and
 * tooltip helpers.
 */
using System;
using System.Collections.Generic;
using System. IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using NGettext.Wpf;
using System.Windows.Input;
using System.Windows.Threading;

namespace Mapper.HelperCode;

public static class UIHelper
{
    /// <summary>
    /// Climbs one parent per recursive call until it finds a T or reaches the root. The starting
    /// element itself is never tested.
    /// </summary>
    public static T TryFindParent<T>(this DependencyObject child) where T : DependencyObject
    {
        var parentObject = child.GetParentObject();

        if (null == parentObject) return null;

        if (parentObject is T) return parentObject as T;
        else return parentObject.TryFindParent<T>();
    }

    public static DependencyObject GetParentObject(this DependencyObject child)
    {
        if (child == null) return null;

        // Content elements such as a Run are not Visuals, and VisualTreeHelper.GetParent throws
        // for them. They are resolved through ContentOperations and then
        // FrameworkContentElement.Parent.
        if (child is ContentElement)
        {
            var parent = ContentOperations.GetParent((ContentElement)child);
            if (parent != null)
            {
                return parent;
            }

            else
            {
                var fce = child as FrameworkContentElement;
                return fce != null ? fce.Parent : null;
            }
        }

        var dependencyObject = VisualTreeHelper.GetParent(child);
        if (dependencyObject != null)
        {
            return dependencyObject;
        }
        // Used only when the element has no visual parent.
        return LogicalTreeHelper.GetParent(child);
    }

    public static T GetLogicalParent<T>(this DependencyObject p_oElement) where T : DependencyObject
    {
        var element = p_oElement;
        var type = typeof(T);
        // The do-while skips the start element. A match is an exact type or a subclass, so
        // GetLogicalParent<Control> stops at a Button. It returns null at the logical root.
        do
        {
            element = LogicalTreeHelper.GetParent(element);
        }
        while (element != null && element.GetType() != type && !element.GetType().IsSubclassOf(type));
        return element as T;
    }

    /// <summary>
    /// Preorder, depth-first: each child is tested before its subtree, and the first match in tree
    /// order wins.
    /// </summary>
    public static childItem FindVisualChild<childItem>(this DependencyObject obj)
        where childItem : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
        {
            var child = VisualTreeHelper.GetChild(obj, i);

            if (child != null && child is childItem)
                return (childItem)child;
            else
            {
                var childOfChild = child.FindVisualChild<childItem>();

                if (childOfChild != null)
                    return childOfChild;
            }
        }

        return null;
    }

    public static IEnumerable<T> FindChildren<T>(this DependencyObject parent, Func<T, bool> predicate) where T : DependencyObject
    {
        var queue = new List<DependencyObject>();
        // Objects that are neither Visual nor Visual3D skip VisualTreeHelper, which would throw
        // for them.
        if (parent is Visual || parent is System.Windows.Media.Media3D.Visual3D)
        {
            for (int i = 0, count = VisualTreeHelper.GetChildrenCount(parent); i < count; i++)
                queue.Add(VisualTreeHelper.GetChild(parent, i));
        }
        // Logical children are added only if they are not already among the visual children.
        // OfType drops plain objects such as strings.
        foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
            if (!queue.Contains(child))
                queue.Add(child);

        // Evaluated lazily: each child is yielded before its descendants, and subtrees are walked
        // only as far as the caller enumerates.
        foreach (var child in queue)
        {
            if (child is T && predicate((T)child))
                yield return (T)child;
            foreach (var descendant in child.FindChildren<T>(predicate))
                yield return descendant;
        }
    }

    public static T FindChild<T>(this DependencyObject parent, string childName) where T : DependencyObject
    {
        if (parent == null) return null;

        T foundChild = null;

        int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childrenCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            // A child that is not a T is searched into. A T whose Name differs is also searched
            // into, in the branch below.
            if (child as T == null)
            {
                foundChild = FindChild<T>(child, childName);
                if (foundChild != null)
                    break;
            }
            else if (!string.IsNullOrEmpty(childName))
            {
                var frameworkElement = child as FrameworkElement;
                if (frameworkElement != null && frameworkElement.Name == childName)
                {
                    foundChild = (T)child;
                    break;
                }
                else
                {
                    // recursively drill down the tree
                    foundChild = FindChild<T>(child, childName);
                    if (foundChild != null) break;
                }
            }
            else
            {
                // With no name given, the first T found anywhere in depth-first order is returned.
                foundChild = (T)child;
                break;
            }
        }
        return foundChild;
    }

    public static T FindChild<T>(this DependencyObject parent) where T : DependencyObject
    {
        // Same walk as the named overload, returning the first T in depth-first order.
        if (parent == null) return null;

        T foundChild = null;

        int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childrenCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child as T == null)
            {
                foundChild = FindChild<T>(child);
                if (foundChild != null)
                    break;
            }
            else
            {
                foundChild = (T)child;
                break;
            }
        }
        return foundChild;
    }

    public static T FindLogicalChild<T>(DependencyObject parent, string childName) where T : DependencyObject
    {
        if (parent == null) return null;

        T foundChild = null;

        // Unlike the visual FindChild, a T whose Name differs is skipped together with its whole
        // subtree, because of the continue.
        foreach (var loopChild in LogicalTreeHelper.GetChildren(parent))
        {
            var child = loopChild as T;
            if (child == null)
            {
                DependencyObject depObj = loopChild as DependencyObject;
                // Logical children can be plain objects such as strings, and those are skipped.
                if (depObj == null) continue;

                foundChild = FindLogicalChild<T>(depObj, childName);

                if (foundChild != null)
                    break;
            }
            else if (!string.IsNullOrEmpty(childName))
            {
                var frameworkElement = loopChild as FrameworkElement;
                if (frameworkElement == null || frameworkElement.Name != childName) continue;
                foundChild = (T)loopChild;
                break;
            }
            else
            {
                foundChild = (T)loopChild;
                break;
            }
        }
        return foundChild;
    }

    public static T GetVisualChild<T>(this Visual parent) where T : Visual
    {
        // Returns null when no Visual of type T exists below the parent.
        T child = default(T);

        int numVisuals = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < numVisuals; i++)
        {
            Visual v = (Visual)VisualTreeHelper.GetChild(parent, i);
            child = v as T;
            if (child == null)
            {
                child = GetVisualChild<T>(v);
            }
            if (child != null)
            {
                break;
            }
        }
        return child;
    }

    public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject depObj) where T : DependencyObject
    {
        if (depObj != null)
        {
            // The child count is read again on every loop, and each matching child is yielded
            // before its own descendants.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                if (child != null && child is T)
                {
                    yield return (T)child;
                }

                foreach (T childOfChild in FindVisualChildren<T>(child))
                {
                    yield return childOfChild;
                }
            }
        }
    }

    public static List<GeometryDrawing> FindDrawingGroupGeometryDrawings(DrawingGroup drawingGroup)
    {
        var geomDrawings = new List<GeometryDrawing>();
        // A null group yields an empty list. Only the exact types DrawingGroup and GeometryDrawing
        // are handled, so other drawings such as ImageDrawing are dropped.
        if (drawingGroup != null)
        {
            foreach (var innerDrawing in drawingGroup.Children)
            {
                if (innerDrawing.GetType() == typeof(DrawingGroup))
                {
                    geomDrawings.AddRange(FindDrawingGroupGeometryDrawings((DrawingGroup)innerDrawing));
                }
                else if (innerDrawing.GetType() == typeof(GeometryDrawing))
                {
                    geomDrawings.Add((GeometryDrawing)innerDrawing);
                }
            }
        }
        return geomDrawings;
    }

    public static IEnumerable<Control> GetControls(this DependencyObject parent)
    {
        // Builds the full list eagerly, in preorder. The parent itself is never included.
        var list = new List<Control>();
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            var control = child as Control;
            if (control != null)
                list.Add(control);

            list.AddRange(child.GetControls());
        }

        return list;
    }

    public static void Refresh(this DependencyObject obj)
    {
        // Invoke blocks until the dispatcher has run all queued work of higher priority than
        // ApplicationIdle, including layout and render. Pending UI changes are therefore applied
        // before this returns, and the empty delegate only marks the point in the queue.
        obj.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)delegate { });
    }

    public static T FindAncestor<T>(DependencyObject current)
        where T : DependencyObject
    {
        // Starts at the parent, so current is never returned. The named overload below tests
        // current first.
        current = VisualTreeHelper.GetParent(current);

        while (current != null)
        {
            if (current is T)
            {
                return (T)current;
            }
            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    public static T FindAncestor<T>(DependencyObject current, string parentName)
       where T : DependencyObject
    {
        while (current != null)
        {
            // With a name, both the type and the Name must match. With an empty name, the first T
            // wins, and that can be current itself.
            if (!string.IsNullOrEmpty(parentName))
            {
                var frameworkElement = current as FrameworkElement;
                if (current is T && frameworkElement != null && frameworkElement.Name == parentName)
                {
                    return (T)current;
                }
            }
            else if (current is T)
            {
                return (T)current;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    public static void ShowToolTip(object sender, int closeAfterMS = 3000)
    {
        var frameworkElement = sender as FrameworkElement;

        // Assumes sender is a FrameworkElement.
        var toolTip = frameworkElement.ToolTip;
        // A string tooltip is replaced in place by a ToolTip object so that IsOpen can be set. The
        // replacement stays on the element for later calls.
        if (toolTip is string h) frameworkElement.ToolTip = toolTip = new ToolTip { Content = h };
        var toolTipTyped = toolTip as ToolTip;
        if (toolTipTyped != null)
        {
            toolTipTyped.IsOpen = true;
            MouseEventHandler onMouseLeave = null;
            var closeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(closeAfterMS) };
            // The handler is declared null first so the lambda can refer to itself and unsubscribe
            // after closing the tooltip on the first mouse leave or when the timeout elapses.
            onMouseLeave = (sender2, e) => { closeTimer.Stop(); toolTipTyped.IsOpen = false; frameworkElement.MouseLeave -= onMouseLeave; };
            closeTimer.Tick += (sender3, e3) => onMouseLeave(sender3, null);
            frameworkElement.MouseLeave += onMouseLeave;
            closeTimer.Start();
        }
    }
}
