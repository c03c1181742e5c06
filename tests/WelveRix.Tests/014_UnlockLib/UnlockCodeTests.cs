using System.Linq;
using CommonLib.HelperCode;
using UnlockLib;
using Xunit;

namespace WelveRix.Tests.UnlockLib
{
    public class UnlockCodeTests
    {
        // The last character is the sum of the first seven character codes, mod 33, in the code alphabet.
        private static string withChecksum(string code) => code + "abcdefghijkmnopqrstuvwxyz23456789"[code.Sum(c => c) % 33];

        [Fact]
        public void GeneratedCodeIsValidForItsProductOnly()
        {
            var code = UnlockCodeHelper.GenerateCode(SolroraSoftwareNames.WelveRix);

            Assert.Equal(8, code.Length);
            Assert.Equal(SolroraSoftwareNames.WelveRix, UnlockCodeHelper.GetProduct(code));
            Assert.True(UnlockCodeHelper.IsValidCode(code, SolroraSoftwareNames.WelveRix));
            Assert.False(UnlockCodeHelper.IsValidCode(code, SolroraSoftwareNames.Vellezo));
            Assert.Null(UnlockCodeHelper.GetProduct(""));
        }

        [Theory]
        [InlineData("", "Empty")]
        [InlineData("Wabcdef0", "Invalid letter(s) (0)")]
        [InlineData("Wabcdef", "Unlock code too short")]
        [InlineData("Wabcdefgh", "Unlock code too long")]
        [InlineData("Vabcdefg", "Invalid code (wrong product)")]
        public void ValidateCodeNamesTheFault(string code, string expected)
        {
            Assert.Equal(expected, UnlockCodeHelper.ValidateCode(code, SolroraSoftwareNames.WelveRix));
        }

        [Fact]
        public void ChecksumCatchesATypoAndDealerDemoCodesFitEveryProduct()
        {
            var code = withChecksum("Wabcdef");
            var typo = "Wabcdeg" + code[7];
            Assert.Null(UnlockCodeHelper.ValidateCode(code, SolroraSoftwareNames.WelveRix));
            Assert.Equal("Invalid code (Typo?)", UnlockCodeHelper.ValidateCode(typo, SolroraSoftwareNames.WelveRix));

            var demo = withChecksum("mabcdef");
            Assert.True(UnlockCodeHelper.IsDealerDemoCode(demo));
            Assert.True(UnlockCodeHelper.IsValidCode(demo, SolroraSoftwareNames.WelveRix));
            Assert.True(UnlockCodeHelper.IsValidCode(demo, SolroraSoftwareNames.Imaging));
        }
    }
}
