/*
 * Gives WPF windows a saved placement and property-change notification. On source initialization,
 * WindowBase first lets CacheUtil fill its cached members, then deserializes the stored JSON
 * WINDOWPLACEMENT and applies it through Win32 SetWindowPlacement if it passes the validity
 * checks. On Closing, it reads the live placement with GetWindowPlacement, serializes it into the
 * same cached property and hands the window to CacheUtil.CacheValues. NotifyableWindow adds
 * INotifyPropertyChanged-style helpers that forward to the interface's extension methods.
 */
using CommonLib;
using CommonLib.HelperCode;
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Xml.Serialization;

namespace CommonWindows.HelperCode {
	public class WindowBase : Window, ICacheable {
		[DllImport("user32.dll")]
		static extern bool GetWindowPlacement(IntPtr hWnd, out WINDOWPLACEMENT lpwndpl);
		[DllImport("user32.dll")]
		private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);
		/// <summary>
		/// JSON form of the last saved WINDOWPLACEMENT, filled by CacheUtil through the [Cache]
		/// attribute; when it is null or whitespace, no placement is applied.
		/// </summary>
		[Cache] public string _windowPlacementJSON { get; set; }
		#region [  P O S I T I O N  ]
		private void applyPlacement() {
			try {
				if(string.IsNullOrWhiteSpace(_windowPlacementJSON)) return;
				var newPlacement = JsonConvert.DeserializeObject<WINDOWPLACEMENT>(_windowPlacementJSON);
				// The stored length and flags are overwritten, so only the show state and
				// positions from the JSON reach SetWindowPlacement.
				newPlacement.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
				newPlacement.flags = 0;
				if(isValidPlacement(newPlacement)) {
					var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
					SetWindowPlacement(hwnd, ref newPlacement);
				}
			} catch(Exception ex) {
				// Bad JSON or a failed call is only tracked; the window keeps its default
				// position.
				ex.TrackException(false, ("message", "Couldn't set position"));
				// Log error.  Don't advise user since this is just a convenience.
			}
		}
		private void savePlacement() {

			// Nothing is saved for a hidden window or when the call fails, so the earlier JSON
			// stays cached.
			if(this.IsVisible && GetWindowPlacement(new System.Windows.Interop.WindowInteropHelper(this).Handle, out var w)) {
				if(isValidPlacement(w)) {
					_windowPlacementJSON = JsonConvert.SerializeObject(w);
					CacheUtil.CacheValues(this);
				}
			}
		}
		private bool isValidPlacement(WINDOWPLACEMENT placement) {
			// Example: a normal placement of 0,0,5,400 has Width 5, below the 10 minimum, and is
			// rejected; a minimized state is always rejected.
			return placement.IsValidFor(this) && placement.IsVisible && placement.showCmd != SW.SHOWMINIMIZED && placement.normalPosition.Width >= this.MinWidth;
		}
		public WindowBase() {
			Closing += closingTrigger;
			Closed += closedTrigger;
		}
		/// <summary>
		/// Closing still has a live handle, so the placement is read here rather than in Closed.
		/// </summary>
		private void closingTrigger(object sender, EventArgs e) {
			savePlacement();
		}
		private void closedTrigger(object sender, EventArgs e) {
			// Unsubscribing on Closed keeps a reused handler pair from firing twice.
			Closing -= closingTrigger;
			Closed -= closedTrigger;
		}
		protected override void OnSourceInitialized(EventArgs e)
		{
			// The cache must be restored before applyPlacement reads _windowPlacementJSON, and the
			// placement is applied after base setup because the window handle now exists.
			CacheUtil.RestoreFromCache(this);
			base.OnSourceInitialized(e);
			applyPlacement();
		}
		[StructLayout(LayoutKind.Sequential)]
		struct RECT {
			public RECT(int left, int top, int right, int bottom) {
				Left = left;
				Top = top;
				Right = right;
				Bottom = bottom;
			}
			private const int MIN_VALID_WINDOW_SIZE = 10;
			/// <summary>
			/// JsonIgnore keeps the computed members out of the JSON, so only the four edges
			/// round-trip.
			/// </summary>
			[JsonIgnore] public int Width { get => Right - Left; }
			[JsonIgnore] public int Height { get => Bottom - Top; }
			/// <summary>Is the current rectangle valid for a window (i.e. - not too small to be usable to humans?)</summary>
			[JsonIgnore] public bool IsValidForWindow { get => Width >= MIN_VALID_WINDOW_SIZE && Height >= MIN_VALID_WINDOW_SIZE; }
			public int Left;
			public int Top;
			public int Right;
			public int Bottom;
		}
		[StructLayout(LayoutKind.Sequential)]
		struct POINT {
			public POINT(int x, int y) {
				X = x;
				Y = y;
			}

			public int X;
			public int Y;
		}
		enum SW : int {
			SHOWNORMAL = 1,
			SHOWMINIMIZED = 2,
			SHOWMAXIMIZED = 3,
		}

		[StructLayout(LayoutKind.Sequential)]
		struct WINDOWPLACEMENT {
			/// <summary>
			/// Is the current window placement struct valid for the specified window?
			/// </summary>
			/// <param name="window"></param>
			public bool IsValidFor(Window window) {
				try {
					// A normal state must also fit MinWidth and MinHeight and needs a resizable
					// window; other states only need a rectangle of at least 10 by 10.
					if(showCmd == SW.SHOWNORMAL)
						return normalPosition.IsValidForWindow && window.ResizeMode != ResizeMode.NoResize && window.ResizeMode != ResizeMode.CanMinimize && normalPosition.Width >= window.MinWidth && normalPosition.Height >= window.MinHeight;
				} catch { }
				return normalPosition.IsValidForWindow;
			}
			public int length;          // sizeof(WINDOWPLACEMENT)
			public int flags;           // current Window flags
			public SW showCmd;          // show state of the window
			public POINT minPosition;   // minimized Window position
			public POINT maxPosition;   // maximized Window position
			public RECT normalPosition; // normal Window position (not minimized/maximized)
			/// <summary>
			/// Only maximized and normal count; minimized or any other value blocks both saving and
			/// applying.
			/// </summary>
			[JsonIgnore] public bool IsVisible => showCmd == SW.SHOWMAXIMIZED || showCmd == SW.SHOWNORMAL;
		}
		#endregion
		/// <summary>
		/// Reads and writes the inherited NameProperty directly, with these attributes declared
		/// here.
		/// </summary>
		[System.Windows.Localizability(System.Windows.LocalizationCategory.NeverLocalize)]
		[System.ComponentModel.MergableProperty(false)]
		[System.Windows.Markup.DesignerSerializationOptions(System.Windows.Markup.DesignerSerializationOptions.SerializeAsAttribute)]
		public string Name {
			get => (string)base.GetValue(NameProperty);
			set => base.SetValue(NameProperty, value);
		}
	}
	/// <summary>
	/// Empty subclasses that give NotifyableWindow's behavior under other names.
	/// </summary>
	public class WindowWithNotifyPropertyChanged : NotifyableWindow { }
	public class NotifyPropertyChangedWindow : NotifyableWindow { }

	public class NotifyableWindow : WindowBase, INotifyPropertyChangingWithExtensionMethods {
		#region [   P R O P E R T Y    C H A N G E D   /   I N P C    ]
		/// <summary>
		/// generic set value for property with onchanged event
		/// </summary>
		/// <param name="currentValue">value to set field to</param>
		/// <param name="newValue">new value</param>
		/// <param name="propName"></param>
		/// <param name="dependents"></param>
		/// <returns></returns>
		protected bool setValue<TProp>(ref TProp currentValue, TProp newValue, [System.Runtime.CompilerServices.CallerMemberName] string propName = null, params string[] dependents) {
			// Passes this window's PropertyChanging and PropertyChanged events to the extension
			// overload and returns its result.
			return this.setValue<TProp>(ref currentValue, newValue, PropertyChanging, PropertyChanged, propName, dependents);
		}
		protected bool setValue<TProp>(Func<bool> equal, ref TProp currentValue, TProp newValue, [System.Runtime.CompilerServices.CallerMemberName] string propName = null, params string[] dependents) {
			// Same as above, but the caller supplies its own equality test.
			return this.setValue<TProp>(equal, ref currentValue, newValue, PropertyChanging, PropertyChanged, propName, dependents);
		}
		[JsonIgnore][XmlIgnore]
		bool INotifyPropertyChangingWithExtensionMethods.IsPropertyChangesSuppressed { get; set; } = false;
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		public event PropertyChangingEventHandler PropertyChanging;
		protected void onPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propName = null, params string[] dependents) {
			this.onPropertyChanged(PropertyChanged, propName, dependents);
		}
		#endregion
	}
}
