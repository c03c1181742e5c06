/*
 * Extension and factory methods for SerializableGridLayer: conversion to and from raster stores,
 * cloning, grids covering a boundary polygon, resampling to a new pixel size or footprint, and the
 * compact binary GridString codec. The codec writes a 28-byte header (width, minimum, range, null
 * value) followed by one uint per cell, row by row. ParseGridOffsetsString reads the same layout
 * back and derives the row count from the byte length. Resample and Clone return new layers, while
 * ResetFootprint and NormalizeFootprint change the given layer in place.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Runtime.CompilerServices;
using CommonLib.Models;
using CommonLib.HelperCode;
using System.Collections.Generic;
using System;
using System.Windows.Controls.Primitives;

namespace MapLib
{
    public static class SerializableGridLayerHelpers
    {
        public static RasterStoreFast ToRasterStore(this SerializableGridLayer serializableGridLayer, string rasterName = "Serialized Grid",  SurfaceLayerTypesV2 layerType = SurfaceLayerTypesV2.Empty)
        {
            // The name is looked up from TCI.LayerNames only when the caller kept the default name
            // and supplied a layer type.
            if(rasterName == "Serialized Grid" && layerType != SurfaceLayerTypesV2.Empty)
            {
                rasterName = TCI.LayerNames[layerType];
            }
            var rasterStore = new RasterStoreFast() { RasterDataType = RasterDataTypes.Double, RasterName = rasterName, LayerType = layerType, NullValue = serializableGridLayer.NullValue, UTMNS = serializableGridLayer.UtmNS, UTMZone = serializableGridLayer.UtmZone};
            // The width and height are the column and row counts times the pixel size, with the
            // corner at the layer's origin.
            rasterStore.Envelope = new Rect(serializableGridLayer.Origin.X, serializableGridLayer.Origin.Y, serializableGridLayer.PixelSize * serializableGridLayer.Grid.GetLength(0), serializableGridLayer.PixelSize * serializableGridLayer.Grid.GetLength(1));
            rasterStore.ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable();
            rasterStore.SetGrid(serializableGridLayer.Grid);
            return rasterStore; 
        }

        public static SerializableGridLayer ToSerializableGridLayer<T>(this T rasterStore) where T : RasterStore, new()
        {
            SerializableGridLayer serializableGridLayer = null;
            // rasterStore is already typed as T, so this is false only for null, and a null store
            // yields null.
            if (rasterStore is T)
            {
                serializableGridLayer = new SerializableGridLayer() { UtmNS = rasterStore.UTMNS, UtmZone = rasterStore.UTMZone, NullValue = rasterStore.NullValue, PixelSize = rasterStore.CellWidth, Origin = new Point(rasterStore.Envelope.X, rasterStore.Envelope.Y) };
                // A RasterStoreFast supplies its Grid property. Any other store, or a
                // RasterStoreFast whose Grid is null, falls back to GetGrid().
                serializableGridLayer.Grid = ((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid();
            }
            return serializableGridLayer;
        }

        public static SerializableGridLayer Clone(this SerializableGridLayer serializableGridLayer, double[,] newGrid = null)
        {
            var gridCopy = new SerializableGridLayer() { UtmNS = serializableGridLayer.UtmNS, UtmZone = serializableGridLayer.UtmZone, NullValue = serializableGridLayer.NullValue, PixelSize = serializableGridLayer.PixelSize, Origin = new Point(serializableGridLayer.Origin.X, serializableGridLayer.Origin.Y) };

            // A supplied newGrid is used as given and is not copied. Otherwise the source grid is
            // duplicated with GridHelpers.CloneGrid, so the clone does not share it.
            gridCopy.Grid = newGrid == null ? GridHelpers.CloneGrid(serializableGridLayer.Grid) : newGrid;
            return gridCopy;
        }

        public static SerializableGridLayer CreateEmptySerializableGridLayerFromBoundary(List<Point> boundary, double nullValue, double cellSize, int utmZone, string utmNs)
        {
            // A polygon needs at least three vertices, so shorter boundaries throw before any grid
            // is built.
            if (boundary.Count < 3) { throw new Exception("Boundary must have at least 3 points to create a SerializableGridLayer"); }

            var grid = GridHelpers.InitializeGridBasedOnBoundary(boundary, out Rect envelope, nullValue, cellSize);
            
            // The origin is the lower-left corner of the envelope the helper computed for the
            // boundary.
            return new SerializableGridLayer() { Grid = grid, NullValue = nullValue, UtmZone = utmZone, UtmNS = utmNs, Origin = new Point(envelope.X, envelope.Y), PixelSize = cellSize};
        }

        public static SerializableGridLayer CreateDefaultSerializableGridLayerFromBoundary(List<Point> boundary, double nullValue, double defaultValue, double cellSize, int utmZone, string utmNs)
        {
            var serializableGridLayer = CreateEmptySerializableGridLayerFromBoundary(boundary, nullValue, cellSize, utmZone, utmNs);

            // Only cells at points reported inside the boundary receive defaultValue. All other
            // cells keep the values from the empty grid.
            var gridPointsWithinBoundary = Shapes2DHelper.PolygonMath.GetPointsWithinPolygonByScanLineOblique(boundary, cellSize);

            var grid = serializableGridLayer.Grid;
            var envelope = serializableGridLayer.Envelope;

            foreach (var point in gridPointsWithinBoundary)
            {
                // Each point is mapped to column and row indexes using the layer's envelope, which
                // depends on the origin and pixel size set above.
                var location = GridHelpers.GetGridLocation(envelope, grid, point);
                grid[location.X, location.Y] = defaultValue;
            }

            return serializableGridLayer;
        }

        public static List<SerializableGridLayer> CreateDefaultSerializableGridLayersFromBoundaries(List<List<Point>> boundaries, double nullValue, double defaultValue, double cellSize, int utmZone, string utmNs)
        {
            var rasterStores = new List<SerializableGridLayer>(boundaries.Count);
            foreach (var boundary in boundaries)
            {
                rasterStores.Add(CreateDefaultSerializableGridLayerFromBoundary(boundary, nullValue, defaultValue, cellSize, utmZone, utmNs));
            }
            return rasterStores;
        }


        #region GridString format - lossy but compact

        public static string FormatGridOffsetsString(this SerializableGridLayer gridLayer)
        {
            var noDataValue = gridLayer.NullValue;
            var grid = gridLayer.Grid;
            int widthX = grid.GetUpperBound(0) + 1;
            int heightY = grid.GetUpperBound(1) + 1;
            double gridMin = gridLayer.Stats.Minimum;
            double gridRange = gridLayer.Stats.Maximum - gridMin;
            // Codes run from 1 to uint.MaxValue - 1, with 0 reserved for null. The minimum maps to
            // 1 and the maximum to uint.MaxValue - 2 + 1.
            const double unsignedIntegerRange = uint.MaxValue - 2.0;
            
            // noData value comes after gridMin and gridRange
            byte[] bytes = new byte[sizeof(int) + sizeof(double) + sizeof(double) + sizeof(double) + widthX * heightY * sizeof(uint)];
            int bytesOffset = 0;

            var bytesExtracted = BitConverter.GetBytes(widthX);
            System.Array.Copy(bytesExtracted, 0, bytes, bytesOffset, bytesExtracted.Length);
            bytesOffset += bytesExtracted.Length;
            bytesExtracted = BitConverter.GetBytes(gridMin);
            System.Array.Copy(bytesExtracted, 0, bytes, bytesOffset, bytesExtracted.Length);
            bytesOffset += bytesExtracted.Length;
            bytesExtracted = BitConverter.GetBytes(gridRange);
            System.Array.Copy(bytesExtracted, 0, bytes, bytesOffset, bytesExtracted.Length);
            bytesOffset += bytesExtracted.Length;
            bytesExtracted = BitConverter.GetBytes(noDataValue);
            System.Array.Copy(bytesExtracted, 0, bytes, bytesOffset, bytesExtracted.Length);
            bytesOffset += bytesExtracted.Length;

            // When every non-null value is the same (range 0), the scale is 0, so each non-null
            // cell gets code 1 and decodes back to the minimum.
            double valueToRepresent = gridRange > 0 ? unsignedIntegerRange / gridRange : 0;

            uint outValue;
            for (int y = 0; y < heightY; y++)
                for (int x = 0; x < widthX; x++)
                {
                    var value = grid[x, y];
                    // Null cells are written as code 0, which the parser turns back into the
                    // stored null value.
                    if (value == noDataValue)
                    {
                        outValue = 0;
                    }
                    else
                    {
                        // Example: min 10, max 20, so range 10. Value 20 gives 4294967293 + 1 =
                        // 4294967294, and value 10 gives 1. Values in between are rounded to the
                        // nearest step of range / 4294967293.
                        outValue = (uint)(Math.Round((value - gridMin) * valueToRepresent)) + 1;
                    }
                    bytesExtracted = BitConverter.GetBytes(outValue);
                    Array.Copy(bytesExtracted, 0, bytes, bytesOffset, sizeof(uint));
                    bytesOffset += sizeof(uint);
                }

            // Base64 output contains no spaces or newlines, which is how the GridString setter
            // tells this format from text.
            return Convert.ToBase64String(bytes);

        }
        public static double[,] ParseGridOffsetsString(string gridString)
        {
            if (string.IsNullOrEmpty(gridString)) return null;

            byte[] bytes = Convert.FromBase64String(gridString);
            // Input shorter than the 28-byte header, or with a non-positive width, yields null
            // rather than a grid.
            if (bytes.Length < sizeof(int) + sizeof(double) + sizeof(double) + sizeof(double)) return null;

            int bytesOffset = 0;

            int widthX = BitConverter.ToInt32(bytes, bytesOffset);
            if (widthX <= 0) return null;
            bytesOffset += sizeof(int);
            double gridMin = BitConverter.ToDouble(bytes, bytesOffset);
            bytesOffset += sizeof(double);
            double gridRange = BitConverter.ToDouble(bytes, bytesOffset);
            bytesOffset += sizeof(double);
            double noDataValue = BitConverter.ToDouble(bytes, bytesOffset);
            bytesOffset += sizeof(double);

            // The height is not stored. It is the remaining bytes divided by the width and 4, and
            // integer division drops any partial trailing row.
            int heightY = (bytes.Length - bytesOffset) / widthX / sizeof(uint);
            double[,] grid = new double[widthX, heightY];
            const double unsignedIntegerRange = uint.MaxValue - 2.0;
            // This is the inverse of the encoder's scale, so code c decodes to (c - 1) * range /
            // 4294967293 + min.
            double valueToRepresent = gridRange / unsignedIntegerRange;

            double value;
            uint inVal;
            for (int y = 0; y < heightY; y++)
                for (int x = 0; x < widthX; x++)
                {
                    inVal = BitConverter.ToUInt32(bytes, bytesOffset);

                    if (inVal == 0)
                    {
                        grid[x, y] = noDataValue;
                    }
                    else
                    {
                        // Example: min 10, range 10, code 4294967294 gives 4294967293 * 10 /
                        // 4294967293 + 10 = 20.
                        value = ((inVal - 1) * valueToRepresent) + gridMin;
                        grid[x, y] = value;
                    }
                    bytesOffset += sizeof(uint);
                }

            return grid;
        }

        #endregion

        public static SerializableGridLayer Resample(this SerializableGridLayer serializableGridLayer, double pixelSize, string rasterName = "Serialized Grid")
        {
            // On success, the clone takes the resampled grid and the new envelope's corner and
            // pixel size.
            if (GridHelpers.ResampleGrid(serializableGridLayer.Grid, serializableGridLayer.Envelope, serializableGridLayer.NullValue, pixelSize, out double[,] resampledGrid, out Rect resampledEnvelope))
            {
                var gridCopy = serializableGridLayer.Clone(resampledGrid);
                gridCopy.Origin = new Point(resampledEnvelope.X, resampledEnvelope.Y);
                gridCopy.PixelSize = pixelSize;
                return gridCopy;
            }
            else
            {
                // When the helper reports failure, the clone keeps the source origin and pixel
                // size. If resampledGrid came back null, Clone copies the source grid instead.
                return serializableGridLayer.Clone(resampledGrid);
            }
        }

        public static SerializableGridLayer NormalizeFootprint(this SerializableGridLayer serializableGridLayer, double pixelSize)
        {
            // Computes an envelope adjusted to the pixel size, then resamples this same layer onto
            // it.
            var newGridExtents = GridHelpers.GetAcceptableEnvelopeBasedOnEnvelope(serializableGridLayer.Envelope, pixelSize);
            return serializableGridLayer.ResetFootprint(newGridExtents, pixelSize);
        }

        public static SerializableGridLayer ResetFootprint(this SerializableGridLayer serializableGridLayer, Rect envelope, double pixelSize)
        {
            // Resampling reads the old Envelope, which is derived from Grid, Origin and PixelSize,
            // so it must run before any of those three are replaced.
            var resampledGrid = GridHelpers.ResampleGridToNewEnvelope(serializableGridLayer.Grid, serializableGridLayer.Envelope, serializableGridLayer.NullValue, envelope, pixelSize);
            // Each assignment below also clears the cached statistics, and Grid clears
            // EdgesKdTree. The returned object is the same layer, not a copy.
            serializableGridLayer.Grid = resampledGrid;
            serializableGridLayer.Origin = new Point(envelope.X, envelope.Y);
            serializableGridLayer.PixelSize = pixelSize;
            return serializableGridLayer;
        }
    }
}
