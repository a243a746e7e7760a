/*
 * Runs the export pipeline in two stages that must be called in order. ExtractAndWrite harvests
 * geometry from the host model and loaded links and packs each unit into a .bims file in a
 * temporary directory. UploadAndShareAsync then uploads those files and creates one share over
 * them. Before extraction, ComputeFraming sets options.OriginOffset to the centre of the trimmed
 * bounds of all element centres, and that offset, converted to meters, is written into every file.
 * Progress is a 0 to 1 fraction split evenly among units. Extraction errors are stored per unit
 * rather than thrown, but upload refuses to start if any unit failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using RevitLiteShare.Api;
using RevitLiteShare.Format;

namespace RevitLiteShare.Export
{
    /// <summary>
    /// Harvester counters are copied right after harvesting, so they are kept even when the
    /// empty-geometry check or packing later fails. They are not copied if Harvest itself throws.
    /// </summary>
    public sealed class ExportedUnit
    {
        public ExportUnit Unit;
        public string BimsPath;
        public BimsWriter.Result Stats;
        public UploadedModel Uploaded;
        public string Error;

        public int ColoredByOverride;
        public int ColoredByFallback;
        public int RecoveredSiteSubRegions;
        public int MissingSiteSubRegions;
        public int SkippedImportedCad;
        public Dictionary<string, int> NoGeometryByCategory;

        public double ExtractSeconds;
        public double PackSeconds;
    }

    public static class ExportService
    {
        public static string CreateTempDirectory()
        {
            // The name has one-second resolution, so two calls in the same second share a
            // directory; CreateDirectory does not fail when it already exists.
            string dir = Path.Combine(Path.GetTempPath(), "RevitLiteShare",
                                      DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Uses the same document lookup and view-id rule as extraction. A unit that throws or
        /// whose link document is null is skipped silently. Cancellation stops collection, but the
        /// offset is still computed from the centres gathered so far.
        /// </summary>
        private static void ComputeFraming(Document hostDoc, IList<ExportUnit> selected,
            ExportOptions options, Func<bool> isCancelled)
        {
            var centers = new List<XYZ>();
            foreach (var unit in selected)
            {
                if (isCancelled != null && isCancelled()) break;
                try
                {
                    var doc = unit.IsHost ? hostDoc
                        : (hostDoc.GetElement(unit.LinkInstanceId) as RevitLinkInstance)?.GetLinkDocument();
                    if (doc == null) continue;
                    centers.AddRange(new GeometryHarvester(doc, unit.LinkTransform, options,
                        unit.IsHost ? options.ActiveViewId : ElementId.InvalidElementId).CollectCenters(isCancelled));
                }
                catch
                {
                }
            }
            // With fewer than 20 centres, percentile trimming means little, so no shift is
            // applied.
            if (centers.Count < 20)
            {
                options.OriginOffset = XYZ.Zero;
                return;
            }
            double[] xs = centers.Select(c => c.X).OrderBy(v => v).ToArray();
            double[] ys = centers.Select(c => c.Y).OrderBy(v => v).ToArray();
            double[] zs = centers.Select(c => c.Z).OrderBy(v => v).ToArray();
            // Trimming to the 1st and 99th percentiles keeps a few far-off elements from dragging
            // the centre. Each axis is sorted on its own, so the bounds may come from different
            // elements.
            double minX = Percentile(xs, 0.01), maxX = Percentile(xs, 0.99);
            double minY = Percentile(ys, 0.01), maxY = Percentile(ys, 0.99);
            double minZ = Percentile(zs, 0.01), maxZ = Percentile(zs, 0.99);
            options.OriginOffset = new XYZ((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);
        }

        /// <summary>
        /// Interpolates linearly at rank q*(n-1) and expects ascending input. For 101 values,
        /// q=0.01 gives rank 1.0 and returns sorted[1]. For 21 values, rank 0.2 gives sorted[0] +
        /// 0.2*(sorted[1]-sorted[0]).
        /// </summary>
        private static double Percentile(double[] sorted, double q)
        {
            if (sorted.Length == 0) return 0;
            if (sorted.Length == 1) return sorted[0];
            double rank = q * (sorted.Length - 1);
            int lo = (int)Math.Floor(rank);
            int hi = (int)Math.Ceiling(rank);
            if (lo == hi) return sorted[lo];
            return sorted[lo] + (sorted[hi] - sorted[lo]) * (rank - lo);
        }

        public static List<ExportedUnit> ExtractAndWrite(Document hostDoc, IList<ExportUnit> units,
            ExportOptions options, string tempDir,
            Action<string, double> onProgress = null, Func<bool> isCancelled = null)
        {
            var results = new List<ExportedUnit>();
            // Deselected and unloaded units are dropped here, so the file-name index i is a
            // position in this filtered list.
            var selected = units.Where(u => u.Selected && u.IsLoaded).ToList();
            if (selected.Count == 0)
                throw new InvalidOperationException("请至少选择一个要导出的模型");

            onProgress?.Invoke("正在计算模型范围", 0);
            // This must run before the loop, because every harvester and BimsWriter call reads
            // options.OriginOffset.
            ComputeFraming(hostDoc, selected, options, isCancelled);

            for (int i = 0; i < selected.Count; i++)
            {
                // Cancelling stops before the next unit, so results hold only the units processed
                // so far.
                if (isCancelled != null && isCancelled()) break;
                var unit = selected[i];
                // Each unit owns the progress window [slot, slot+span). Extraction fills its first
                // 70% and packing the last 30%. With 4 units, unit index 2 half-way through
                // extraction reports 0.5 + 0.25*0.5*0.7 = 0.5875.
                double slot = (double)i / selected.Count;
                double span = 1.0 / selected.Count;

                var result = new ExportedUnit { Unit = unit };
                try
                {
                    var doc = unit.IsHost ? hostDoc
                        : (hostDoc.GetElement(unit.LinkInstanceId) as RevitLinkInstance)?.GetLinkDocument();
                    if (doc == null)
                        throw new InvalidOperationException("链接文档不可用，可能已被卸载");

                    // Only the host model is filtered by the active view; links get
                    // InvalidElementId.
                    var harvester = new GeometryHarvester(doc, unit.LinkTransform, options,
                        unit.IsHost ? options.ActiveViewId : ElementId.InvalidElementId);
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var geometries = harvester.Harvest((done, total) =>
                    {
                        double local = total > 0 ? (double)done / total : 0;
                        onProgress?.Invoke($"正在提取「{unit.Name}」几何 {done}/{total}", slot + span * local * 0.7);
                    }, isCancelled);
                    sw.Stop();
                    result.ExtractSeconds = sw.Elapsed.TotalSeconds;
                    result.RecoveredSiteSubRegions = harvester.RecoveredSiteSubRegions;
                    result.MissingSiteSubRegions = harvester.MissingSiteSubRegions;
                    result.SkippedImportedCad = harvester.SkippedImportedCad;
                    result.NoGeometryByCategory = harvester.NoGeometryByCategory;
                    result.ColoredByOverride = harvester.ColoredByOverride;
                    result.ColoredByFallback = harvester.ColoredByFallback;
                    // An empty harvest counts as an error, so no .bims file is written for it.
                    if (geometries.Count == 0)
                        throw new InvalidOperationException("没有提取到任何几何，可能模型为空或全部构件被精度阈值剔除");

                    onProgress?.Invoke($"正在打包「{unit.Name}」", slot + span * 0.7);
                    // The index prefix keeps file names distinct even when sanitising maps two
                    // unit names to the same string.
                    string fileName = i + "_" + SanitizeFileName(unit.Name) + ".bims";
                    result.BimsPath = Path.Combine(tempDir, fileName);
                    var pack = System.Diagnostics.Stopwatch.StartNew();
                    // The origin offset is passed in meters as X, Y, Z, together with the level
                    // name and the render flag.
                    result.Stats = BimsWriter.Write(result.BimsPath, unit.Name, geometries, (done, total) =>
                    {
                        double local = total > 0 ? (double)done / total : 0;
                        onProgress?.Invoke($"正在打包「{unit.Name}」", slot + span * (0.7 + 0.3 * local));
                    }, new[] { options.OriginOffset.X * ExportOptions.FeetToMeters, options.OriginOffset.Y * ExportOptions.FeetToMeters, options.OriginOffset.Z * ExportOptions.FeetToMeters },
                       options.Level.ToString(), options.RenderByDefault);
                    pack.Stop();
                    result.PackSeconds = pack.Elapsed.TotalSeconds;
                }
                catch (Exception ex)
                {
                    // The message is recorded and the loop goes on, so one failing link does not
                    // stop the other units.
                    result.Error = ex.Message;
                }
                results.Add(result);
            }
            return results;
        }

        public static async Task<ShareResult> UploadAndShareAsync(ShareApiClient api,
            IList<ExportedUnit> exported, string shareTitle, int expiresInDays,
            bool allowDownload, string downloadPassword, string revitVersion,
            Action<string, double> onProgress = null,
            System.Threading.CancellationToken ct = default,
            string projectKey = null, string projectName = null)
        {
            // One batch id is shared by every upload in this call.
            string batchId = Guid.NewGuid().ToString("N");
            return await UploadAndShareCoreAsync(api, exported, shareTitle, expiresInDays, allowDownload,
                downloadPassword, revitVersion, onProgress, ct, projectKey, projectName, batchId);
        }

        private static async Task<ShareResult> UploadAndShareCoreAsync(ShareApiClient api,
            IList<ExportedUnit> exported, string shareTitle, int expiresInDays,
            bool allowDownload, string downloadPassword, string revitVersion,
            Action<string, double> onProgress, System.Threading.CancellationToken ct,
            string projectKey, string projectName, string batchId)
        {
            // This check is all-or-nothing: any failed unit or missing file aborts before anything
            // is uploaded. The filter on the next line therefore keeps every item, and ok.Count is
            // zero only when exported is empty.
            if (exported.Any(e => e.Error != null || !File.Exists(e.BimsPath)))
                throw new InvalidOperationException("部分模型提取失败，本次不会发布不完整分享。请修复提示中的构件后重新导出。");
            var ok = exported.Where(e => e.Error == null && File.Exists(e.BimsPath)).ToList();
            if (ok.Count == 0) throw new InvalidOperationException("没有可上传的模型");

            for (int i = 0; i < ok.Count; i++)
            {
                // Cancellation is checked between uploads, and the token is also passed into each
                // upload.
                ct.ThrowIfCancellationRequested();
                var item = ok[i];
                double slot = (double)i / ok.Count;
                double span = 1.0 / ok.Count;
                item.Uploaded = await api.UploadModelAsync(item.BimsPath, item.Unit.Name,
                    "Revit " + revitVersion,
                    (sent, total) =>
                    {
                        double local = total > 0 ? (double)sent / total : 0;
                        onProgress?.Invoke($"正在上传「{item.Unit.Name}」 {Mb(sent)}/{Mb(total)}", slot + span * local);
                    }, ct, projectKey, projectName, batchId);
            }

            onProgress?.Invoke("正在生成分享链接", 1.0);
            // The share is built from the server ids returned by the uploads, in unit order.
            var ids = ok.Where(e => e.Uploaded != null).Select(e => e.Uploaded.Id).ToList();
            if (ids.Count == 0) throw new InvalidOperationException("上传未完成");
            return await api.CreateShareAsync(ids, shareTitle, expiresInDays, allowDownload, null, downloadPassword, ct);
        }

        /// <summary>
        /// Cleanup is best-effort: errors while deleting, such as locked files, are swallowed.
        /// </summary>
        public static void CleanupTemp(string tempDir)
        {
            try
            {
                if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            }
            catch
            {
            }
        }

        private static string Mb(long bytes)
        {
            // For example, 1,572,864 bytes gives "1.5MB".
            return (bytes / (1024.0 * 1024)).ToString("0.0") + "MB";
        }

        /// <summary>
        /// Each invalid file-name character becomes '_', and the result is trimmed; "a/b" gives
        /// "a_b". Null, blank, or all-whitespace names become "model".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "model";
            char[] invalid = Path.GetInvalidFileNameChars();
            string clean = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
            return string.IsNullOrEmpty(clean) ? "model" : clean;
        }
    }
}
