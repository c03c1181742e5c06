/*
 * Carves drain profiles into an elevation raster and totals cut and fill. CreateDrainsSurface
 * first gives each drain its min/max cut profiles and a bitmask of affected pixels, sorting drains
 * with forced batters apart from ordinary ones. It then visits columns one at a time, with rows
 * processed in parallel. For each pixel, the covering ordinary drain with the smallest reported
 * difference sets the new elevation, and a covering forced-batter drain that is closer still is
 * applied on top. Changed pixels are written to the output raster while cut and fill sums build up
 * under one shared lock. GetNearestDrain picks the drain whose polyline lies closest to a point.
 */
using CommonLib.HelperCode;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Windows;
using System.Threading.Tasks;
using System;

namespace MapLib.DesignTools
{
	public static class DrainDesign
	{
		/// <summary>
		/// returns cutVol, cutCells, fillVol, fillCells
		/// </summary>
		public static (double cutVolume, double cutCells, double fillVolume, double fillCells) CreateDrainsSurface(RasterStoreFast sourceRaster, RasterStoreFast outputRaster, IEnumerable<DrainLine> drains, ProgressChangedEventHandler progressUpdated = null, CancellationToken cancellationToken = default)
		{
			// Any missing input is logged and answered with all-zero totals instead of an
			// exception.
			if (drains == null || drains.Any() == false || outputRaster == null || sourceRaster == null)
			{
				CommonLib.Telemetry.Warn($"{nameof(CreateDrainsSurface)} not enough info", ("sourceRaster", sourceRaster?.ToString() ?? "null"), ("outputRaster", outputRaster?.ToString() ?? "null"), ("drains", drains?.ToString() ?? "null"));
				return (0,0,0,0);
			}
			var bitmasksNormalDrains = new List<(DrainLine drain, BitArray2D arr)>();
			var bitmasksLockedBatters = new List<(DrainLine drain, BitArray2D arr)>();
			foreach (var d in drains)
			{
				// ensure drain has min and max cut profiles, others this causes NullReferenceExceptions down the track
				d.populateMinMaxCut(sourceRaster);

				if (d.ForceBatters)
				{
					// This mask is built with a default token, so a cancellation request made
					// meanwhile is only seen by the check after the loop.
					bitmasksLockedBatters.Add((d, d.getAffectedPixels(sourceRaster, default(CancellationToken))));
				}
				else
				{
					bitmasksNormalDrains.Add((d, d.getAffectedPixels(sourceRaster, cancellationToken)));
				}
			}
			cancellationToken.ThrowIfCancellationRequested();

			// read from  source, write to output raster
			var nX = outputRaster.ColumnCount;
			var nY = outputRaster.RowCount;
			var val = outputRaster.NullValue;
			var cutVolume = 0.0;
			var fillVolume = 0.0;
			// Held as a double so the progress ratio below divides in floating point.
			var total = (double)(nY * nX);
			var cutCells = 0;
			var fillCells = 0;
			var statsLock = new object();
			var po = new ParallelOptions
			{
				CancellationToken = cancellationToken,
				MaxDegreeOfParallelism = Environment.ProcessorCount
			};

			bool anyBestFit = drains.Any(d => d.CreateMethod == DrainCreateMethod.BestFit);

			// Columns run one after another and rows in parallel, so progress can be reported
			// after each finished column.
			for (int x = 0; x < nX; x++)
			{
				Parallel.For(0, nY, po, y =>              //for each pixel
				{
					po.CancellationToken.ThrowIfCancellationRequested();
					var utmLocation = RasterMorphs.GridPoint2UTM(sourceRaster, x, y);
					var originalElevation = sourceRaster.Grid[x, y];
					if (originalElevation == val)
					{
						return;
					}

					var isWithinBottom = false;
					var newElevation = originalElevation;
					// Starts at MaxValue so any covering drain with a finite difference replaces
					// it.
					var diff = double.MaxValue;
					DrainLine chosenDrainForDrainDrainSlope = null;

					foreach ((var drain, var d) in bitmasksNormalDrains)
					{
						po.CancellationToken.ThrowIfCancellationRequested();
						if (d[x, y])
						{
							var newElev = drain.GetVectorValue(sourceRaster, utmLocation, newElevation, out var newDiff);
							if (diff > newDiff)
							{
								newElevation = newElev;
								diff = newDiff;
								chosenDrainForDrainDrainSlope = drain; //used for 'BestFit' graphing
								isWithinBottom = newDiff <= drain.DrainBottomWidth;
							}
						}
					}

					DrainLine chosenDrainForCreatingBatterSlope = null;
					foreach ((var drain, var d) in bitmasksLockedBatters)
					{
						var distToDrain = PolyLineUtils.DistanceToLine(drain.Points, utmLocation);
						// Locked-batter drains compete against the best ordinary-drain difference
						// using polyline distance, and replace it only when strictly closer.
						if (d[x, y] && diff > distToDrain)
						{
							diff = distToDrain;
							chosenDrainForCreatingBatterSlope = drain;
							isWithinBottom = distToDrain <= drain.DrainBottomWidth;
						}
					}

					// apply batter slope last to 'trump' any drains neabr batter drains
					if (chosenDrainForCreatingBatterSlope != null)
					{
						// Passes in the elevation already chosen from ordinary drains rather than
						// the original surface value.
						newElevation = chosenDrainForCreatingBatterSlope.GetVectorValue(sourceRaster, utmLocation, newElevation, out var newDiff);
					}

					// Untouched pixels are skipped, leaving whatever the output raster already
					// held there.
					if (newElevation == originalElevation)
					{
						return;
					}
					// only calc cutFill inside bitmask (saves clacs)
					if (newElevation < originalElevation)
					{
						var dif = originalElevation - newElevation;
						// The lock is needed because += on a shared double is not atomic across
						// parallel rows.
						lock (statsLock)
						{
							cutVolume += dif;
							cutCells++;
						}
						if(anyBestFit)
						{
							// log max cut for best fit
							var drainToLogStats = chosenDrainForCreatingBatterSlope ?? chosenDrainForDrainDrainSlope;
							// The batter drain, if any, is credited. Cuts within its bottom width
							// raise BestFitBottomMaxCut and others raise BestFitSlopeMaxCut, under
							// the lock because drains are shared across rows.
							if (drainToLogStats != null && drainToLogStats.CreateMethod == DrainCreateMethod.BestFit)
							{
								lock (statsLock)
								{
									if (isWithinBottom && dif > drainToLogStats.BestFitBottomMaxCut)
									{
										drainToLogStats.BestFitBottomMaxCut = dif;
									}
									else if (!isWithinBottom && dif > drainToLogStats.BestFitSlopeMaxCut)
									{
										drainToLogStats.BestFitSlopeMaxCut = dif;
									}
								}
							}
						}
					}
					else
					{
						lock (statsLock)
						{
							fillVolume += (newElevation - originalElevation);
							fillCells++;
						}
					}

					outputRaster[x, y] = newElevation;
				});

				if (progressUpdated != null)
				{
					// Percentage of columns done: with nX = nY = 200, after x = 49 this gives
					// (9800+200)/40000*100 = 25.
					var amnt = Math.Floor(((((x * nY) + nY) / total) * 100));
					progressUpdated(null, new ProgressChangedEventArgs((int)amnt, null));
				}
			}

			// Convert to m cubed by multiplying by cell area (note: previous cutFillSum is in m squared)
			cutVolume *= outputRaster.CellArea;
			fillVolume *= outputRaster.CellArea;

			outputRaster.ColorTableList = ColorTablesLib.CreateColorTableListFromContinuousColorTable(outputRaster);

			// The final event carries the output raster as its user state.
			progressUpdated?.Invoke(null, new ProgressChangedEventArgs(100, outputRaster));

			return (cutVolume, cutCells, fillVolume, fillCells);
		}

		public static DrainLine GetNearestDrain(Point utmPoint, IEnumerable<DrainLine> drains, CancellationToken cancellationToken)
		{
			// Returns null when drains is empty; on a tie the first drain found is kept.
			double bestDist = double.MaxValue;
			DrainLine retval = null;

			if (drains.CountIs(1))
			{
				return drains.Single();
			}
			foreach (var drain in drains)
			{
				cancellationToken.ThrowIfCancellationRequested();
				var dist = PolyLineUtils.DistanceToLine(drain.Points, utmPoint);
				if (bestDist > dist)
				{
					bestDist = dist;
					retval = drain;
				}
			}
			return retval;
		}

		/// <summary>
		/// BestFit drains get their ground chainage profile lowered by BestFitMinCut and by
		/// BestFitMaxCut; other methods set both profiles to null.
		/// </summary>
		private static void populateMinMaxCut(this DrainLine drainLine, RasterStoreFast rasterStoreSource)
		{
			var pointsAndChainages = drainLine.GetPointsAsChainage(rasterStoreSource);
			if (drainLine.CreateMethod == DrainCreateMethod.BestFit)
			{
				drainLine.MinCutProfile = pointsAndChainages.Select(d => new Point(d.X, d.Y - drainLine.BestFitMinCut)).ToArray();
				drainLine.MaxCutProfile = pointsAndChainages.Select(d => new Point(d.X, d.Y - drainLine.BestFitMaxCut)).ToArray();
			}
			else // DrainCreateMethod.Simple mean all the same
			{
				drainLine.MinCutProfile = drainLine.MaxCutProfile = null;
			}
		}
	}
}
