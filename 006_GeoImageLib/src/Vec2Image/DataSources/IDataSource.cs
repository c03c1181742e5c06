/*
 * Disposable vector data source exposing its extent, its shape type and a settable coordinate
 * transform, and returning shapes as lists of coordinate arrays.
 */
using System;
using System.Collections.Generic;
using GeoImageLib.Vec2Image.CoordinateTransform;

namespace GeoImageLib.Vec2Image.DataSources;

public interface IDataSource : IDisposable
{
	ICoordinateTransform CoordinateTransform
	{
		get;
		set;
	}

	Extent Extent { get; }

	ShapeType ShapeType { get; }

	void ResetShapes();

	List<double[]> GetNextShape(out ShapeType shapeType, ref SymbolInfo symbolInfo);
}
