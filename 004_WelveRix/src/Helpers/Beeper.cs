using System;
using System.Threading.Tasks;

namespace WelveRix.Helpers
{
    /// <summary>
    /// Sounds a tone through the system speaker without holding up the caller.
    /// </summary>
    public static class Beeper
    {
        public static void Beep(int frequency, int durationMilliseconds)
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }

            Task.Run(() => Console.Beep(frequency, durationMilliseconds));
        }
    }
}
