/*
 * One point of a spline with two optional handle points; the delta properties give each handle as
 * an offset from the node and are null when that handle is unset, which sends
 * Bezier.FindOnConstrained to its straight-line case.
 */
using CommonLib;
using System.Windows;

namespace CommonLib.HelperCode
{
    public class SplineNode
    {
        public int Id { get; set; }

        public string Name
        {
            get
            {
                return Id.ToString();
            }
        }

        public Point NodeCoords { get; set; }

        public Point? Handle1Coords { get; set; }

        public Point? Handle2Coords { get; set; }

        public Vector? Handle1Delta { get => Handle1Coords - NodeCoords; }
        public Vector? Handle2Delta { get => Handle2Coords - NodeCoords; }
    }
}
