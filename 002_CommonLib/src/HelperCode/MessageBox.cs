/*
 * Shows Xceed Toolkit message boxes on the UI thread through DispatcherHelper. Every request first
 * raises OnMessageBoxRequested; in test mode it then returns the default result at once, with no
 * dialog and no beep. The default style is built lazily from the application's MessageBox style,
 * with a height cap and FontSize added, and is rebuilt when FontSize changes. Show blocks and
 * returns the user's choice, while showAsync, ShowNonblocking and the exception extension return
 * without waiting, with an optional callback invoked once the dialog closes. MessageBoxException
 * carries a message and title to show in this way.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommonLib.Models;
using Xceed.Wpf.Toolkit;

namespace CommonLib.HelperCode
{
	/// <summary>
	/// Use this to make MessageBoxes
	/// <list>
	/// <item>MessageBoxes are shown on the main thread</item>
	/// </list>
	/// </summary>
	public static class MessageBoxHelper
	{
		/// <summary>
		/// Setting a different value rebuilds the default style so later boxes use it; setting the
		/// same value does nothing.
		/// </summary>
		private static double _fontSize = 18;
		/// <summary>
		/// When true, every show method returns its default result without creating UI, after
		/// raising OnMessageBoxRequested.
		/// </summary>
		public static bool IsInTest { get; set; } = false;
		public static double FontSize
		{
			get => _fontSize;
			set
			{
				if (value != _fontSize)
				{
					_fontSize = value;
					trySetDefaultStyle();
				}
			}
		}

		/// <summary>
		/// Read again on each use, so the owner follows whichever window ActiveWindow reports at
		/// that moment.
		/// </summary>
		private static Window _ownerWindow => ActiveWindow.Get;

		private static Style _defaultStyle_ = null;
		/// <summary>
		/// Built on first read; if no application style was found it stays null and is tried again
		/// on the next read.
		/// </summary>
		private static Style _defaultStyle // Need special thread exemption unlike most other UI stuff
		{
			get {
				if (_defaultStyle_ == null)
				{
					trySetDefaultStyle();
				}
				return _defaultStyle_;
			}
			set => _defaultStyle_ = value;
		}
		/// <summary>
		/// Derives the style on the UI thread from the app's MessageBox resource; if no such
		/// resource exists the field keeps its previous value, and any exception clears it to null.
		/// </summary>
		private static void trySetDefaultStyle() {
			try
			{
				Action action = () => {
					if (Application.Current?.TryFindResource(typeof(Xceed.Wpf.Toolkit.MessageBox)) is Style ogStyle)
					{
						_defaultStyle_ = new Style(typeof(Xceed.Wpf.Toolkit.MessageBox), ogStyle);
						_defaultStyle_.Setters.Add(new Setter(Xceed.Wpf.Toolkit.MessageBox.MaxHeightProperty, 800.0));
						_defaultStyle_.Setters.Add(new Setter(Control.FontSizeProperty, FontSize));
					}
				};
				DispatcherHelper.RunOnUI(action);
			}
			catch (Exception)
			{
				_defaultStyle_ = null;
			}
		}



		/// <summary>
		/// Raised before the test check, so tests can see every requested message even though no
		/// dialog appears.
		/// </summary>
		public static event MessageBoxFired OnMessageBoxRequested;

		public delegate void MessageBoxFired(string message, string title);

		#region Message Box

		public static MessageBoxResult Show(string message, string caption = "", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None, Style messageBoxStyle = null)
		{
			return Show(_ownerWindow, message, caption, button, icon, defaultResult, messageBoxStyle);
		}

		public static MessageBoxResult Show(Window owner, string message, string caption = "", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None, Style messageBoxStyle = null) {
			OnMessageBoxRequested?.Invoke(message, caption);
			MessageBoxResult choice = defaultResult;
			if (IsInTest)
			{
				return choice;
			}

			Func<MessageBoxResult> func = () => {
				// Owner must be non-null because IsVisible is read directly; a hidden owner is
				// dropped so the box is shown unowned.
				if (!owner.IsVisible) owner = null;
				return choice = Xceed.Wpf.Toolkit.MessageBox.Show(owner, message, caption, button, icon, defaultResult, messageBoxStyle ?? _defaultStyle);
			};
			// The dialog's answer comes back through the captured choice variable, and the beep
			// happens after the dialog closes.
			DispatcherHelper.RunOnUI(func);
			beep();
			return choice;
		}

		/// <summary>
		/// Quick and easy two button choice<para/>
		/// User Eg:<para/> 
		/// <c>MessageboxHelper.ShowChoices("Do you want to delete?", "I'm sure", "No Way");</c><para/>
		/// Developer Eg:<para/>
		/// <c>if (response == MessageBoxResult.Yes)
		/// 	delete();</c><para/>
		/// <c>IsMainHandled = response == MessageBoxResult.Yes;</c> <para/>
		/// </summary>
		/// <returns>Yes if text1 chosen, No if text2</returns>
		public static MessageBoxResult ShowChoices(string message, string text1Yes, string text2No, string text3Cancel = null, string caption = "", MessageBoxImage icon = MessageBoxImage.None)
		{
			Style style = null;
			// The style is built on the UI thread; BasedOn may be null if the default style could
			// not be created.
			DispatcherHelper.RunOnUI(() => {
					/////// Creates a new Style inherited from _defaultStyle and sets custom values if any
					style = new Style(typeof(Xceed.Wpf.Toolkit.MessageBox)) {
						BasedOn	 = _defaultStyle,
					};
					style.Setters.Add(new Setter(Xceed.Wpf.Toolkit.MessageBox.YesButtonContentProperty, text1Yes));
					style.Setters.Add(new Setter(Xceed.Wpf.Toolkit.MessageBox.NoButtonContentProperty, text2No));
					style.Setters.Add(new Setter(Xceed.Wpf.Toolkit.MessageBox.CancelButtonContentProperty, text3Cancel));
				}
			);

			// A Cancel button appears only when a third text is given; No is the default answer.
			MessageBoxButton buttons = text3Cancel == null ? MessageBoxButton.YesNo : MessageBoxButton.YesNoCancel;
			MessageBoxResult defaultResult = MessageBoxResult.No;
			return Show(message, caption, buttons, icon, defaultResult, style);
		}

		/// <summary>
		/// Returns when user has clicked something
		/// </summary>
		private static async Task<MessageBoxResult> showAsync(string messageText, string caption = "", MessageBoxButton button = MessageBoxButton.OK,
			MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None)
		{
			// send to log
			Telemetry.Info("MessageBox", ("message", messageText), ("caption", caption), ("Type", button.ToString()));

			OnMessageBoxRequested?.Invoke(messageText, caption);
			MessageBoxResult result = defaultResult;
			if (IsInTest)
			{
				return result;
			}

			beep();
			await DispatcherHelper.RunOnUIAsync(() => {
				// The owner is used only when fully initialized, loaded, measured, visible and
				// holding content; otherwise the box is shown without an owner.
				if (_ownerWindow.IsInitialized && _ownerWindow.IsLoaded && _ownerWindow.IsMeasureValid && _ownerWindow.IsVisible && _ownerWindow.HasContent)
				{
					result = Xceed.Wpf.Toolkit.MessageBox.Show(_ownerWindow, messageText, caption, button, icon, defaultResult, _defaultStyle);
				}
				else
				{
					result = Xceed.Wpf.Toolkit.MessageBox.Show(messageText, caption, button, icon, defaultResult, _defaultStyle);
				}
			});
			return result;
		}

		public static void Show(this MessageBoxException ex)
		{
			// Fire-and-forget: returns before the user answers.
			showAsync(ex.Message, ex.MessageboxTitle);
		}


		public static void ShowNonblocking(string messageText, string caption = "", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None) {
			ShowNonblockingWithCallback(messageText, caption, button, icon, null);
		}
		public static void ShowNonblockingWithCallback(string messageText, string caption = "", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, Action<MessageBoxResult> callback = null)
		{
			// The task is started here; a callback, if any, is attached only after the dialog task
			// exists.
			Task<MessageBoxResult> resultAsync = showAsync(messageText, caption, button, icon);
			if (callback != null) {
				// continue asynchronously from when the dialog closes
#pragma warning disable 4014
				resultAsync.ContinueWith(t => callback.Invoke(t.Result));
#pragma warning restore 4014
			}
		}

		#endregion Message Box

		private static void beep()
		{
			Sound.ButtonBeep();
		}
	}


	public class MessageBoxException : ExceptionTelemetryIgnored
	{
		public string MessageboxTitle { get; set; }

		public MessageBoxException() { }
		public MessageBoxException(string message) : base(message) { }
		public MessageBoxException(string message, Exception innerException) : base(message, innerException) { }
		/// <summary>
		/// Chains to the message-and-inner-exception constructor, then sets the title that
		/// Show(this MessageBoxException) displays.
		/// </summary>
		public MessageBoxException(string message, string messageboxTitle, Exception innerException = null) : this(message, innerException) => MessageboxTitle = messageboxTitle;
	}
}
