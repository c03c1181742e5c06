/*
 * Describes one band of a discrete colour table: a Minimum to Maximum value range paired with a
 * colour given as four ints, which ToColor turns into a WPF Color and ToString turns into JSON
 * text.
 */
using System;
using System.Windows.Media;


namespace MapLib
{
    #region discreteColorTableEntry etc.

    [Serializable]
    public class DiscreteColorTableEntry
    {
        public DiscreteColorTableEntry()
        {
        }
        public DiscreteColorTableEntry(double minimum, double maximum, int red, int green, int blue, int opacity)
        {
            Minimum = minimum;
            Maximum = maximum;
            Red = red;
            Green = green;
            Blue = blue;
            Opacity = opacity;
        }
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
        public int Opacity { get; set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public Color ToColor()
        {
            // Each int is cast to byte, and in the default unchecked context only its low eight
            // bits survive, so 255 stays 255 while 256 becomes 0 and -1 becomes 255.
            return Color.FromArgb((byte)Opacity, (byte)Red, (byte)Green, (byte)Blue);
        }

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
    }
    #endregion

}
