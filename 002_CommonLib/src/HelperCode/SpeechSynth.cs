/*
 * Speaks text through one shared, lazily created synthesizer.
 */
using System.Speech.Synthesis;

namespace CommonLib.HelperCode
{
    public class SpeechSynth
    {
        private static SpeechSynthesizer __synth;
        private static SpeechSynthesizer _synth
        {
            get
            {
                // Initialised on first use with a female adult voice and the default audio device.
                if (__synth == null)
                {
                    __synth = new SpeechSynthesizer{Volume = 100, Rate = 0, };
                    __synth.SelectVoiceByHints(VoiceGender.Female, VoiceAge.Adult);
                    __synth.SetOutputToDefaultAudioDevice();
                }
                return __synth;
            }
        }
        public static void SayAsync(string text)
        {
            // Cancels queued speech first, so the newest text interrupts older text.
            _synth.SpeakAsyncCancelAll();
            _synth.SpeakAsync(text);
        }
    }
}
