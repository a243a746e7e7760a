/*
 * Shows that UploadAndShareAsync checks every unit before uploading any. A real host package goes
 * in alongside either a unit with an Error or a unit whose package path does not exist. Each
 * pairing must throw InvalidOperationException and leave the good unit's Uploaded null.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using RevitLiteShare.Export;
using Xunit;

namespace RevitLiteShare.Tests
{
    /// <summary>ExportService's all-or-nothing share: a failed unit or a missing file stops it before any upload.</summary>
    [Collection("server")]
    public sealed class ShareRulesTests
    {
        private readonly ServerFixture _fx;
        public ShareRulesTests(ServerFixture fx) { _fx = fx; }

        [Fact]
        public async Task AFailedUnitOrAMissingFileUploadsNothing()
        {
            string dir = Models.TempDir();
            var doc = Models.Tower();
            // No view is passed, and element [0] is the host unit's package.
            var good = ExportService.ExtractAndWrite(doc, ExportUnitCollector.Collect(doc), new ExportOptions(), dir)[0];
            using var api = await _fx.LoginAsync();
            var failed = new ExportedUnit { Unit = new ExportUnit { Name = "Broken" }, Error = "no geometry" };
            var missing = new ExportedUnit { Unit = new ExportUnit { Name = "Gone" }, BimsPath = Path.Combine(dir, "gone.bims") };
            foreach (var other in new[] { failed, missing })
            {
                await Assert.ThrowsAsync<InvalidOperationException>(() =>
                    ExportService.UploadAndShareAsync(api, new[] { good, other }, "t", 7, false, null, "2025"));
                // Uploaded staying null after the throw shows that no upload began for the good
                // unit either.
                Assert.Null(good.Uploaded);
            }
            ExportService.CleanupTemp(dir);
        }
    }
}
