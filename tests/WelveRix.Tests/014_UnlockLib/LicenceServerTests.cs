using System;
using System.Threading.Tasks;
using CommonLib;
using CommonLib.HelperCode;
using LicenceServer;
using Newtonsoft.Json;
using UnlockLib;
using Xunit;

namespace WelveRix.Tests.UnlockLib
{
    public class LicenceServerTests
    {
        [Fact]
        public void ResponseStatusStartAndExpiryAreParsed()
        {
            var r = JsonConvert.DeserializeObject<WordpressLicenceAPI.APIResponse[]>(
                "[{\"status\":\"success\",\"licence_start\":\"2024-01-31\",\"licence_start_time\":\"09:30\"," +
                "\"licence_expire\":\"2025-01-31\",\"licence_expire_time\":\"23:59\",\"licence_status\":\"ACTIVE\"}]")[0];
            Assert.True(r.IsSuccess);
            Assert.Equal(new DateTime(2024, 1, 31, 9, 30, 0, DateTimeKind.Utc), r.LicenseStart);
            Assert.Equal(DateTimeKind.Utc, r.LicenseStart.Value.Kind);
            Assert.Equal(new DateTime(2025, 1, 31, 23, 59, 0, DateTimeKind.Utc), r.LicenseExpiry);

            var inactive = JsonConvert.DeserializeObject<WordpressLicenceAPI.APIResponse>("{\"status\":\"success\",\"licence_status\":\"inactive\"}");
            Assert.False(inactive.LicenseActive);
            Assert.False(inactive.IsSuccess);
            Assert.Null(inactive.LicenseStart);
            Assert.Null(inactive.LicenseExpiry);

            var wrongCase = JsonConvert.DeserializeObject<WordpressLicenceAPI.APIResponse>("{\"status\":\"Success\"}");
            Assert.True(wrongCase.LicenseActive);
            Assert.False(wrongCase.IsSuccess);
        }

        [Fact]
        public async Task ActivationAndReleaseAreRefused()
        {
            using (var server = new RefusingLicenceServer())
            {
                WordpressLicenceAPI.ServerRoot = server.Root;
                Telemetry.SetApplication(SolroraSoftwareNames.WelveRix);
                var unlock = new UnlockDetailsSnapshot { Name = "A Farmer", Email = "a@farm.example", UnlockCode = UnlockCodeHelper.GenerateCode(SolroraSoftwareNames.WelveRix) };
                UnlockDetailsSnapshot written = null;

                var message = await UnlockCodeHelper.TryUnlockAsync(unlock, u => written = u, new UnlockDetailsSnapshot());

                Assert.Equal("The licence key can't be found. Check you've entered it correctly", message);
                Assert.Same(unlock, written);
                Assert.Null(unlock.Domain);
                Assert.False(unlock.IsActive(SolroraSoftwareNames.WelveRix));

                var check = await WordpressLicenceAPI.StatusCheckAsync(unlock.UnlockCode, "PC");
                Assert.False(check.IsSuccess);
                Assert.False(check.IsServerError);

                unlock.Domain = "PC";
                written = null;
                await Assert.ThrowsAsync<LicenseReleaseException>(() => UnlockCodeHelper.ReleaseUnlock(unlock, u => written = u));
                Assert.Null(written);
                Assert.Equal("PC", unlock.Domain);
            }
        }
    }
}
