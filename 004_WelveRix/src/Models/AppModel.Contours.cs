/*
 * Manages the GPS serial connection and the creation and editing of levee contours for the
 * application model. Saved settings are copied into the port readers, and an open/close callback
 * starts or stops the status timer. ApplyLeveesAsync smooths each region's raster, builds contours
 * on a background task and stores them in the temporary collections. UpdateContourData then
 * assigns each contour to a region, sorts by elevation and rebuilds the labels. The delete and
 * relabel methods edit the same temporary and project collections and raise the contours-changed
 * event so listeners redraw.
 */
using CommonLib;
using CommonLib.Comms;
using CommonLib.HelperCode;
using MapLib;
using Microsoft.Win32;
using Newtonsoft.Json;
using NGettext.Wpf;
using OxyPlot;
using SurfaceLib;
using SurfaceLib.HelperCode;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace WelveRix.Models
{
	public partial class AppModel : NotifyPropertyChanged
	{
		/// <summary>
		/// Copies saved settings onto the main reader and, if one is given, the sensor reader. A
		/// saved port or baud rate missing from the reader's option lists is appended first, so the
		/// selection is always one of the listed choices.
		/// </summary>
		private static void initializeSerialPortFromSettings(SerialPortReader port, SerialPortReader sensor, LorvaLioSettings settings)
		{
			port.SelectedComPort = settings.SelectedComPort;
			if (!port.ListOfComPorts.Contains(port.SelectedComPort))
				port.ListOfComPorts.Add(port.SelectedComPort);
			port.SelectedBaudRate = settings.SelectedBaudRate;
			if (!port.BaudRates.Contains(port.SelectedBaudRate))
				port.BaudRates.Add(port.SelectedBaudRate);
			port.SelectedDataBits = settings.SelectedDataBits;
			port.SelectedParity = settings.SelectedParity;
			port.SelectedStopBits = settings.SelectedStopBits;
			port.SelectedHandshake = settings.SelectedHandshake;
			if (sensor != null)
			{
				sensor.SelectedComPort = settings.SelectedSensorComPort;
				if (!sensor.ListOfComPorts.Contains(sensor.SelectedComPort))
					sensor.ListOfComPorts.Add(sensor.SelectedComPort);
				sensor.SelectedBaudRate = settings.SelectedSensorBaudRate;
				if (!sensor.BaudRates.Contains(sensor.SelectedBaudRate))
					sensor.BaudRates.Add(sensor.SelectedBaudRate);
				sensor.SelectedDataBits = settings.SelectedSensorDataBits;
				sensor.SelectedParity = settings.SelectedSensorParity;
				sensor.SelectedStopBits = settings.SelectedSensorStopBits;
				sensor.SelectedHandshake = settings.SelectedSensorHandshake;
			}
		}

		/// <summary>
		/// Runs on the UI thread because it touches bound state and the timer. On open it clears
		/// the error, starts the status timer and writes two command strings. On close it resets
		/// the config flag so that configuration is done again after the next open.
		/// </summary>
		private void onSerialPortOpenedOrClosed(SerialPortReader sender, bool isOpen)
		{
			DispatcherHelper.RunOnUI(() =>
			{
				if (isOpen)
				{
					GpsCurrentErrorOrWarning = null;
					_gpsStatusCheckTimer.Start();
					NmeaPort?.Write("$JD,VOLTS,ON\r\n");
					NmeaPort?.Write("$JD,VER\r\n");
					Telemetry.Info("GPS connection Opened");
				}
				else
				{
					_gpsStatusCheckTimer.Stop();
					_hasInitalisediGradeConfig = false;
					Telemetry.Info("GPS connection Closed");
				}
			});
		}

		public void OpenSerialPorts()
		{
			GPSManager.Port.OpenPort(false);
			GPSManager.SensorPort?.OpenPort(false);
		}

		/// <summary>
		/// Fires the stop event and stops the timer and point logging before the ports close.
		/// </summary>
		public void StopGps()
		{
			WelveRix.Singleton.CommunicationsHub.FireOnStopGps();
			_gpsStatusCheckTimer.Stop();
			GpsLogPointsStop();
			GPSManager.Port.ClosePort();
			GPSManager.SensorPort?.ClosePort();
		}

		public async void ApplyLeveesAsync()
		{
			try
			{
				// Without the levee permission the user is told and nothing changes.
				if (Permissions.LeveeDesignEnabled != Permission.Enabled)
				{
					MessageBoxHelper.ShowNonblocking(Translation._("Sorry, you can't create levees"));
					return;
				}
				var polyRegions = ProjectVariables.PolyRegions;
				// Region IDs must be unique, because contours are later grouped and labelled by
				// region ID. Duplicates abort before any collection is touched.
				if (polyRegions.Select((p) => p.Id).Distinct().Count() != polyRegions.Count())
				{
					throw new InvalidDataException(Translation._("There are multiple regions with the same ID. A possible work around is to delete your regions and start again."));
				}

				// The busy indicator is disposed when the try block exits, including through the
				// catches below.
				using var status = BusyIndicationStatus.Start(Translation._("Applying levees"));
				var sw = Stopwatch.StartNew();

				var model = ProjectVariables.ContoursCreationModel;
				if (model.IsSelectingStartElevation)
				{
					model.IsSelectingStartElevation = false;
				}
				List<(int regionId, RasterStoreFast rasterstore)> rasterstoresWithRegionIds;
				// With a selected region, only that region is rebuilt. Its old contours are
				// removed from both temporary collections, and other regions' contours stay.
				if (ProjectVariables.Temp.SelectedRegion != null)
				{
					rasterstoresWithRegionIds = new()
					{
						(ProjectVariables.Temp.SelectedRegion.Id,
						ProjectVariables.Temp.UseDesignSurface ? ProjectVariables.Temp.SelectedRegion.OutputRaster : ProjectVariables.Temp.SelectedRegion.SourceRaster)
					};

					if (ProjectVariables.Temp.ContourCollection?.Contours != null)
					{
						ProjectVariables.Temp.ContourCollection.Contours = ProjectVariables.Temp.ContourCollection.Contours.Where((v) => v.RegionId != ProjectVariables.Temp.SelectedRegion.Id).ToList();
					}
					else
					{
						ProjectVariables.Temp.ContourCollection = new ContourCollection();
					}
					if (ProjectVariables.Temp.RawContourCollection?.Contours != null)
					{
						ProjectVariables.Temp.RawContourCollection.Contours = ProjectVariables.Temp.RawContourCollection.Contours.Where((v) => v.RegionId != ProjectVariables.Temp.SelectedRegion.Id).ToList();
					}
					else
					{
						ProjectVariables.Temp.RawContourCollection = new ContourCollection();
					}
				}
				else
				{
					// Without a selection, every region is rebuilt, or the whole surface under ID
					// -1 when no regions exist. Both collections start empty.
					if (ProjectVariables?.PolyRegions?.Any() == true)
					{
						rasterstoresWithRegionIds = polyRegions.Select((region) =>
						(
							region.Id,
							ProjectVariables.Temp.UseDesignSurface ? region.OutputRaster : region.SourceRaster))
							.ToList();
					}
					else
					{
						rasterstoresWithRegionIds = new()
						{
							(-1,
							ProjectVariables.Temp.UseDesignSurface ? ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.DesignTare] :
							ProjectVariables.SurfaceRasterStoresHistory.Current[SurfaceLayerTypesV2.Source])
						};
					}
					ProjectVariables.Temp.ContourCollection = new ContourCollection();
					ProjectVariables.Temp.RawContourCollection = new ContourCollection();
				}

				int addedContourCount = 0;
				foreach (var (regionId, rasterstore) in rasterstoresWithRegionIds)
				{
					double cellSize = rasterstore.CellHeight;
					// Smoothing is at least one cell height. With cell 0.5 and strength 0.2 it
					// uses 0.5; with strength 2 it uses 2.
					double smoothness = Math.Max(1 * cellSize, model.SurfaceSmoothStrength);
					var smoothed = rasterstore.Clone(PlanarSmoothing.SmoothField(rasterstore.Grid, rasterstore.NullValue, cellSize, 0, smoothness, smoothness));
					// Each iteration reads the collection the previous one stored, so later
					// regions build on earlier results.
					var userContours = ProjectVariables.Temp.ContourCollection;
					userContours.VerticalErrorBase = double.NaN;
					userContours.VerticalError = double.NaN;
					// Contour creation runs off the UI thread. The callback reports progress as an
					// integer percentage and overwrites addedContourCount, so after the loop it
					// holds the last value reported.
					await Task.Run(() =>
					{
						var contours = ContoursCreationModel.CreateContours(model, rasterstore, smoothed,
						true, (double lengthPercent) =>
						{
							BusyIndicationStatus.BusyIndicatorProgressValue = (int)lengthPercent;
						}, userContours, regionId: regionId, (v) => addedContourCount = v);

						// Only the first contour carries the creation model; the rest get null.
						var contourCollection = new ContourCollection(contours.Select((o, i) => new ContourData(o, i == 0 ? model : null)));
						contourCollection.VerticalError = smoothed.GetVerticalErrorFromSelectedPoints() ?? double.NaN;
						contourCollection.VerticalErrorBase = userContours.VerticalErrorBase = smoothed.GetVerticalErrorFromSelectedPoints() ?? double.NaN;
						ProjectVariables.Temp.ContourCollection = contourCollection;

						ProjectVariables.Temp.RawContourCollection = new ContourCollection(contours.Select((o) => new ContourData(o)));
					});
					// Runs after each region so that new contours get region IDs and labels before
					// the next region reads the collection.
					UpdateContourData();
				}
				ProjectVariables.Temp.SkipDrawingLevees = false;
				WelveRix.Singleton.CommunicationsHub.FireOnContoursChangedEvent(this);
				DesignStatsCalculator.GenerateAndLogStats(this);
				// Save failures are swallowed so they cannot undo a successful apply.
				try
				{
					CacheUtil.SaveCachableValues(ProjectVariables.ContoursCreationModel);
					SaveSettings();
				}
				catch { }
				if (addedContourCount == 0)
				{
					MessageBoxHelper.ShowNonblocking(Translation._("These settings produced no levees.") + " " + Translation._("Please change your parameters and try again."));
				}
				Telemetry.Obsolete_TrackRequest("[Apply]Levees", sw, true);
			}
			catch (OperationCanceledException) { }
			catch (OutOfMemoryException ex)
			{
				Telemetry.TrackException(ex, true);
				MessageBoxHelper.ShowNonblocking(Translation._("The last attempt failed due to a very high number of contours.") + " " + Translation._("Please change your parameters and try again."));
			}
		}

		public void UpdateContourData()
		{
			// Gathers the two temporary collections and the project collection, skipping nulls,
			// and does nothing when none holds contours.
			var collections = new List<ContourCollection>()
			{
				ProjectVariables.Temp.ContourCollection,
				ProjectVariables.Temp.RawContourCollection,
				ProjectVariables?.ContourCollection,
			}.Where((v) => v != null).ToList();
			if (!collections.Any((v) => v?.Contours?.Any() == true)) return;
			foreach (var contoursCollection in collections)
			{
				if (contoursCollection?.Contours?.Any() == true)
				{
					UpdateContourData(contoursCollection, ProjectVariables?.PolyRegions, ProjectVariables.ContoursCreationModel.ReverseNumbering);
				}
			}
		}

		/// <summary>
		/// Contours with no region ID are clipped against the outline of every non-deleted region.
		/// Each clipped piece with more than two points becomes a clone tagged with that region's
		/// ID. Contours already tagged are kept as they are, and untagged contours outside every
		/// region disappear. With no regions, every contour gets ID -1. Labels are then renumbered
		/// per region.
		/// </summary>
		public static void UpdateContourData(ContourCollection contoursCollection, IEnumerable<PolyRegion> polyRegions, bool reverseNumbering)
		{
			var regionContourPairs = new Dictionary<int, List<ContourData>>();
			if (polyRegions != null && polyRegions.Any())
			{
				// split all polyLines which have regionId == null for each region
				List<ContourData> newCreatedContoursLines = new();
				foreach (ContourData contourData in contoursCollection.Contours)
				{
					if (contourData.RegionId == null)
					{
						foreach (PolyRegion region in polyRegions.Where((o) => !o.IsDeleted))
						{
							var regionLines = region.ClumpsOutlineWithCenter.Select((clump) => clump.Item2).ToList();

							// Contours below their minimum size are skipped for every region and
							// so are dropped.
							if (contourData.IsSmallerThan(contourData.MinContourSize)) continue;
							var result = PolyLineUtils.FilterPolyLinesByPolygons(contourData.Line, regionLines);
							if (result != null)
							{
								result = result.Where((v) => v.Count() > 2).ToList();
								if (result.Any((v) => v.Any()))
								{
									foreach (var points in result)
									{
										var newContourData = (ContourData)contourData.Clone();
										newContourData.Line = points;
										newContourData.RegionId = region.Id;
										newCreatedContoursLines.Add(newContourData);
									}
								}
							}
						}
					}
					else
					{
						newCreatedContoursLines.Add(contourData);
					}
				}
				contoursCollection.Contours = newCreatedContoursLines;

				foreach (ContourData contourData in contoursCollection.Contours)
				{
					if (contourData.RegionId == null)
					{
						// After splitting, every contour must carry a region ID.
						throw new Exception("region id is missing");
					}
					if (!regionContourPairs.ContainsKey((int)contourData.RegionId))
					{
						regionContourPairs[(int)contourData.RegionId] = new() { contourData };
					}
					else
					{
						regionContourPairs[(int)contourData.RegionId].Add(contourData);
					}
				}
			}
			else
			{
				contoursCollection.Contours.ForEach((v) => v.RegionId = -1);
				regionContourPairs[-1] = contoursCollection.Contours;
			}

			// sort levees by z value for each region
			foreach (var regionId in regionContourPairs.Keys.ToList())
			{
				// Default order is highest elevation first. Elevations 10, 12 and 11 are numbered
				// 1=12, 2=11 and 3=10; reverseNumbering makes 1=10.
				regionContourPairs[regionId] =
					reverseNumbering ? regionContourPairs[regionId].OrderBy((o) => o.Elevation).ToList() :
					regionContourPairs[regionId].OrderByDescending((o) => o.Elevation).ToList();
			}

			// recreated levee names for each region
			foreach (var regionKeyValue in regionContourPairs)
			{
				// A region with UserFriendlyId 3 gives labels such as "R3-2". ID -1 matches no
				// region, so its labels are plain numbers such as "2".
				var regionIdInLabel = polyRegions?.Where((o) => o.Id == regionKeyValue.Key)?.FirstOrDefault()?.UserFriendlyId;
				string regionName = regionIdInLabel != null ? "R" + regionIdInLabel + "-" : "";
				foreach ((ContourData cr, int i) in regionKeyValue.Value.Select((x, i) => (x, i + 1)).ToList())
				{
					cr.Label = ContoursCreationModel.CreateContourLabel(cr.Line.ToArray(), cr.Elevation, $"{regionName}{i}");
				}
			}
		}

		/// <summary>
		/// Moves contours from sourceId to destId in all three collections. A null sourceId affects
		/// every contour, and the default null destId clears the IDs so that UpdateContourData
		/// re-splits those contours by region.
		/// </summary>
		public void ChangeContourLabelsId(int? sourceId, int? destId = null)
		{
			var collections = new List<ContourCollection>()
			{
				ProjectVariables.Temp.ContourCollection,
				ProjectVariables.Temp.RawContourCollection,
			};
			collections.Add(ProjectVariables?.ContourCollection);
			foreach (var collection in collections.Where((v) => v?.Contours != null).ToList())
			{
				collection.Contours.ForEach((v) =>
				{
					if (sourceId != null && v.RegionId != sourceId) return;
					v.RegionId = destId;
				});
			}
		}

		/// <summary>
		/// Mutates and returns the given collection. Each contour is clipped by the polygons, and
		/// its label is cleared for later rebuilding.
		/// </summary>
		public static ContourCollection FilterContoursByRegions(ContourCollection contourCollection, List<List<Point>> regions, bool difference)
		{
			if (contourCollection?.Contours == null) return null;
			List<ContourData> newContoursCreatedBySplitting = new();
			contourCollection.Contours.ForEach((contour) =>
			{
				contour.Label = null;
				var result = PolyLineUtils.FilterPolyLinesByPolygons(contour.Line, regions, difference);
				if (result.Any())
				{
					// The first piece stays in the original object, and further pieces are cloned
					// and appended after the loop.
					contour.Line = result[0];
					result.RemoveAt(0);
					result.ForEach((newContourLines) =>
					{
						var newContourData = (ContourData)contour.Clone();
						newContourData.Line = newContourLines;
						newContoursCreatedBySplitting.Add(newContourData);
					});
				}
				else
				{
					contour.Line = null;
					contour = null;
				}
			});
			contourCollection.Contours.AddRange(newContoursCreatedBySplitting);
			// Drops contours that lost their line. An emptied collection is returned as null.
			contourCollection.Contours = contourCollection.Contours.Where((v) => v?.Line != null && v.Line.Any()).ToList();
			if (!contourCollection.Contours.Any()) contourCollection = null;
			return contourCollection;
		}

		/// <summary>
		/// Takes comma-separated labels. Whitespace is removed and case is ignored, so " r1 - 2"
		/// matches label "R1-2".
		/// </summary>
		public void DeleteContourLines(string lines)
		{
			var linesToProcess = lines.Split(',').ToList();
			var oldCountContours = ProjectVariables.Temp.ContourCollection?.Contours?.Count;
			var oldCountRawContours = ProjectVariables.Temp.RawContourCollection?.Contours?.Count;
			foreach (var line in linesToProcess)
			{
				var cleanedContourName = Regex.Replace(line, @"\s+", "").ToUpper();
				if (ProjectVariables.Temp.ContourCollection?.Contours != null)
				{
					ProjectVariables.Temp.ContourCollection.Contours = ProjectVariables.Temp.ContourCollection.Contours.Where((v) => (v.Label?.LabelText.ToUpper() != cleanedContourName)).ToList();
					// A collection emptied by deletion is set to null rather than left empty.
					if (!ProjectVariables.Temp.ContourCollection.Contours.Any())
					{
						ProjectVariables.Temp.ContourCollection = null;
					}
				}
				if (ProjectVariables.Temp.RawContourCollection?.Contours != null)
				{
					ProjectVariables.Temp.RawContourCollection.Contours = ProjectVariables.Temp.RawContourCollection.Contours.Where((v) => (v.Label?.LabelText.ToUpper() != cleanedContourName)).ToList();
					if (!ProjectVariables.Temp.RawContourCollection.Contours.Any())
					{
						ProjectVariables.Temp.RawContourCollection = null;
					}
				}
			}
			// Compares counts before and after. A collection that became null gives a null count,
			// which differs from its old count and therefore counts as a deletion.
			if (oldCountContours == ProjectVariables.Temp.ContourCollection?.Contours?.Count
				&& oldCountRawContours == ProjectVariables.Temp.RawContourCollection?.Contours?.Count)
			{
				MessageBoxHelper.ShowNonblocking(Translation._("Could not find any levee to delete."));
			}
			else
			{
				ProjectVariables.Temp.ContoursModified = true;
				WelveRix.Singleton.CommunicationsHub.FireOnContoursChangedEvent(this);
			}
		}

		/// <summary>
		/// With tempOnly the project collection is kept. Otherwise it is replaced with an empty
		/// instance, not null, and the event fires only if something was removed.
		/// </summary>
		public void DeleteAllLevees(bool tempOnly = false)
		{
			var hasDeletedLevees = false;
			if (ProjectVariables.Temp.ContourCollection != null)
			{
				hasDeletedLevees = true;
				ProjectVariables.Temp.ContourCollection = null;
			}
			if (ProjectVariables.Temp.RawContourCollection != null)
			{
				hasDeletedLevees = true;
				ProjectVariables.Temp.RawContourCollection = null;
			}
			if (!tempOnly && ProjectVariables.ContourCollection?.Contours?.Any() == true)
			{
				hasDeletedLevees = true;
				ProjectVariables.ContourCollection = new();
			}

			if (hasDeletedLevees)
			{
				WelveRix.Singleton.CommunicationsHub.FireOnContoursChangedEvent(this);
			}
		}
	}
}
