using System;
using System.Windows.Input;
using System.Reflection;

namespace CommonWindows.HelperCode
{
	public static class DisableStylus
	{
		public static void DisableWPFTabletSupport()
		{
			// Get a collection of the tablet devices for this window. 
			TabletDeviceCollection devices = Tablet.TabletDevices;

			if (devices.Count > 0)
			{
				// Get the Type of InputManager.
				Type inputManagerType = typeof(InputManager);

				// Call the StylusLogic method on the InputManager.Current instance.
				object stylusLogic = inputManagerType.InvokeMember("StylusLogic",
						BindingFlags.NonPublic |
						BindingFlags.Instance | BindingFlags.GetProperty, null,
						InputManager.Current, null);

				if (stylusLogic != null)
				{
					//Get the type of the stylusLogic returned from the call to StylusLogic.
					Type stylusLogicType = stylusLogic.GetType();


					// Loop until there are no more devices to remove.
					while (devices.Count > 0)
					{
						// Remove the first tablet device in the devices collection.
						stylusLogicType.InvokeMember("OnTabletRemoved", BindingFlags.InvokeMethod | BindingFlags.NonPublic|
							BindingFlags.Instance, null, stylusLogic, new object[] {(uint)0 });
					}
				}
			}
		}
	}
}
