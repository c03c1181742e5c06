/*
 * Sorts shortcut entries into three static lists by type, and the page's grids read them through a
 * DataContext set to the page itself. Show records a page view and opens the hosting ChildWindow.
 * Any mouse-down in that window, or the close button, closes it. ContainerWindow must be set
 * before Show or closing, since both dereference it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommonLib;
using CommonLib.HelperCode;
using Xceed.Wpf.Toolkit;

namespace WelveRix.Views.Windows
{
	public class ShortcutInfo
	{
		public ButtonShortcutType Type { get; set; }
		public string Name { get; set; }
		public string Shortcut { get; set; }

		public ShortcutInfo(ButtonShortcutType type, string name, string shortcut)
		{
			Type = type;
			Name = name;
			Shortcut = shortcut;
		}
	}

	public partial class ShortcutInfoPage_Vellezo : UserControl
	{
		/// <summary>
		/// Registered with no default value, so ContainerWindow stays null until a caller assigns
		/// it.
		/// </summary>
		public static readonly DependencyProperty ContainerWindowProperty = DependencyProperty.Register(nameof(ContainerWindow),
			typeof(ChildWindow), typeof(ShortcutInfoPage_Vellezo));

		public static List<ShortcutInfo> GlobalShortcut { get; set; } = new List<ShortcutInfo>();

		public static List<ShortcutInfo> WizardShortcut { get; set; } = new List<ShortcutInfo>();

		public static List<ShortcutInfo> MapperShortcut { get; set; } = new List<ShortcutInfo>();

		public ShortcutInfoPage_Vellezo()
		{
			InitializeComponent();
			DataContext = this;
		}

		public static void setShortcuts(List<ShortcutInfo> shortcuts)
		{
			// Clearing first makes each call replace the previous set instead of appending to it.
			clear();
			// Uses the default string comparer, so "Ctrl+A" lands before "Ctrl+B". Entries of any
			// other type are dropped.
			shortcuts = shortcuts.OrderBy(s => s.Shortcut).ToList();
			foreach (ShortcutInfo shortcut in shortcuts)
			{
				if (shortcut.Type == ButtonShortcutType.Global) GlobalShortcut.Add(shortcut);
				else if (shortcut.Type == ButtonShortcutType.Wizard) WizardShortcut.Add(shortcut);
				else if (shortcut.Type == ButtonShortcutType.Mapper) MapperShortcut.Add(shortcut);
			}
		}

		public static void clear()
		{
			GlobalShortcut.Clear();
			WizardShortcut.Clear();
			MapperShortcut.Clear();
		}

		public void Show()
		{
			Telemetry.Obsolete_TrackPageView("ShortcutInfo");
			// Removing before adding keeps exactly one handler attached across repeated Show
			// calls.
			ContainerWindow.MouseDown -= new MouseButtonEventHandler(outsideMouseClickForExit);
			ContainerWindow.MouseDown += new MouseButtonEventHandler(outsideMouseClickForExit);
			ContainerWindow.Show();
		}

		/// <summary>
		/// Passes nulls because the close handler ignores its arguments.
		/// </summary>
		private void outsideMouseClickForExit(object sender, MouseButtonEventArgs e) => buttonCloseShortcutInfoWindow_Click(null, null);

		public ChildWindow ContainerWindow
		{
			get { return (ChildWindow)GetValue(ContainerWindowProperty); }
			set { SetValue(ContainerWindowProperty, value); }
		}

		private void buttonCloseShortcutInfoWindow_Click(object sender, RoutedEventArgs e) => ContainerWindow.Close();
	}
}
