using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WelveRix.Tests.CommonLibTests
{
    public class FilesTests : IDisposable
    {
        private readonly string _folder = FileHelpers.GetTemporaryDirectory();

        public void Dispose() => Directory.Delete(_folder, true);

        public class Sample
        {
            public string Name { get; set; }
            public int Count { get; set; }
        }

        [Fact]
        public void FileHelpersReadWriteAndNameFiles()
        {
            var path = Path.Combine(_folder, FileHelpers.MakeValidFileName("design 2024-01-02T10:20:30"));
            Assert.EndsWith("design 2024-01-02T10_20_30", path);

            FileHelpers.WriteAllTextWithRetry(path, "0123456789");
            Assert.Equal("0123456789", FileHelpers.ReadAllTextWithRetry(path));
            Assert.Equal(Encoding.ASCII.GetBytes("345"), FileHelpers.ReadByteArrayFromDisk(path, 3, 3));
            Assert.Equal(Encoding.ASCII.GetBytes("89"), FileHelpers.ReadByteArrayFromDisk(path, 8, 5));
            Assert.Equal(10, FileHelpers.ReadFileBytes(path).Length);
            Assert.Equal(path + " (1)", FileHelpers.GetNextUniqueFilename(path));

            File.WriteAllText(Path.Combine(_folder, "a.tci"), "");
            Directory.CreateDirectory(Path.Combine(_folder, "sub"));
            File.WriteAllText(Path.Combine(_folder, "sub", "b.TCI"), "");
            Assert.Equal(2, FileHelpers.FindAllFiles(_folder, CancellationToken.None, ".tci").Count());

            var xml = FileHelpers.SerializeToString(new Sample { Name = "Paddock", Count = 3 });
            var back = xml.DeserializeFromString<Sample>();
            Assert.Equal(("Paddock", 3), (back.Name, back.Count));
        }

        [Fact]
        public void CacheRestoresDefaultsThenSavedValues()
        {
            CacheUtil.CacheFileLocation = Path.Combine(_folder, "PropertyCache");
            CacheUtil.ClearCache();

            var fresh = new ConstrainedSlopeVariables();
            Assert.Equal(0.05, fresh.SlopeMinimumAsPercent, 9);
            Assert.False(CacheUtil.HasCached(fresh));

            fresh.SlopeMinimumAsPercent = 0.25;
            fresh.CacheValues();
            Assert.Contains("SlopeMinimumAsPercent", File.ReadAllText(CacheUtil.CacheFileLocation));

            var restored = new ConstrainedSlopeVariables();
            Assert.Equal(0.25, restored.SlopeMinimumAsPercent, 9);
            Assert.True(CacheUtil.HasCached(restored));
        }

        [Fact]
        public void JsonHelpersReadStreamsAndCheckSchemas()
        {
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes("{\"Name\":\"Paddock\",\"Count\":3}"));
            var sample = stream.CreateFromJsonStream<Sample>();
            Assert.Equal(("Paddock", 3), (sample.Name, sample.Count));

            Assert.True(JsonHelpers.IsValidSchema(JObject.Parse("{\"Name\":\"a\",\"Count\":1}"), typeof(Sample), out _, out _));
            Assert.False(JsonHelpers.IsValidSchema(JObject.Parse("{\"Name\":\"a\",\"Count\":\"many\"}"), typeof(Sample), out _, out var errors));
            Assert.NotEmpty(errors);
            Assert.Equal("cb({});", JsonHelpers.JsonpWrap("{}", " cb "));
        }
    }
}
