/*
 * Traces the outer boundary of a clump of set cells in a row-major bit grid and returns it as a
 * closed polygon in map coordinates. The start is the left-most set cell, taking the upper one on
 * ties, within the first band of rows that hold set cells. From that cell's west side the walk
 * follows cell sides with the clump on its right. At each step it turns right, turns left or goes
 * straight, based on two neighbour tests, until it reaches the starting side again. The walked
 * sides become grid-unit vertices, which are then scaled and flipped into the envelope's
 * coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MapLib
{
    public class BitArrayVectorizer{

        /// <summary>
        /// Row 0 is the top of the envelope and each cell is cellSize wide. bitArray must hold
        /// rowCount × columnCount bits in row-major order.
        /// </summary>
        public static List<Point> GetClumpOuterRing(Rect envelope, double cellSize, System.Collections.BitArray bitArray, int columnCount, int rowCount)
        {
            List<CommonLib.HelperCode.DirectionalEdge> outerRing = getOuterRingOfClump(bitArray, columnCount, rowCount);
            List<Point> ringPoints = getRingFromDirectionalEdges(outerRing);
            List<Point> outerCoordRing = convertGridIndicesToRealCoords(ringPoints, envelope, cellSize);
            return outerCoordRing;
        }

        /// <summary>
        /// Returns false at the first set bit; an array of length zero counts as empty.
        /// </summary>
        static bool bitArrayIsEmpty(System.Collections.BitArray bitArray)
        {
            for (int i = 0; i < bitArray.Count; i++)
            {
                if (bitArray[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Picks the start cell, then follows the boundary from it one side at a time. It returns
        /// the sides in walking order, with the starting side first and not repeated at the end.
        /// </summary>
        static List<CommonLib.HelperCode.DirectionalEdge> getOuterRingOfClump(System.Collections.BitArray bitArray, int numberOfColumns, int numberOfRows)
        {
            // bitArray.Count serves as the "no cell yet" marker, since no valid position equals
            // it.
            int firstPointPosition = bitArray.Count;
            bool bitValueFound = false;
            bool betweenSetBits = false;
            
            for (int r = 0; r < numberOfRows; r++)
            {
                for (int c = 0; c < numberOfColumns; c++)
                {
                    // Reset for every column so that, after the inner loop, it is true only when
                    // this row held a set bit, because the loop breaks right after setting it.
                    betweenSetBits = false;
                    // Cell (c, r) sits at r × columns + c, the same indexing every lookup below
                    // uses.
                    int position = r * numberOfColumns + c;
                    if (bitArray[position])
                    {
                        bitValueFound = true;
                        betweenSetBits = true;

                        // Only the first set bit of each row is examined. It replaces the start
                        // only when it lies in a column strictly left of the current start, so
                        // among equally left cells the upper one is kept.
                        if (firstPointPosition == bitArray.Count)
                        {
                            firstPointPosition = position;
                            break;
                        }
                        else
                        {
                            if (c >= firstPointPosition % numberOfColumns) break;
                            firstPointPosition = position;
                            break;
                        }

                    }
                    
                }

	            // Stops once the start sits in column 0, where nothing further left can exist, or
	            // at the first empty row after rows with set bits. For example, rows "....",
	            // "..#.", ".##." and "...." give position 6 from row 1, then 9 from row 2, and row
	            // 3 ends the scan with the start at column 1, row 2.
	            if((firstPointPosition != bitArray.Count && firstPointPosition % numberOfColumns ==0) || (bitValueFound && !betweenSetBits))
	            {
		            break;
	            }
            }

            if (firstPointPosition == bitArray.Count)
            {
                Console.WriteLine("is there no set pixels in the bit array?");
            }

            List<CommonLib.HelperCode.DirectionalEdge> outerRing = new List<CommonLib.HelperCode.DirectionalEdge>();
            // The start is the left-most cell, so its west side lies on the boundary. The walk
            // begins there heading north, a side that the Edge enum labels East.
            CommonLib.HelperCode.DirectionalEdge currentEdge = new CommonLib.HelperCode.DirectionalEdge(GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks<int>(numberOfColumns, numberOfRows, (uint)firstPointPosition),
                CommonLib.HelperCode.Edge.East, CommonLib.HelperCode.Direction.North);
            outerRing.Add(currentEdge);
            CommonLib.HelperCode.DirectionalEdge nextEdge = currentEdge;
            // Each step is compared with the first side by cell, edge label and direction. The
            // loop ends when the walk comes back to it, so the start side is not added twice.
            while (true)
            {
                nextEdge = getNextEdge(nextEdge, bitArray, numberOfColumns, numberOfRows);
                if (nextEdge.PixelCenter.X == currentEdge.PixelCenter.X && nextEdge.PixelCenter.Y == currentEdge.PixelCenter.Y
                    && nextEdge.PixelEdge == currentEdge.PixelEdge && nextEdge.TravelDirection == currentEdge.TravelDirection)
                {
                    break;
                }
                else
                {
                    outerRing.Add(nextEdge);
                }
            }

            return outerRing;
        }

        /// <summary>
        /// The first test wins. With no cell straight ahead the walk turns right round the current
        /// cell's corner; with cells both ahead and diagonally ahead-left it moves left onto the
        /// diagonal cell; with only the cell ahead it goes straight into it. For example, heading
        /// north from (2,3): if (2,2) is unset, it heads east on (2,3). If (2,2) and (1,2) are set,
        /// it heads west on (1,2). If only (2,2) is set, it heads north on (2,2). Cells touching
        /// only at a corner are therefore not joined to the ring.
        /// </summary>
        static CommonLib.HelperCode.DirectionalEdge getNextEdge(CommonLib.HelperCode.DirectionalEdge currentEdge, System.Collections.BitArray bitArray, int numberOfColumns, int numberOfRows)
        {
            CommonLib.HelperCode.DirectionalEdge newEdge;
            if (!frontRightPointExists(currentEdge.PixelCenter, currentEdge.TravelDirection, bitArray, numberOfColumns, numberOfRows))
            {
                newEdge = nextDirectionalEdge(currentEdge.PixelCenter, currentEdge.PixelEdge, currentEdge.TravelDirection,
                    CommonLib.HelperCode.TurnDirection.Right);
            }
            else if(frontLeftPointExists(currentEdge.PixelCenter, currentEdge.TravelDirection, bitArray, numberOfColumns, numberOfRows))
            {
                newEdge = nextDirectionalEdge(currentEdge.PixelCenter, currentEdge.PixelEdge, currentEdge.TravelDirection, 
                    CommonLib.HelperCode.TurnDirection.Left);
            }
            else
            {
                newEdge = nextDirectionalEdge(currentEdge.PixelCenter, currentEdge.PixelEdge, currentEdge.TravelDirection, CommonLib.HelperCode.TurnDirection.Forward);
            }
            
            return newEdge;
        }

        /// <summary>
        /// Front-left is the cell diagonally ahead on the side away from the clump, with rows
        /// counted downward. That is north-west when heading north, north-east heading east,
        /// south-west heading west and south-east heading south. Cells outside the grid count as
        /// unset, and each case tests bounds before indexing.
        /// </summary>
        static bool frontLeftPointExists(CommonLib.HelperCode.Point<int> currentPoint, CommonLib.HelperCode.Direction currentDirection, System.Collections.BitArray bitArray, int numberOfColumns, int numberOfRows)
        {
            bool frontLeftPointExists = false;
            switch (currentDirection)
            {
                case CommonLib.HelperCode.Direction.East:
                    if (currentPoint.X < numberOfColumns - 1 && currentPoint.Y>0 && bitArray[(currentPoint.Y - 1) * numberOfColumns + currentPoint.X + 1])
                        return true;
                    break;
                case CommonLib.HelperCode.Direction.North:
                    if (currentPoint.Y > 0 && currentPoint.X > 0 && bitArray[(currentPoint.Y - 1) * numberOfColumns + currentPoint.X - 1])
                        return true;
                    break;
                case CommonLib.HelperCode.Direction.West:
                    if (currentPoint.X > 0 && currentPoint.Y < numberOfRows - 1 && bitArray[(currentPoint.Y + 1) * numberOfColumns + currentPoint.X - 1])
                        return true;
                    break;
                case CommonLib.HelperCode.Direction.South:
                    if (currentPoint.Y < numberOfRows - 1 && currentPoint.X < numberOfColumns - 1 && bitArray[(currentPoint.Y + 1) * numberOfColumns + currentPoint.X + 1])
                        return true;
                    break;
            }
            return frontLeftPointExists;
        }

        /// <summary>
        /// Front-right is the cell directly ahead of the current cell: the east neighbour heading
        /// east, the row above heading north, the west neighbour heading west and the row below
        /// heading south. Cells past the grid edge count as unset.
        /// </summary>
        static bool frontRightPointExists(CommonLib.HelperCode.Point<int> currentPoint, CommonLib.HelperCode.Direction currentDirection, System.Collections.BitArray bitArray, int numberOfColumns, int numberOfRows)
        {
            bool frontRightPointExists = false;
            switch (currentDirection)
            {
                case CommonLib.HelperCode.Direction.East:
                    if (currentPoint.X < numberOfColumns - 1 && bitArray[currentPoint.Y * numberOfColumns + currentPoint.X + 1])
                        return true;
                    break;
                case CommonLib.HelperCode.Direction.North:
                    if (currentPoint.Y > 0 && bitArray[(currentPoint.Y - 1) * numberOfColumns + currentPoint.X])
                        return true;
                    break;
                case CommonLib.HelperCode.Direction.West:
                    if (currentPoint.X > 0 && bitArray[currentPoint.Y * numberOfColumns + currentPoint.X - 1])
                        return true;
                    break;
                case CommonLib.HelperCode.Direction.South:
                    if (currentPoint.Y < numberOfRows - 1 && bitArray[(currentPoint.Y + 1) * numberOfColumns + currentPoint.X])
                        return true;
                    break;
            }
            return frontRightPointExists;
        }

        /// <summary>
        /// Combines the three per-field rules so the cell, edge label and direction change together
        /// for one turn.
        /// </summary>
        static CommonLib.HelperCode.DirectionalEdge nextDirectionalEdge(CommonLib.HelperCode.Point<int> currentPoint, CommonLib.HelperCode.Edge currentEdge, CommonLib.HelperCode.Direction currentDirection, CommonLib.HelperCode.TurnDirection turnDirection)
        {
            return new CommonLib.HelperCode.DirectionalEdge(nextPoint(currentPoint, currentDirection, turnDirection), nextEdge(currentEdge, currentDirection, turnDirection), nextDirection(currentDirection, turnDirection));
        }

        /// <summary>
        /// Left moves to the diagonal front-left cell, forward moves to the cell ahead, and right
        /// stays on the current cell, pivoting round its corner. The right-turn cases are identical
        /// for all four directions.
        /// </summary>
        static CommonLib.HelperCode.Point<int> nextPoint(CommonLib.HelperCode.Point<int> currentPoint, CommonLib.HelperCode.Direction currentDirection, CommonLib.HelperCode.TurnDirection turnDirection)
        {
            CommonLib.HelperCode.Point<int> newPoint = new CommonLib.HelperCode.Point<int>();
            switch (turnDirection)
            {
                case CommonLib.HelperCode.TurnDirection.Left:
                    switch (currentDirection)
                    {
                        case CommonLib.HelperCode.Direction.East:
                            newPoint = new CommonLib.HelperCode.Point<int>(currentPoint.X + 1, currentPoint.Y - 1);
                            break;
                        case CommonLib.HelperCode.Direction.North:
                            newPoint = new CommonLib.HelperCode.Point<int>(currentPoint.X - 1, currentPoint.Y - 1);
                            break;
                        case CommonLib.HelperCode.Direction.West:
                            newPoint = new CommonLib.HelperCode.Point<int>(currentPoint.X - 1, currentPoint.Y + 1);
                            break;
                        case CommonLib.HelperCode.Direction.South:
                            newPoint = new CommonLib.HelperCode.Point<int>(currentPoint.X + 1, currentPoint.Y + 1);
                            break;
                    }
                    break;
                case CommonLib.HelperCode.TurnDirection.Forward:
                    switch (currentDirection)
                    {
                        case CommonLib.HelperCode.Direction.East:
                            newPoint = new CommonLib.HelperCode.Point<int>(currentPoint.X + 1, currentPoint.Y);
                            break;
                        case CommonLib.HelperCode.Direction.North:
                            newPoint = new CommonLib.HelperCode.Point<int>(currentPoint.X, currentPoint.Y - 1);
                            break;
                        case CommonLib.HelperCode.Direction.West:
                            newPoint = new CommonLib.HelperCode.Point<int>(currentPoint.X - 1, currentPoint.Y);
                            break;
                        case CommonLib.HelperCode.Direction.South:
                            newPoint = new CommonLib.HelperCode.Point<int>(currentPoint.X, currentPoint.Y + 1);
                            break;
                    }
                    break;
                case CommonLib.HelperCode.TurnDirection.Right:
                    switch (currentDirection)
                    {
                        case CommonLib.HelperCode.Direction.East:
                            newPoint = new CommonLib.HelperCode.Point<int>(currentPoint.X, currentPoint.Y);
                            break;
                        case CommonLib.HelperCode.Direction.North:
                            newPoint = new CommonLib.HelperCode.Point<int>(currentPoint.X, currentPoint.Y);
                            break;
                        case CommonLib.HelperCode.Direction.West:
                            newPoint = new CommonLib.HelperCode.Point<int>(currentPoint.X, currentPoint.Y);
                            break;
                        case CommonLib.HelperCode.Direction.South:
                            newPoint = new CommonLib.HelperCode.Point<int>(currentPoint.X, currentPoint.Y);
                            break;
                    }
                    break;
            }
            return newPoint;
        }

        /// <summary>
        /// Each label pairs with one direction: West with south, North with east, East with north
        /// and South with west. A left or right turn picks the label paired with the new direction.
        /// Any other pairing only writes a console message and keeps the label.
        /// </summary>
        static CommonLib.HelperCode.Edge nextEdge(CommonLib.HelperCode.Edge currentEdge, CommonLib.HelperCode.Direction currentDirection, CommonLib.HelperCode.TurnDirection turnDirection)
        {
            CommonLib.HelperCode.Edge newEdge = currentEdge;
            if(turnDirection != CommonLib.HelperCode.TurnDirection.Forward) // edge will be the same if you're going forward, so we can skip this.
            {
                switch (currentEdge)
                {
                    case CommonLib.HelperCode.Edge.West: //going south
                        if (currentDirection == CommonLib.HelperCode.Direction.South)
                        {
                            switch (turnDirection)
                            {
                                case CommonLib.HelperCode.TurnDirection.Left:
                                    newEdge = CommonLib.HelperCode.Edge.North;
                                    break;
                                case CommonLib.HelperCode.TurnDirection.Right:
                                    newEdge = CommonLib.HelperCode.Edge.South;
                                    break;
                            }
                        }
                        else
                        {
                            Console.WriteLine("Can only go south on a western edge");
                        }
                        break;
                    case CommonLib.HelperCode.Edge.North: //going East
                        if (currentDirection == CommonLib.HelperCode.Direction.East)
                        {
                            switch (turnDirection)
                            {
                                case CommonLib.HelperCode.TurnDirection.Left:
                                    newEdge = CommonLib.HelperCode.Edge.East;
                                    break;
                                case CommonLib.HelperCode.TurnDirection.Right:
                                    newEdge = CommonLib.HelperCode.Edge.West;
                                    break;
                            }
                        }
                        else
                        {
                            Console.WriteLine("Can only go east on a northern edge");
                        }
                        break;
                    case CommonLib.HelperCode.Edge.East: // going north
                        if (currentDirection == CommonLib.HelperCode.Direction.North)
                        {
                            switch (turnDirection)
                            {
                                case CommonLib.HelperCode.TurnDirection.Left:
                                    newEdge = CommonLib.HelperCode.Edge.South;
                                    break;
                                case CommonLib.HelperCode.TurnDirection.Right:
                                    newEdge = CommonLib.HelperCode.Edge.North;
                                    break;
                            }
                        }
                        else
                        {
                            Console.WriteLine("Can only go north on a eastern edge");
                        }
                        break;
                    case CommonLib.HelperCode.Edge.South: //going West
                        if (currentDirection == CommonLib.HelperCode.Direction.West)
                        {
                            switch (turnDirection)
                            {
                                case CommonLib.HelperCode.TurnDirection.Left:
                                    newEdge = CommonLib.HelperCode.Edge.West;
                                    break;
                                case CommonLib.HelperCode.TurnDirection.Right:
                                    newEdge = CommonLib.HelperCode.Edge.East;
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
            
            return newEdge;
        }

        /// <summary>
        /// A left turn rotates the heading anticlockwise on the compass (east to north to west to
        /// south), and a right turn rotates it clockwise.
        /// </summary>
        static CommonLib.HelperCode.Direction nextDirection(CommonLib.HelperCode.Direction currentDirection, CommonLib.HelperCode.TurnDirection turnDirection)
        {
            CommonLib.HelperCode.Direction newDirection = currentDirection;
            if(turnDirection != CommonLib.HelperCode.TurnDirection.Forward) // direction will be the same if you're going forward, so we can skip this.
            {
                switch (currentDirection)
                {
                    case CommonLib.HelperCode.Direction.East:
                        switch (turnDirection)
                        {
                            case CommonLib.HelperCode.TurnDirection.Left:
                                newDirection = CommonLib.HelperCode.Direction.North;
                                break;
                            case CommonLib.HelperCode.TurnDirection.Right:
                                newDirection = CommonLib.HelperCode.Direction.South;
                                break;
                        }
                        break;
                    case CommonLib.HelperCode.Direction.North:
                        switch (turnDirection)
                        {
                            case CommonLib.HelperCode.TurnDirection.Left:
                                newDirection = CommonLib.HelperCode.Direction.West;
                                break;
                            case CommonLib.HelperCode.TurnDirection.Right:
                                newDirection = CommonLib.HelperCode.Direction.East;
                                break;
                        }
                        break;
                    case CommonLib.HelperCode.Direction.West:
                        switch (turnDirection)
                        {
                            case CommonLib.HelperCode.TurnDirection.Left:
                                newDirection = CommonLib.HelperCode.Direction.South;
                                break;
                            case CommonLib.HelperCode.TurnDirection.Right:
                                newDirection = CommonLib.HelperCode.Direction.North;
                                break;
                        }
                        break;
                    case CommonLib.HelperCode.Direction.South:
                        switch (turnDirection)
                        {
                            case CommonLib.HelperCode.TurnDirection.Left:
                                newDirection = CommonLib.HelperCode.Direction.East;
                                break;
                            case CommonLib.HelperCode.TurnDirection.Right:
                                newDirection = CommonLib.HelperCode.Direction.West;
                                break;
                        }
                        break;
                }
            }
            return newDirection;
        }
        
        /// <summary>
        /// Cell centres sit at integer grid positions, so each walked side runs between corners
        /// offset by ±0.5. With rows counted downward, heading north uses the cell's west side,
        /// east its top, south its east side and west its bottom.
        /// </summary>
        static List<Point> getRingFromDirectionalEdges(List<CommonLib.HelperCode.DirectionalEdge> edgeList)
        {
            List<Point> pointList = new List<Point>();
            foreach(CommonLib.HelperCode.DirectionalEdge edge in edgeList)
            {
                Point startPoint = new Point();
                Point endPoint = new Point();
                CommonLib.HelperCode.Point<int> pixelCenter = edge.PixelCenter;
                switch (edge.TravelDirection)
                {
                    case CommonLib.HelperCode.Direction.East:
                        startPoint = new Point(pixelCenter.X - 0.5, pixelCenter.Y - 0.5);
                        endPoint = new Point(pixelCenter.X + 0.5, pixelCenter.Y - 0.5);
                        break;
                    case CommonLib.HelperCode.Direction.North:
                        startPoint = new Point(pixelCenter.X - 0.5, pixelCenter.Y + 0.5);
                        endPoint = new Point(pixelCenter.X - 0.5, pixelCenter.Y - 0.5);
                        break;
                    case CommonLib.HelperCode.Direction.West:
                        startPoint = new Point(pixelCenter.X + 0.5, pixelCenter.Y + 0.5);
                        endPoint = new Point(pixelCenter.X - 0.5, pixelCenter.Y + 0.5);
                        break;
                    case CommonLib.HelperCode.Direction.South:
                        startPoint = new Point(pixelCenter.X + 0.5, pixelCenter.Y - 0.5);
                        endPoint = new Point(pixelCenter.X + 0.5, pixelCenter.Y + 0.5);
                        break;
                }
                // Each side starts where the previous one ended, so only the first contributes
                // both ends. The last side ends at the first start, which closes the ring with the
                // first point repeated. For example, a lone cell at (2,3) yields (1.5,3.5),
                // (1.5,2.5), (2.5,2.5), (2.5,3.5) and (1.5,3.5).
                if (pointList.Count == 0)
                {
                    pointList.Add(startPoint);
                    pointList.Add(endPoint);
                }
                else
                {
                    pointList.Add(endPoint);
                }
            }
            return pointList;
        }

        /// <summary>
        /// Grid position 0 maps to the centre of the first cell, and rows grow downward from the
        /// envelope's top edge. For example, with envelope X 100, Y 200, height 50 and cellSize 10,
        /// the grid point (1.5, 2.5) maps to (120, 220).
        /// </summary>
        static List<Point> convertGridIndicesToRealCoords(List<Point> coords, Rect envelope, double cellSize)
        {
            List<Point> realCoordsList = new List<Point>();
            foreach(Point pt in coords)
            {
                Point newPt = new Point(envelope.X + (cellSize/2.0) + (pt.X * cellSize), envelope.Y + envelope.Height - (cellSize / 2.0) - (pt.Y * cellSize));
                realCoordsList.Add(newPt);
            }
            return realCoordsList;
        }

    }

    
}
