/*
 * Exposes one shared window scale whose X and Y factors start at 1.5 and raise change
 * notifications when set.
 */
using CommonLib.HelperCode;

namespace WelveRix.Models
{
    public static class Globals
    {
        public static readonly WindowScale Scale = new WindowScale();
    }

    public class WindowScale : NotifyPropertyChanged
    {
        private double _scaleX = 1.5;

        private double _scaleY = 1.5;

        public double X { get => _scaleX; set => setValue(ref _scaleX, value); }

        public double Y { get => _scaleY; set => setValue(ref _scaleY, value); }
    }
}
