/*
 * Plays WAV files embedded as resources under Sounds in the CommonLib assembly, with Chime and
 * ButtonBeep as fixed shortcuts to Play. Failures are reported to Telemetry and are not thrown to
 * the caller.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace CommonLib.HelperCode
{
    public static class Sound
    {
        public static void Chime() => Play("chime.wav");


        public static void ButtonBeep()
        {
            Play("click.wav");
        }


        public static void Play(string soundFileName)
        {
            try
            {
                // The pack URI points into the CommonLib assembly, so soundFileName must match a
                // resource file name in its Sounds folder.
                var res = Application.GetResourceStream(new Uri(@"pack://application:,,,/CommonLib;Component/Sounds/" + soundFileName));
                using (var player = new System.Media.SoundPlayer(res.Stream)) player.Play();
                res.Stream.Close();
                res.Stream.Dispose();
            }
            //won't play in a unit test
            catch (System.InvalidOperationException e)
            {
                // This case is kept apart from other errors, so it is logged with the extra flag
                // and shows no message box.
                Telemetry.TrackException(e, true);
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                // Any other failure also shows a non-blocking message box, whose text names
                // ButtonBeep whichever sound failed.
                MessageBoxHelper.ShowNonblocking($"ButtonBeep failed: {e.Message}");
                
            }
        }

    }
}
