/*
 * Turns a grid of cell values into polygons, one per connected zone, with the polygons of enclosed
 * zones added as inner rings. Vectorize groups cells into zones through ZoneClump, gathers each
 * zone's cells into a set and hands it to VectorizeZone. VectorizeZone walks the zone's outline
 * one cell side at a time: getNextEdge picks a turn, and nextPoint, nextEdge and nextDirection
 * produce the next state. GetRingFromDirectionalEdges turns that walk into a closed ring on cell
 * corners. Vectorize returns grid coordinates, where cell (c, r) is centred on (c, r);
 * ConvertGridCoordsToReal maps such coordinates onto a raster's envelope.
 */
using CommonLib;
using CommonLib.HelperCode;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Shapes2DHelper;
using System.Linq;
using NGettext.Wpf;

namespace MapLib
{
    public static class ZoneVectorizer
    {
        /// <summary>
        /// Returns the outline walk of one zone as a list of edges, ending just before the walk
        /// would repeat its starting edge. A lone cell yields four edges, all at that cell,
        /// produced by four left turns.
        /// </summary>
        public static List<DirectionalEdge> VectorizeZone(HashSet<Point<int>> points, int columnCount, int rowCount)
        {
            //The vectorization strategy is to find the centers of all the edge pixels and perform a walk.

            Point<int> westernmostPoint = new Point<int>(int.MaxValue, int.MaxValue);
            // Only a strictly smaller X replaces the candidate, so among cells sharing the minimum
            // X the one met first in the set's enumeration wins. With an empty set the start stays
            // at (int.MaxValue, int.MaxValue), and the walk closes after four left turns around
            // that position.
            foreach (Point<int> pnt in points)
            {
                if (pnt.X < westernmostPoint.X) westernmostPoint = pnt;
            }
            var retVal = new List<DirectionalEdge>();
            DirectionalEdge startingEdge;
            // No cell lies at a smaller X, so the side this edge stands for is a true border, and
            // the walk can start there with travel direction North. The pairing of East with North
            // is the pairing that nextEdge expects.
            startingEdge = new DirectionalEdge(new Point<int>(westernmostPoint.X, westernmostPoint.Y), Edge.East, Direction.North);
            retVal.Add(startingEdge);

            DirectionalEdge prevEdge = startingEdge;
            while (true)
            {
                DirectionalEdge nextEdge = getNextEdge(prevEdge, points, columnCount, rowCount);

                // The walk ends only when cell, side and direction all match the start. Matching
                // the cell alone would stop early wherever the outline passes the starting cell
                // more than once.
                if ((nextEdge.PixelCenter.X == startingEdge.PixelCenter.X) && (nextEdge.PixelCenter.Y == startingEdge.PixelCenter.Y) &&
                    (nextEdge.PixelEdge == startingEdge.PixelEdge) && (nextEdge.TravelDirection == startingEdge.TravelDirection))
                {
                    break;
                }
                else
                {
                    retVal.Add(nextEdge);
                    prevEdge = nextEdge;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Decides the turn in three steps. If the cell straight ahead (one step in the travel
        /// direction) is not in the zone, turn left and stay on this cell. Otherwise, if the
        /// diagonal cell is in the zone, turn right and move onto it. Otherwise move straight
        /// ahead.
        /// </summary>
        private static DirectionalEdge getNextEdge(DirectionalEdge currentEdge, HashSet<Point<int>> points, int columnCount, int rowCount)
        {
            var currentPoint = currentEdge.PixelCenter;
            var currentDirection = currentEdge.TravelDirection;
            if (!frontRightPointExists(currentPoint, currentDirection, points, columnCount, rowCount))
            {
                return nextDirectionalEdge(currentPoint, currentEdge.PixelEdge, currentDirection, TurnDirection.Left);
            }
            else if (frontLeftPointExists(currentPoint, currentDirection, points, columnCount, rowCount))
            {
                return nextDirectionalEdge(currentPoint, currentEdge.PixelEdge, currentDirection, TurnDirection.Right);
            }
            else
            {
                return nextDirectionalEdge(currentPoint, currentEdge.PixelEdge, currentDirection, TurnDirection.Straight);
            }
        }

        /// <summary>
        /// Tests the diagonal cell, which is the one a right turn moves to: West checks (X+1, Y-1),
        /// North (X-1, Y-1), East (X-1, Y+1) and South (X+1, Y+1).
        /// </summary>
        private static bool frontLeftPointExists(Point<int> currentPoint, Direction currentDirection, HashSet<Point<int>> points, int columnCount, int rowCount)
        {
            bool edgeToFrontLeft = false;
            switch (currentDirection)
            {
                case Direction.West:
                    // A neighbour outside 0..columnCount-1 or 0..rowCount-1 counts as absent, so
                    // zones that touch the grid border are still closed off there.
                    if ((currentPoint.X < columnCount - 1) && (currentPoint.Y > 0))
                    {
                        if (points.Contains(new Point<int>(currentPoint.X + 1, currentPoint.Y - 1)))
                        {
                            return true;
                        }
                    }
                    break;
                case Direction.North:
                    if ((currentPoint.Y > 0) && (currentPoint.X > 0))
                    {
                        if (points.Contains(new Point<int>(currentPoint.X - 1, currentPoint.Y - 1)))
                        {
                            return true;
                        }
                    }
                    break;
                case Direction.East:
                    if ((currentPoint.X > 0) && (currentPoint.Y < rowCount - 1))
                    {
                        if (points.Contains(new Point<int>(currentPoint.X - 1, currentPoint.Y + 1)))
                        {
                            return true;
                        }
                    }
                    break;
                case Direction.South:
                    if ((currentPoint.Y < rowCount - 1) && (currentPoint.X < columnCount - 1))
                    {
                        if (points.Contains(new Point<int>(currentPoint.X + 1, currentPoint.Y + 1)))
                        {
                            return true;
                        }
                    }
                    break;
            }
            return edgeToFrontLeft;
        }

        /// <summary>
        /// Tests the cell one step ahead, the same cell a straight move goes to: West is X+1, North
        /// is Y-1, East is X-1 and South is Y+1.
        /// </summary>
        private static bool frontRightPointExists(Point<int> currentPoint, Direction currentDirection, HashSet<Point<int>> points, int columnCount, int rowCount)
        {
            bool edgeToFrontRight = false;
            switch (currentDirection)
            {
                case Direction.West:
                    if (currentPoint.X < columnCount - 1)
                    {
                        if (points.Contains(new Point<int>(currentPoint.X + 1, currentPoint.Y)))
                        {
                            return true;
                        }
                    }
                    break;
                case Direction.North:
                    if ((currentPoint.Y > 0))
                    {
                        if (points.Contains(new Point<int>(currentPoint.X, currentPoint.Y - 1)))
                        {
                            return true;
                        }
                    }
                    break;
                case Direction.East:
                    if (currentPoint.X > 0)
                    {
                        if (points.Contains(new Point<int>(currentPoint.X - 1, currentPoint.Y)))
                        {
                            return true;
                        }
                    }
                    break;
                case Direction.South:
                    if (currentPoint.Y < rowCount - 1)
                    {
                        if (points.Contains(new Point<int>(currentPoint.X, currentPoint.Y + 1)))
                        {
                            return true;
                        }
                    }
                    break;
            }
            return edgeToFrontRight;
        }

        private static DirectionalEdge nextDirectionalEdge(Point<int> currentPoint, Edge currentEdge, Direction currentDirection, TurnDirection turnDirection)
        {
            return new DirectionalEdge(nextPoint(currentPoint, currentDirection, turnDirection), nextEdge(currentEdge, currentDirection, turnDirection),
                nextDirection(currentDirection, turnDirection));
        }

        /// <summary>
        /// Right moves diagonally and Straight moves one cell, with the same offsets the two
        /// neighbour tests check. Left stays on the current cell.
        /// </summary>
        private static Point<int> nextPoint(Point<int> currentPoint, Direction currentDirection, TurnDirection turnDirection)
        {
            var nextPoint = new Point<int>();
            switch (turnDirection)
            {
                case TurnDirection.Right:
                    switch (currentDirection)
                    {
                        case Direction.West:
                            nextPoint = new Point<int>(currentPoint.X + 1, currentPoint.Y - 1);
                            break;
                        case Direction.North:
                            nextPoint = new Point<int>(currentPoint.X - 1, currentPoint.Y - 1);
                            break;
                        case Direction.East:
                            nextPoint = new Point<int>(currentPoint.X - 1, currentPoint.Y + 1);
                            break;
                        case Direction.South:
                            nextPoint = new Point<int>(currentPoint.X + 1, currentPoint.Y + 1);
                            break;
                    }
                    break;
                case TurnDirection.Straight:
                    switch (currentDirection)
                    {
                        case Direction.West:
                            nextPoint = new Point<int>(currentPoint.X + 1, currentPoint.Y);
                            break;
                        case Direction.North:
                            nextPoint = new Point<int>(currentPoint.X, currentPoint.Y - 1);
                            break;
                        case Direction.East:
                            nextPoint = new Point<int>(currentPoint.X - 1, currentPoint.Y);
                            break;
                        case Direction.South:
                            nextPoint = new Point<int>(currentPoint.X, currentPoint.Y + 1);
                            break;
                    }
                    break;
                case TurnDirection.Left:
                    switch (currentDirection)
                    {
                        case Direction.West:
                            nextPoint = new Point<int>(currentPoint.X, currentPoint.Y);
                            break;
                        case Direction.North:
                            nextPoint = new Point<int>(currentPoint.X, currentPoint.Y);
                            break;
                        case Direction.East:
                            nextPoint = new Point<int>(currentPoint.X, currentPoint.Y);
                            break;
                        case Direction.South:
                            nextPoint = new Point<int>(currentPoint.X, currentPoint.Y);
                            break;
                    }
                    break;
            }

            return nextPoint;
        }

        /// <summary>
        /// Straight keeps the side. Turning maps side and direction in pairs: (East, North),
        /// (North, West), (West, South) and (South, East). Every left or right turn from one of
        /// these pairs lands on another, and the walk starts on (East, North), so the console
        /// branches below are not reached from VectorizeZone.
        /// </summary>
        private static Edge nextEdge(Edge currentEdge, Direction currentDirection, TurnDirection turnDirection)
        {
            Edge nextEdge = currentEdge;
            if (turnDirection != TurnDirection.Straight)
            {
                switch (currentEdge)
                {
                    case Edge.West:
                        if (currentDirection == Direction.South)
                        {
                            switch (turnDirection)
                            {
                                case TurnDirection.Right:
                                    nextEdge = Edge.North;
                                    break;
                                case TurnDirection.Left:
                                    nextEdge = Edge.South;
                                    break;
                            }
                        }
                        else
                        {
                            Console.WriteLine("Can only go south on a western edge");
                        }
                        break;
                    case Edge.North:
                        if (currentDirection == Direction.West)
                        {
                            switch (turnDirection)
                            {
                                case TurnDirection.Right:
                                    nextEdge = Edge.East;
                                    break;
                                case TurnDirection.Left:
                                    nextEdge = Edge.West;
                                    break;
                            }
                        }
                        else
                        {
                            Console.WriteLine("Can only go east on a northern edge");
                        }
                        break;
                    case Edge.East:
                        if (currentDirection == Direction.North)
                        {
                            switch (turnDirection)
                            {
                                case TurnDirection.Right:
                                    nextEdge = Edge.South;
                                    break;
                                case TurnDirection.Left:
                                    nextEdge = Edge.North;
                                    break;
                            }
                        }
                        else
                        {
                            Console.WriteLine("Can only go north on a eastern edge");
                        }
                        break;
                    case Edge.South:
                        if (currentDirection == Direction.East)
                        {
                            switch (turnDirection)
                            {
                                case TurnDirection.Right:
                                    nextEdge = Edge.West;
                                    break;
                                case TurnDirection.Left:
                                    nextEdge = Edge.East;
                                    break;
                            }
                        }
                        else
                        {
                            Console.WriteLine("Can only go west on a southern edge");
                        }
                        break;
                }
            }

            return nextEdge;
        }

        /// <summary>
        /// Right turns cycle West to North, North to East, East to South and South to West; left
        /// turns run the reverse cycle; Straight keeps the direction.
        /// </summary>
        private static Direction nextDirection(Direction currentDirection, TurnDirection turnDirection)
        {
            Direction nextDirection = currentDirection;
            switch (currentDirection)
            {
                case Direction.West:
                    switch (turnDirection)
                    {
                        case TurnDirection.Right:
                            nextDirection = Direction.North;
                            break;
                        case TurnDirection.Left:
                            nextDirection = Direction.South;
                            break;
                    }
                    break;
                case Direction.North:
                    switch (turnDirection)
                    {
                        case TurnDirection.Right:
                            nextDirection = Direction.East;
                            break;
                        case TurnDirection.Left:
                            nextDirection = Direction.West;
                            break;
                    }
                    break;
                case Direction.East:
                    switch (turnDirection)
                    {
                        case TurnDirection.Right:
                            nextDirection = Direction.South;
                            break;
                        case TurnDirection.Left:
                            nextDirection = Direction.North;
                            break;
                    }
                    break;
                case Direction.South:
                    switch (turnDirection)
                    {
                        case TurnDirection.Right:
                            nextDirection = Direction.West;
                            break;
                        case TurnDirection.Left:
                            nextDirection = Direction.East;
                            break;
                    }
                    break;
            }

            return nextDirection;
        }

        /// <summary>
        /// Each edge becomes a unit segment on a cell side, chosen by its travel direction alone.
        /// Because consecutive walk edges share an endpoint, the first edge adds both of its ends
        /// and every later edge adds only its stop point.
        /// </summary>
        public static List<Point> GetRingFromDirectionalEdges(List<DirectionalEdge> edgeList)
        {
            List<Point> ring = new List<Point>();
            foreach (var currentEdge in edgeList)
            {
                Point startPoint = new();
                Point stopPoint = new();
                var center = currentEdge.PixelCenter;
                // For a cell centred at (x, y): West runs along y-0.5 toward +X, North along x-0.5
                // toward -Y, East along y+0.5 toward -X and South along x+0.5 toward +Y.
                switch (currentEdge.TravelDirection)
                {
                    case Direction.West:
                        startPoint = new Point(center.X - .5, center.Y - .5);
                        stopPoint = new Point(center.X + .5, center.Y - .5);
                        break;
                    case Direction.North:
                        startPoint = new Point(center.X - .5, center.Y + .5);
                        stopPoint = new Point(center.X - .5, center.Y - .5);
                        break;
                    case Direction.East:
                        startPoint = new Point(center.X + .5, center.Y + .5);
                        stopPoint = new Point(center.X - .5, center.Y + .5);
                        break;
                    case Direction.South:
                        startPoint = new Point(center.X + .5, center.Y - .5);
                        stopPoint = new Point(center.X + .5, center.Y + .5);
                        break;
                }
                // For a lone cell at (x, y), the walk N, W, S, E gives (x-.5,y+.5), (x-.5,y-.5),
                // (x+.5,y-.5), (x+.5,y+.5), (x-.5,y+.5). That is five points, with the last one
                // repeating the first, so the ring comes out closed.
                if (ring.Count == 0)
                {
                    ring.Add(startPoint);
                    ring.Add(stopPoint);
                }
                else
                {
                    ring.Add(stopPoint);
                }
            }
            return ring;
        }

        /// <summary>
        /// Builds new polygons with converted outer and inner rings, copying Id and Value. Any
        /// failure is sent to Telemetry and rethrown as a new exception whose message adds the
        /// translated text and which keeps the original as its inner exception.
        /// </summary>
        public static List<Polygon> ConvertGridCoordsToReal(RasterStore raster, List<Polygon> polygons)
        {
            List <Polygon> newPolygons;

            try
            {
                newPolygons = new List<Polygon>();

                for (int polyIndex = 0; polyIndex < polygons.Count; polyIndex++)
                {
                    Polygon newPoly = new Polygon(convertGridIndicesToRealCoords(polygons[polyIndex].PolyCoords, raster))
                    {
                        Id = polygons[polyIndex].Id,
                        Value = polygons[polyIndex].Value
                    };
                        foreach (var innerRing in polygons[polyIndex].InnerRings)
                        {
                            newPoly.AddInnerRing(new Polygon(convertGridIndicesToRealCoords(innerRing.PolyCoords, raster)));
                        }

                    newPolygons.Add(newPoly);
                }
            }
            catch (Exception er)
            {
                Telemetry.TrackException(er);
                throw new Exception(Translation._("Error converting vectorized zone coordinates.") + System.Environment.NewLine + er.Message, er);
            }

            return newPolygons;
        }

        /// <summary>
        /// Cell index 0 maps to the centre of the first cell, and Y is flipped so that row 0 lies
        /// at the top of the envelope. Example: with Envelope X=100, Y=200, Height=50 and 10x10
        /// cells, (0,0) becomes (105, 245) and the corner (-0.5,-0.5) becomes (100, 250).
        /// </summary>
        private static List<Point> convertGridIndicesToRealCoords(List<Point> coords, RasterStore rasterStore)
        {
            var realCoords = new List<Point>();
            foreach (var coord in coords)
            {
                Point realPoint = new Point(
                    rasterStore.Envelope.X + (rasterStore.CellWidth) / 2.0 + coord.X * rasterStore.CellWidth,
                    rasterStore.Envelope.Y + rasterStore.Envelope.Height - (rasterStore.CellHeight) / 2.0 - coord.Y * rasterStore.CellHeight);
                realCoords.Add(realPoint);
            }

            return realCoords;
        }

        /// <summary>
        /// Steps in order: find zones and their values, trace each zone's outer ring in parallel,
        /// sort the rings by area, attach each ring as a hole of the smallest larger ring that
        /// contains it, then drop zones whose value equals the raster's null value.
        /// </summary>
        public static List<Polygon> Vectorize(RasterStoreFast raster)
        {
            var rasterData = raster.Grid;
            var nullValue = raster.NullValue;

            var columnCount = raster.ColumnCount;
            var rowCount = raster.RowCount;

            // The cell-label grid returned through out is discarded; only each zone's run-length
            // segments are used.
            Dictionary<uint, List<ClumpSegment>> zoneSegments = ZoneClump.FindZonesByScanMethod(rasterData, out uint[,] _);

            Dictionary<uint, double> zoneValues = ZoneClump.GetClumpValues(rasterData, zoneSegments);


            ConcurrentDictionary<uint, List<DirectionalEdge>> DirectionalEdgeMembers = new();
            ConcurrentDictionary<uint, List<Point>> OuterRingMembers = new();

            var polygons = new List<Polygon>();
            // Each zone builds its own cell set, so the only shared writes go to the two
            // concurrent dictionaries.
            Parallel.ForEach(zoneSegments, item =>
            {
                var clumps = item.Value;

                var zonePoints = new HashSet<Point<int>>();

                foreach (var segment in clumps)
                {
                    for (uint j = 0; j < segment.Length;  j++)
                    {
                        // Segments are runs of consecutive row-major indices, so each index is
                        // converted back to a (column, row) point.
                        uint index = segment.StartIndex+j;
                        Point<int> currentPt = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, index);
                        zonePoints.Add(currentPt);
                    }
                }

                var directionalEdgeMembers = ZoneVectorizer.VectorizeZone(zonePoints, columnCount, rowCount);
                // Zone ids come from dictionary keys, so each TryAdd meets a new key.
                DirectionalEdgeMembers.TryAdd(item.Key, directionalEdgeMembers);
                OuterRingMembers.TryAdd(item.Key, ZoneVectorizer.GetRingFromDirectionalEdges(directionalEdgeMembers));

            });


            List<Polygon> ringPolys = new List<Polygon>();
            // Pairs each ring's position in ringPolys with its NetArea. keyIndex follows the same
            // enumeration that fills ringPolys, so the stored position stays valid after sorting.
            int[][] keyVals = new int[OuterRingMembers.Count][];

            int keyIndex = 0;

            foreach (var keyValComponent in OuterRingMembers)
            {
                Polygon ringPoly = new Polygon(keyValComponent.Value);
                ringPoly.Id = Convert.ToInt32(keyValComponent.Key);
                ringPoly.Value = zoneValues[keyValComponent.Key];
                ringPolys.Add(ringPoly);
                // Convert.ToInt32 rounds the area to the nearest integer and throws if it exceeds
                // int range.
                keyVals[keyIndex] = new int[2] { keyIndex, Convert.ToInt32(ringPoly.NetArea) };
                keyIndex += 1;
            }

            // Ascending by rounded area. Array.Sort is not stable, so rings with equal rounded
            // areas may come out in any order.
            Array.Sort(keyVals, (x, y) =>
            {
                return x[1].CompareTo(y[1]);
            });

            for (int i = 0; i < keyVals.Length; i++)
            {
                polygons.Add(ringPolys[keyVals[i][0]]);
            }


            // Polygons are in ascending area order, and the scan over j starts at 0. The first
            // host that passes both tests is therefore the smallest candidate, which gives the
            // nearest enclosing zone rather than an outer ancestor.
            for (int i = 0; i < polygons.Count; i++)
            {
                for (int j = 0; j < polygons.Count; j++)
                {
                    // A host can only enclose ring i if its area is larger. This cheap test skips
                    // the point-in-polygon check for smaller polygons, including i itself.
                    if (polygons[j].NetArea > polygons[i].GrossArea)
                    {
                        // Uses the centre of the first walked cell, the westernmost cell of zone
                        // i. That centre lies inside ring i and is in the same grid space as the
                        // rings.
                        Point<int> samplePoint = DirectionalEdgeMembers[Convert.ToUInt32(polygons[i].Id)][0].PixelCenter;
                        if (polygons[j].PointInPolygon(new Point(samplePoint.X, samplePoint.Y)))
                        {
                            // Only the first matching host gets the hole. The break keeps a ring
                            // from also becoming a hole of larger polygons further out.
                            polygons[j].AddInnerRing(new Polygon(polygons[i].PolyCoords));
                            break;
                        }
                    }
                }
            }

            // Null-valued zones have already taken part in nesting. A null zone inside another
            // zone therefore still leaves a hole in it, and zones inside a null zone lose their
            // host when it is removed.
            List<int> removals = new List<int>();

            for (int i = 0; i < polygons.Count; i++)
            {
                if (polygons[i].Value.CompareTo(nullValue) == 0)
                {
                    removals.Add(i);
                    zoneSegments.Remove(Convert.ToUInt32(polygons[i].Id));
                }
            }

            // Indices were collected in ascending order, so removing from the end keeps the
            // earlier indices pointing at the right polygons.
            for (int i = removals.Count - 1; i >= 0; i--)
            {
                polygons.RemoveAt(removals[i]);
            }

            return polygons;
        }
    }
}
