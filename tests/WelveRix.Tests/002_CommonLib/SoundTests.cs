using System.Media;
using System.Resources;
using CommonLib.HelperCode;
using Xunit;

namespace WelveRix.Tests.CommonLibTests
{
    public class SoundTests
    {
        [Theory]
        [InlineData("click.wav")]
        [InlineData("chime.wav")]
        public void MessageBoxBeepFindsItsSoundInCommonLib(string sound)
        {
            // Sound.ButtonBeep/Chime -> Sound.Play's pack://application:,,,/CommonLib;Component/Sounds/<sound>; a missing one made
            // Play's catch open a message box that beeps again. Application.GetResourceStream reads it from CommonLib.g.resources
            // as here (its content-type step asks Windows' urlmon, which Linux lacks).
            using var stream = new ResourceManager("CommonLib.g", typeof(Sound).Assembly).GetStream("sounds/" + sound);
            Assert.NotNull(stream);
            using var player = new SoundPlayer(stream);
            player.Load();
            Assert.True(player.IsLoadCompleted);
        }
    }
}
