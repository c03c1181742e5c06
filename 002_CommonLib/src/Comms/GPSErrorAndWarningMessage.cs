/*
 * Builds the table of GPS errors and warnings shown to the user, each keyed by its
 * GPSErrorsAndWarnings value and carrying a translated title and resolution text. The static
 * Messages field is filled once when the type initializes. Calling ReloadWarningMessage again
 * later builds the table afresh, re-running every Translation._ call, and swaps the new table into
 * Messages. Whether an entry counts as a warning or an error comes from comparing the numeric
 * value of its priority with 1000.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using NGettext.Wpf;

namespace CommonLib.Comms
{
	/// <summary>
	/// One displayable entry: the condition it describes, a short title and the text telling the
	/// user how to resolve it.
	/// </summary>
	public class GPSErrorOrWarningMessage
	{
		public GPSErrorsAndWarnings Priority { get; internal set; }
		/// <summary>
		/// The comparison is on the unsigned enum value, so a priority of exactly 1000 makes both
		/// IsWarning and IsError true, 999 only IsError and 1001 only IsWarning.
		/// </summary>
		public bool IsWarning => (uint)Priority >= 1000;
		public bool IsError => (uint)Priority <= 1000;
		public string Name { get; set; }
		public string ResolutionText { get; set; }
	}

	public static class GPSErrorsAndWarningsDisplay
	{
		/// <summary>
		/// Passes init: true so the method returns the table without also assigning Messages; the
		/// initializer does the assignment itself.
		/// </summary>
		public static ReadOnlyDictionary<GPSErrorsAndWarnings, GPSErrorOrWarningMessage> Messages = ReloadWarningMessage(init: true);

		/// <summary>
		/// Each call creates new message objects and a new dictionary, so the titles and texts
		/// reflect whatever Translation._ returns at the time of the call.
		/// </summary>
		public static ReadOnlyDictionary<GPSErrorsAndWarnings, GPSErrorOrWarningMessage> ReloadWarningMessage(bool init = false)
		{
			// ToDictionary throws ArgumentException if two entries share a Priority, so each
			// condition may be listed only once. A condition that isn't listed has no entry, and
			// looking it up with the indexer throws KeyNotFoundException.
			var x = new ReadOnlyDictionary<GPSErrorsAndWarnings, GPSErrorOrWarningMessage>(new List<GPSErrorOrWarningMessage>()
			{


				new GPSErrorOrWarningMessage
				{
					// Texts containing {0} are passed Environment.NewLine as the format argument,
					// while the GLL2 entry joins its sentences with "\n". BadGPSFix and
					// BadSecondaryGPSFix share the same title and text.
					Priority = GPSErrorsAndWarnings.NoGPSSeen, Name = Translation._("No GPS connection"), ResolutionText = Translation._("We haven't received any GPS data yet. Try checking the COM port settings and the cable connecting to iGrade.")
				},

				new GPSErrorOrWarningMessage
				{
					Priority = GPSErrorsAndWarnings.InactivePrimaryGPS, Name = Translation._("GPS Inactive"), ResolutionText = Translation._("Try checking the COM port settings. Adjust the GPS Timeout if this message is flashing on and off.")
				},

				new GPSErrorOrWarningMessage
				{
					Priority = GPSErrorsAndWarnings.InactiveSecondaryGPSWhenConfiguredWithParelellReceivers, Name = Translation._("GPS Inactive/Missing"),
					ResolutionText = Translation._("We aren't getting any data from your second GPS receiver. This normally happens if you're having GPS issues or your settings are incorrect.{0}" +
					                 "Currently your settings indicate you have two receivers on the one implement.{0}" +
					                 "If you actually have two receivers on the one implement then check the wiring and iGrade as some data isn't coming through.{0}" +
					                 "To change your settings go to Settings => Machine => Receiver Setup", System.Environment.NewLine)
				},

				new GPSErrorOrWarningMessage
				{
					Priority = GPSErrorsAndWarnings.InactiveSecondaryGPS, Name = Translation._("Secondary GPS Inactive"), ResolutionText = 
						Translation._("We aren't getting any data from your second GPS receiver.{0}" +
						"Try checking your iGrade setup. Adjust the GPS Timeout if this message is flashing on and off.", System.Environment.NewLine)
				},

				new GPSErrorOrWarningMessage
				{
					Priority = GPSErrorsAndWarnings.InactiveSensor, Name = Translation._("Sensor Inactive"), ResolutionText =
						Translation._("We aren't getting any data from your sensor.{0}" +
						"Try checking your setup, including cabling and any software that might be mis-configured. Adjust the GPS Timeout if this message is flashing on and off.", System.Environment.NewLine)
				},

				new GPSErrorOrWarningMessage
				{
					Priority = GPSErrorsAndWarnings.BadTractorGPSFix, Name = Translation._("Tractor RTK error"), ResolutionText = Translation._("You're using the tractor GPS, and it doesn't have RTK. Check your base station, your radio settings or change to using the implement GPS.")
				},

				new GPSErrorOrWarningMessage
				{
					Priority = GPSErrorsAndWarnings.InactiveRTK, Name = Translation._("RTK Timeout"), ResolutionText = Translation._("Check your base station or your radio settings.")
				},

				new GPSErrorOrWarningMessage
				{
					Priority = GPSErrorsAndWarnings.BadGPSFix, Name = Translation._("GPS Fix quality issue"), ResolutionText = Translation._("Check your base station or your radio settings.")
				},

				new GPSErrorOrWarningMessage
				{
					Priority = GPSErrorsAndWarnings.BadSecondaryGPSFix, Name = Translation._("GPS Fix quality issue"), ResolutionText = Translation._("Check your base station or your radio settings.")
				},

				new GPSErrorOrWarningMessage
				{
					Priority = GPSErrorsAndWarnings.GLL2MessagesWithoutGPGGA2, Name = Translation._("Secondary GPS is only sending GLL messages"),
					ResolutionText = Translation._("We are only receiving GLL instead of the required GGA2 messages. We can't control the 2nd implement with only GLL2 messages.")+
					                 "\n" + Translation._("We require GGA2 messages as they provide the elevation of the blade, unlike GLL2 messages.")+
					                 "\n" + Translation._("This can either be caused by an outdated iGrade software version, or there are too many messages causing iGrade to drop the GGA2 data.")+
					                 "\n" + Translation._("Ensure that you only have GGA,GSA and VTG selected. VTG is optional.")+
					                 "\n" + Translation._("It can also be caused by a non-recommended Serial to USB adapter (this is surprisingly common)") +
					                 "\n"
				},

				new GPSErrorOrWarningMessage
				{
					Priority = GPSErrorsAndWarnings.InvalidAltidude, Name = Translation._("Invalid Altitude"), ResolutionText = Translation._("Check your GPS and your GPS settings.")
				},

				new GPSErrorOrWarningMessage
				{
					Priority = GPSErrorsAndWarnings.InvalidSecondaryAltidude, Name = Translation._("Invalid Altitude for secondary GPS"), ResolutionText = Translation._("Check your GPS and your GPS settings.")
				},

				new GPSErrorOrWarningMessage
				{
					Priority = GPSErrorsAndWarnings.InvalidAltAltidude, Name = Translation._("Invalid Altitude for Alt GPS"), ResolutionText = Translation._("Check your GPS and your GPS settings.")
				},

				new GPSErrorOrWarningMessage
				{
					Priority = GPSErrorsAndWarnings.InvalidZone, Name = Translation._("Too far from original location"), ResolutionText = Translation._("Start a new project at this location to continue.")
				},

				new GPSErrorOrWarningMessage
				{
					Priority = GPSErrorsAndWarnings.OldRTK, Name = Translation._("RTK is old"), ResolutionText = Translation._("Check your base station or your radio settings.")
				},

				new GPSErrorOrWarningMessage
				{
					Priority = GPSErrorsAndWarnings.OldGPS, Name = Translation._("GPS is old"), ResolutionText = Translation._("Check your GPS")
				},

				new GPSErrorOrWarningMessage()
				{
					Priority = GPSErrorsAndWarnings.VDOPHigh, Name = Translation._("Vertical dilution of precision is high"), ResolutionText = Translation._("Do not operate if your vertical accuracy is too imprecise for your application.") + " " + Translation._("You can view and adjust this threshold in the settings at the top of this page")
				},

				new GPSErrorOrWarningMessage()
				{
					Priority = GPSErrorsAndWarnings.SateliteFix, Name = Translation._("Too few Satellites"), ResolutionText = Translation._("Do not operate if your vertical accuracy is too imprecise for your application.") + " " + Translation._("You can view and adjust this threshold in the settings at the top of this page")
				},



			}.ToDictionary(warning => warning.Priority, warning => warning));
			// After startup, the rebuilt table replaces the shared field. Anyone still holding the
			// previous dictionary keeps its old texts.
			if (!init)
			{
				Messages = x;
			}

			return x;
		}
	}
}
