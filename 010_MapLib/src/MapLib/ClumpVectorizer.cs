using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;

namespace MapLib
{
    /// <summary>
    /// Class ClumpVectorizer
    /// </summary>
    public class ClumpVectorizer
    {

        /// <summary>
        /// Gets the outer (exterior) ring for the specified (clump) gridcells.
        /// </summary>
        public static List<Point> GetClumpOuterRing<T>(T rasterStore, List<Point<int>> gridCells) where T : RasterStore, new()
        {
            return convertGridIndicesToRealCoords(
              getRingFromDirectionalEdges(
                getClumpOuterRing(new HashSet<Point<int>>(gridCells), rasterStore.ColumnCount, rasterStore.RowCount)),
              rasterStore);
        }

        /// <summary>
        /// Gets the clump outer ring.
        /// </summary>
        /// <param name="points">The points.</param>
        /// <param name="numberOfColumns">The number columns.</param>
        /// <param name="numberOfRows">The number rows.</param>
        /// <returns>List&lt;DirectionalEdge&gt;.</returns>
        private static List<DirectionalEdge> getClumpOuterRing(HashSet<Point<int>> points, int numberOfColumns, int numberOfRows)
        {
            Point<int> startPoint = new Point<int>(int.MaxValue, int.MaxValue);
            foreach (Point<int> point in points)
            {
                if (point.X < startPoint.X)
                {
                    startPoint = point;
                }
            }

            List<DirectionalEdge> directionalEdgeList = new List<DirectionalEdge>();
            DirectionalEdge startEdge = new DirectionalEdge(new Point<int>(startPoint.X, startPoint.Y), Edge.East, Direction.North);
            directionalEdgeList.Add(startEdge);

            DirectionalEdge currentEdge = startEdge;
            while (true)
            {
                currentEdge = getNextEdge(currentEdge, points, numberOfColumns, numberOfRows);
                if (currentEdge.PixelCenter.X == startEdge.PixelCenter.X &&
                    currentEdge.PixelCenter.Y == startEdge.PixelCenter.Y &&
                    currentEdge.PixelEdge == startEdge.PixelEdge &&
                    currentEdge.TravelDirection == startEdge.TravelDirection)
                {
                    break;
                }
                directionalEdgeList.Add(currentEdge);
            }

                return directionalEdgeList;
        }

        /// <summary>
        /// Gets the next edge.
        /// </summary>
        /// <param name="currentEdge">The current edge.</param>
        /// <param name="points">The points.</param>
        /// <param name="numberOfColumns">The number of columns.</param>
        /// <param name="numberOfRows">The number of rows.</param>
        /// <returns>DirectionalEdge.</returns>
        private static DirectionalEdge getNextEdge(DirectionalEdge currentEdge, HashSet<Point<int>> points, int numberOfColumns, int numberOfRows)
        {
            DirectionalEdge retVal;
            if (!frontRightPointExists(currentEdge.PixelCenter, currentEdge.TravelDirection, points, numberOfColumns, numberOfRows))
            {
                retVal = nextDirectionalEdge(currentEdge.PixelCenter, currentEdge.PixelEdge, currentEdge.TravelDirection, TurnDirection.CounterClockwise);
            }
            else
            {
                if (frontLeftPointExists(currentEdge.PixelCenter, currentEdge.TravelDirection, points, numberOfColumns, numberOfRows))
                {
                    retVal = nextDirectionalEdge(currentEdge.PixelCenter, currentEdge.PixelEdge, currentEdge.TravelDirection, TurnDirection.Clockwise);
                }
                else
                {
                    retVal = nextDirectionalEdge(currentEdge.PixelCenter, currentEdge.PixelEdge, currentEdge.TravelDirection, TurnDirection.Straight);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Does a clump point exist to the front left.
        /// </summary>
        /// <param name="currentPoint">The current point.</param>
        /// <param name="currentDirection">The current direction.</param>
        /// <param name="points">The points.</param>
        /// <param name="numberOfColumns">The number of columns.</param>
        /// <param name="numberOfRows">The number of rows.</param>
        /// <returns><c>true</c> if  [is front left point true] [the specified current point]; otherwise, <c>false</c>.</returns>
        private static bool frontLeftPointExists(Point<int> currentPoint, Direction currentDirection, HashSet<Point<int>> points, int numberOfColumns, int numberOfRows)
        {
            bool retVal = false;
            switch (currentDirection)
            {
                case Direction.East:
                    if (currentPoint.X < numberOfColumns - 1 && currentPoint.Y > 0)
                    {
                        if (points.Contains(new Point<int>(currentPoint.X + 1, currentPoint.Y - 1)))
                        {
                            return true;
                        }
                    }
                    break;
                case Direction.North:
                    if (currentPoint.Y > 0 && currentPoint.X > 0)
                    {
                        if (points.Contains(new Point<int>(currentPoint.X - 1, currentPoint.Y - 1)))
                        {
                            return true;
                        }
                    }
                    break;
                case Direction.West:
                    if (currentPoint.X > 0 && currentPoint.Y < numberOfRows - 1)
                    {
                        if (points.Contains(new Point<int>(currentPoint.X - 1, currentPoint.Y + 1)))
                        {
                            return true;
                        }
                    }
                    break;
                case Direction.South:
                    if (currentPoint.Y < numberOfRows - 1 && currentPoint.X < numberOfColumns - 1)
                    {
                        if (points.Contains(new Point<int>(currentPoint.X + 1, currentPoint.Y + 1)))
                        {
                            return true;
                        }
                    }
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Does a clump point exist to the front right.
        /// </summary>
        /// <param name="currentPoint">The current point.</param>
        /// <param name="currentDirection">The current direction.</param>
        /// <param name="points">The points.</param>
        /// <param name="numberOfColumns">The number of columns.</param>
        /// <param name="numberOfRows">The number of rows.</param>
        /// <returns><c>true</c> if  [is front right point true] [the specified current point]; otherwise, <c>false</c>.</returns>
        private static bool frontRightPointExists(Point<int> currentPoint, Direction currentDirection, HashSet<Point<int>> points, int numberOfColumns, int numberOfRows)
        {
            bool retVal = false;
            switch (currentDirection)
            {
                case Direction.East:
                    if (currentPoint.X < numberOfColumns - 1)
                    {
                        if (points.Contains(new Point<int>(currentPoint.X + 1, currentPoint.Y)))
                        {
                            return true;
                        }
                    }
                    break;
                case Direction.North:
                    if (currentPoint.Y > 0)
                    {
                        if (points.Contains(new Point<int>(currentPoint.X, currentPoint.Y - 1)))
                        {
                            return true;
                        }
                    }
                    break;
                case Direction.West:
                    if (currentPoint.X > 0)
                    {
                        if (points.Contains(new Point<int>(currentPoint.X - 1, currentPoint.Y)))
                        {
                            return true;
                        }
                    }
                    break;
                case Direction.South:
                    if (currentPoint.Y < numberOfRows - 1)
                    {
                        if (points.Contains(new Point<int>(currentPoint.X, currentPoint.Y + 1)))
                        {
                            return true;
                        }
                    }
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Gets the next directional edge.
        /// </summary>
        /// <param name="currentPoint">The current point.</param>
        /// <param name="currentEdge">The current edge.</param>
        /// <param name="currentDirection">The current direction.</param>
        /// <param name="turnDirection">The turn direction.</param>
        /// <returns>DirectionalEdge.</returns>
        private static DirectionalEdge nextDirectionalEdge(Point<int> currentPoint, Edge currentEdge, Direction currentDirection, TurnDirection turnDirection)
        {
            return new DirectionalEdge(nextPoint(currentPoint, currentDirection, turnDirection), nextEdge(currentEdge, currentDirection, turnDirection), nextDirection(currentDirection, turnDirection));
        }

        /// <summary>
        /// Gets the next point.
        /// </summary>
        /// <param name="currentPoint">The current point.</param>
        /// <param name="currentDirection">The current direction.</param>
        /// <param name="turnDirection">The turn direction.</param>
        /// <returns>Point&lt;System.Int32&gt;.</returns>
        private static Point<int> nextPoint(Point<int> currentPoint, Direction currentDirection, TurnDirection turnDirection)
        {
            Point<int> retVal = new Point<int>();
            switch (turnDirection)
            {
                case TurnDirection.Clockwise:
                    switch (currentDirection)
                    {
                        case Direction.East:
                            retVal = new Point<int>(currentPoint.X + 1, currentPoint.Y - 1);
                            break;
                        case Direction.North:
                            retVal = new Point<int>(currentPoint.X - 1, currentPoint.Y - 1);
                            break;
                        case Direction.West:
                            retVal = new Point<int>(currentPoint.X - 1, currentPoint.Y + 1);
                            break;
                        case Direction.South:
                            retVal = new Point<int>(currentPoint.X + 1, currentPoint.Y + 1);
                            break;
                    }
                    break;
                case TurnDirection.Straight:
                    switch (currentDirection)
                    {
                        case Direction.East:
                            retVal = new Point<int>(currentPoint.X + 1, currentPoint.Y);
                            break;
                        case Direction.North:
                            retVal = new Point<int>(currentPoint.X, currentPoint.Y - 1);
                            break;
                        case Direction.West:
                            retVal = new Point<int>(currentPoint.X - 1, currentPoint.Y);
                            break;
                        case Direction.South:
                            retVal = new Point<int>(currentPoint.X, currentPoint.Y + 1);
                            break;
                    }
                    break;
                case TurnDirection.CounterClockwise:
                    switch (currentDirection)
                    {
                        case Direction.East:
                        case Direction.North:
                        case Direction.West:
                        case Direction.South:
                            retVal = new Point<int>(currentPoint.X, currentPoint.Y);
                            break;
                    }
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Gets the next edge.
        /// </summary>
        /// <param name="currentEdge">The current edge.</param>
        /// <param name="currentDirection">The current direction.</param>
        /// <param name="turnDirection">The turn direction.</param>
        /// <returns>Edge.</returns>
        private static Edge nextEdge(Edge currentEdge, Direction currentDirection, TurnDirection turnDirection)
        {
            Edge retVal = currentEdge;

            if (turnDirection != TurnDirection.Straight)
            {
                switch (currentEdge)
                {
                    case Edge.West:
                        if (currentDirection == Direction.South)
                        {
                            switch (turnDirection)
                            {
                                case TurnDirection.Clockwise:
                                    retVal = Edge.North;
                                    break;
                                case TurnDirection.CounterClockwise:
                                    retVal = Edge.South;
                                    break;
                            }
                        }
                        else
                        {
                            Console.WriteLine("Can only go south on a western edge");
                        }

                        break;

                    case Edge.North:
                        if (currentDirection == Direction.East)
                        {
                            switch (turnDirection)
                            {
                                case TurnDirection.Clockwise:
                                    retVal = Edge.East;
                                    break;
                                case TurnDirection.CounterClockwise:
                                    retVal = Edge.West;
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
                                case TurnDirection.Clockwise:
                                    retVal = Edge.South;
                                    break;
                                case TurnDirection.CounterClockwise:
                                    retVal = Edge.North;
                                    break;
                            }
                        }
                        else
                        {
                            Console.WriteLine("Can only go north on a eastern edge");
                        }

                        break;
                    case Edge.South:
                        if (currentDirection == Direction.West)
                        {
                            switch (turnDirection)
                            {
                                case TurnDirection.Clockwise:
                                    retVal = Edge.West;
                                    break;
                                case TurnDirection.CounterClockwise:
                                    retVal = Edge.East;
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
            return retVal;
        }

        /// <summary>
        /// Gets the next direction.
        /// </summary>
        /// <param name="currentDirection">The current direction.</param>
        /// <param name="turnDirection">The turn direction.</param>
        /// <returns>Direction.</returns>
        private static Direction nextDirection(Direction currentDirection, TurnDirection turnDirection)
        {
            Direction retVal = currentDirection;

            if (turnDirection != TurnDirection.Straight)
            {
                switch (currentDirection)
                {
                    case Direction.East:
                        switch (turnDirection)
                        {
                            case TurnDirection.Clockwise:
                                retVal = Direction.North;
                                break;
                            case TurnDirection.CounterClockwise:
                                retVal = Direction.South;
                                break;
                        }
                        break;

                    case Direction.North:
                        switch (turnDirection)
                        {
                            case TurnDirection.Clockwise:
                                retVal = Direction.West;
                                break;
                            case TurnDirection.CounterClockwise:
                                retVal = Direction.East;
                                break;
                        }
                        break;

                    case Direction.West:
                        switch (turnDirection)
                        {
                            case TurnDirection.Clockwise:
                                retVal = Direction.South;
                                break;
                            case TurnDirection.CounterClockwise:
                                retVal = Direction.North;
                                break;
                        }
                        break;

                    case Direction.South:
                        switch (turnDirection)
                        {
                            case TurnDirection.Clockwise:
                                retVal = Direction.East;
                                break;
                            case TurnDirection.CounterClockwise:
                                retVal = Direction.West;
                                break;
                        }
                        break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Gets the ring from directional edges.
        /// </summary>
        /// <param name="edgeList">The edge list.</param>
        /// <returns>List&lt;Point&gt;.</returns>
        private static List<Point> getRingFromDirectionalEdges(List<DirectionalEdge> edgeList)
        {
            List<Point> retPoints = new List<Point>();
            foreach (DirectionalEdge edge in edgeList)
            {
                Point startPoint = new Point();
                Point endPoint = new Point();
                Point<int> pixelCenter = edge.PixelCenter;
                switch (edge.TravelDirection)
                {
                    case Direction.East:
                        startPoint = new Point(pixelCenter.X - 0.5, pixelCenter.Y - 0.5);
                        endPoint = new Point(pixelCenter.X + 0.5, pixelCenter.Y - 0.5);
                        break;
                    case Direction.North:
                        startPoint = new Point(pixelCenter.X - 0.5, pixelCenter.Y + 0.5);
                        endPoint = new Point(pixelCenter.X - 0.5, pixelCenter.Y - 0.5);
                        break;
                    case Direction.West:
                        startPoint = new Point(pixelCenter.X + 0.5, pixelCenter.Y + 0.5);
                        endPoint = new Point(pixelCenter.X - 0.5, pixelCenter.Y + 0.5);
                        break;
                    case Direction.South:
                        startPoint = new Point(pixelCenter.X + 0.5, pixelCenter.Y - 0.5);
                        endPoint = new Point(pixelCenter.X + 0.5, pixelCenter.Y + 0.5);
                        break;
                }
                if (retPoints.Count == 0)
                {
                    retPoints.Add(startPoint);
                    retPoints.Add(endPoint);
                }
                else
                {
                    retPoints.Add(endPoint);
                }
            }
            return retPoints;
        }

        /// <summary>
        /// Converts the grid cell indices to upper left relative coordinates.
        /// </summary>
        /// <param name="coords">The coords.</param>
        /// <param name="rasterStore">The raster store.</param>
        /// <returns>List&lt;Point&gt;.</returns>
        private static List<Point> convertGridIndicesToRealCoords<T>(List<Point> coords, T rasterStore) where T : RasterStore, new()
        {
            List<Point> retPoints = new List<Point>();
            double cellwidth = rasterStore.CellWidth;
            double cellheight = rasterStore.CellHeight;
            foreach (Point point in coords)
            {
                Point retPoint = new Point(rasterStore.Envelope.X + (cellwidth / 2) + (point.X * cellwidth), rasterStore.Envelope.Y + rasterStore.Envelope.Height - (cellheight / 2) - ((point.Y) * cellheight));
                retPoints.Add(retPoint);
            }

            return retPoints;
        }


        /// <summary>
        /// Gets the clumps with fewer than the specified number of pixels,
        /// sorted descending by their pixel count.
        /// </summary>
        /// <param name="clumpMembers"></param>
        /// <param name="numberOfCells">The number of cells.</param>
        /// <returns>Dictionary&lt;uint, List&lt;uint&gt;&gt;.</returns>
        public static Dictionary<uint, List<uint>> GetClumpMembersWithFewPixelsThan(Dictionary<uint, List<uint>> clumpMembers, int numberOfCells)
        {
            return clumpMembers.Where(clump => clump.Value.Count < numberOfCells).OrderByDescending(clump => clump.Value.Count).ToDictionary(k => k.Key, v => v.Value);
        }

        /// <summary>
        /// Clumps the is solid.
        /// </summary>
        /// <param name="grid"></param>
        /// <param name="clumpMembers">The clump pointsFromClumpIndices.</param>
        /// <returns><c>true</c> if [is solid] [the specified clump pointsFromClumpIndices]; otherwise, <c>false</c>.</returns>
        public static bool ClumpIsSolid(double[,] grid, List<uint> clumpMembers)
        {
            List<Point<int>> clumpPoints = new List<Point<int>>(clumpMembers.Count);
            foreach (uint cellIndex in clumpMembers)
            {
                clumpPoints.Add(GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(grid.GetLength(0),grid.GetLength(1),cellIndex));
            }

            return ClumpIsSolid(clumpPoints);
        }

        /// <summary>
        /// Clumps the is solid.
        /// </summary>
        /// <param name="clumpPoints">The clump pointsFromClumpIndices.</param>
        /// <returns><c>true</c> if [is solid] [the specified clump pointsFromClumpIndices]; otherwise, <c>false</c>.</returns>
        public static bool ClumpIsSolid(List<Point<int>> clumpPoints)
        {
            // The clump is *NOT* solid if there's a line with a hole in it.
            // So, group and order the points by line
            foreach (int lineY in clumpPoints.GroupBy(points => points.Y).OrderBy(p => p.Key).Select(p => p.Key).ToList())
            {
                // and for each line, order the points by x.
                List<int> xValsOnCurrentLine = clumpPoints.Where(points => points.Y == lineY).OrderBy(points => points.X)
                    .Select(points => points.X).OrderBy(x => x).ToList();
                int lineCount = 0;
                int lastX = 0;
                foreach (int x in xValsOnCurrentLine)
                {
                    // if the last X on this line wasn't exactly one unit away, 
                    // then there's a hole in this clump and it's *NOT* solid.
                    if (lineCount > 0 && x - lastX > 1)
                    {
                        return false;
                    }
                    lastX = x;
                    lineCount++;
                }
            }

            return true;
        }

        /// <summary>
        /// Gets the internal pixel posibilities.
        /// If you *were* doing an internal sieve, you would only do it if the clump was fairly
        /// small.   This would be a list of the potential indices for that operation.
        /// </summary>
        /// <param name="clumpIdArray">The clump pointsFromClumpIndices.</param>
        /// <param name="clumpGridIndices"></param>
        /// <returns>List&lt;Point&gt;.</returns>
        public static List<Point<int>> GetInternalPixelPosibilities(uint[,] clumpIdArray, List<uint> clumpGridIndices)
        {
            // first convert to the 2d point based coordinate system.
            List<Point<int>> clumpPoints = new List<Point<int>>(clumpGridIndices.Count);
            foreach (uint cellIndex in clumpGridIndices){
                clumpPoints.Add(GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(clumpIdArray.GetLength(0),clumpIdArray.GetLength(1),cellIndex));
                
            }
            return GetInternalPixelPosibilities(clumpPoints);
        }

        /// <summary>
        /// Gets the internal pixel posibilities.
        /// If you *were* doing an internal sieve, you would only do it if the clump was fairly
        /// small.   This would be a list of the potential indices for that operation.
        /// </summary>
        /// <param name="columnCount"></param>
        /// <param name="rowCount"></param>
        /// <param name="bitArray"></param>
        /// <returns></returns>
        public static List<Point<int>> GetInternalPixelPosibilities(int columnCount, int rowCount, BitArray bitArray)
        {
            // first convert to the 2d point based coordinate system.
            List<Point<int>> clumpPoints = new List<Point<int>>(bitArray.Count);
            for (uint i = 0; i < bitArray.Count; i++)
            {
                if (bitArray.Get((int)i))
                {
                    clumpPoints.Add(GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, i));
                }
            }
            return GetInternalPixelPosibilities(clumpPoints);
        }

        /// <summary>
        /// assuming we have a group of pointsFromClumpIndices**ON THE SAME LINE** we want
        /// the p1.X + 1 point as well as the p2.X -1 point.
        /// </summary>
        /// <param name="clumpPoints"></param>
        /// <returns></returns>
        public static List<Point<int>> GetInternalPixelPosibilities(List<Point<int>> clumpPoints)
        {
            List<Point<int>> retVal = new List<Point<int>>();
            // The clump is has a hole in it if there's a line with a hole in it.
            // So, group and order the points by line
            foreach (int lineY in clumpPoints.GroupBy(points => points.Y).OrderBy(p => p.Key).Select(p => p.Key).ToList())
            {
                List<int> xValsOnCurrentLine = clumpPoints.Where(points => points.Y == lineY)
                                               .OrderBy(points => points.X).Select(points => points.X)
                                               .OrderBy(x => x).ToList();
                int lineCount = 0;
                int lastX = 0;
                foreach (int x in xValsOnCurrentLine)
                {
                    // if the last X on this line wasn't exactly one unit away, 
                    // then there's a hole in this clump and it's *NOT* solid.
                    //
                    // So in addition to *NOT* PUSHING THE INDEX ALREADY PRESENT, we have to push the
                    // X that's not exactly one away, in addition to the X that's not exactly one away.
                    if (lineCount > 0 && x - lastX > 1)
                    {
                            retVal.Add(new Point<int>(lastX + 1, lineY));
                            if (x - lastX > 2)
                            {
                                retVal.Add(new Point<int>(x - 1, lineY));
                            }
                    }
                    lastX = x;
                    lineCount++;
                }
            }

            return retVal;
        }

    }
}
