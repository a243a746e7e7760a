/*
 * Renders each requested sheet or view to a bitmap through Revit's native image export, checks its
 * pixel size, and hands preview encoding to a background task. For plan views, and for plan
 * viewports placed on sheets, it also builds Regions that map normalized image coordinates to
 * model points. Export drives the per-item loop. TryPaperFrame supplies the paper rectangle
 * without touching the UI; when it cannot, the view is activated and zoomed to fit, and the window
 * corners are read. SheetRegion measures each viewport inside a transaction that is rolled back.
 * At most one preview task is pending at a time, and the final cleanup waits for it, restores the
 * active view and zoom, and writes the timing report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitLiteShare.Util;

namespace RevitLiteShare.Export
{
    /// <summary>将图纸与视图导出为原图以及三维模型可定位的 JPEG。</summary>
    public static class DrawingExporter
    {
        /// <summary>
        /// Writes one JSON report per run with the run totals and one object per Timing in request
        /// order. Any exception is only logged, so a failing report never breaks the export, and
        /// TimingReportPath is set only after the file was written.
        /// </summary>
        private static void SaveTimings(Result result)
        {
            try
            {
                string directory = Path.Combine(Path.GetDirectoryName(Diag.LogPath)!, "ExportReports");
                Directory.CreateDirectory(directory);
                // The millisecond timestamp keeps runs in the same second apart, and the name
                // matches the cleanup pattern below.
                string path = Path.Combine(directory,
                    "drawing-timing-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".json");
                var w = new JsonWriter().BeginObject()
                    .Prop("plugin", Diag.Version)
                    .Prop("requested", result.Requested)
                    .Prop("exported", result.Drawings.Count)
                    .Prop("totalMs", result.TotalMilliseconds)
                    .Name("views").BeginArray();
                foreach (Timing timing in result.Timings)
                    w.BeginObject()
                        .Prop("name", timing.Name).Prop("mode", timing.Mode)
                        .Prop("outcome", timing.Outcome).Prop("prepareMs", timing.PrepareMs)
                        .Prop("nativeExportMs", timing.NativeExportMs).Prop("readImageMs", timing.ReadImageMs)
                        .Prop("encodeMs", timing.EncodeMs).Prop("previewMs", timing.PreviewMs)
                        .Prop("mappingMs", timing.MappingMs).EndObject();
                File.WriteAllText(path, w.EndArray().EndObject().ToString(), System.Text.Encoding.UTF8);
                result.TimingReportPath = path;
                // 耗时报告只保留最新 20 份。
                foreach (FileInfo old in new DirectoryInfo(directory).GetFiles("drawing-timing-*.json")
                    .OrderByDescending(f => f.LastWriteTimeUtc).Skip(20))
                {
                    // A locked or undeletable file is skipped so pruning continues; with 23
                    // reports, the 3 oldest by write time are removed.
                    try { old.Delete(); } catch { }
                }
            }
            catch (Exception ex)
            {
                Diag.Log(ex, "写入图纸耗时记录");
            }
        }

        /// <summary>可能包含非图纸图形的原生视图类型。</summary>
        public static bool Supported(View? view) =>
            view is not null && !view.IsTemplate && view.CanBePrinted &&
            (view is ViewSheet || view is ViewPlan ||
             view.ViewType == ViewType.Section || view.ViewType == ViewType.Elevation ||
             view.ViewType == ViewType.DraftingView || view.ViewType == ViewType.Legend);

        /// <remarks>
        /// 每张图纸 / 视图通过 Revit 原生图像导出为位图，并在后台生成预览；
        /// 平面视图及图纸中的平面视口另外计算二维 / 三维定位映射。
        /// </remarks>
        public static Result Export(UIDocument ui, IList<ElementId> ids, string directory,
            Action<string, double>? progress, Func<bool>? cancelled)
        {
            Document doc = ui.Document;
            View activeView = ui.ActiveView;
            // Snapshot of the windows open before export, so the restore step can close windows
            // that were opened only by activating a view.
            var openViews = new HashSet<ElementId>(ui.GetOpenUIViews().Select(v => v.ViewId));
            var savedZoomCorners = new Dictionary<ElementId, IList<XYZ>>();
            // Zoom is saved per open window; a window whose corners cannot be read gets no entry
            // and is not re-zoomed later.
            foreach (UIView open in ui.GetOpenUIViews())
            {
                try { savedZoomCorners[open.ViewId] = open.GetZoomCorners(); }
                catch { }
            }
            // Requested counts every id, including ones that later fail as unsupported.
            var result = new Result { Requested = ids.Count };
            var sw = Stopwatch.StartNew();
            // These three locals describe the one pending preview; they are set together before
            // Task.Run and cleared together in FinishPendingPreview.
            Task<DrawingPreview.Result>? previewTask = null;
            Drawing? previewDrawing = null;
            Timing? previewTiming = null;
            // Polls every 25 ms instead of blocking, so the cancellation callback can still be
            // checked; with allowCancellation false it waits unconditionally until the task ends.
            void FinishPendingPreview(bool allowCancellation)
            {
                if (previewTask is null) return;
                while (!previewTask.IsCompleted)
                {
                    if (allowCancellation && cancelled?.Invoke() == true)
                        throw new OperationCanceledException();
                    Thread.Sleep(25);
                }
                try
                {
                    // GetResult rethrows the task's own exception, which the catch below turns
                    // into a removed drawing.
                    DrawingPreview.Result p = previewTask.GetAwaiter().GetResult();
                    string nativeImage = previewDrawing!.Path;
                    // The drawing now points at the image returned by the preview step instead of
                    // the native bitmap.
                    previewDrawing.Path = p.ImagePath;
                    previewDrawing.PreviewPath = p.Path;
                    previewDrawing.PreviewWidth = p.Width;
                    previewDrawing.PreviewHeight = p.Height;
                    previewTiming!.PreviewMs = p.Milliseconds;
                    previewTiming.EncodeMs = p.EncodeMilliseconds;
                    // A preview error alone is not fatal: the drawing stays in the result with its
                    // full image.
                    if (p.PreviewError is not null)
                        result.Warnings.Add("· 「" + previewDrawing.Name + "」预览生成失败，已保留高清原图：" + p.PreviewError);
                    // The native bitmap is deleted only when the preview returned a different
                    // file, so a drawing never loses its only image.
                    if (!string.Equals(nativeImage, p.ImagePath, StringComparison.OrdinalIgnoreCase))
                        try { File.Delete(nativeImage); }
                        catch (Exception ex) { Diag.Log(ex, "清理图纸临时位图"); }
                }
                catch (Exception ex)
                {
                    // Encoding failure undoes the earlier Drawings.Add and overwrites the
                    // "exported" outcome already set on the timing.
                    result.Drawings.Remove(previewDrawing!);
                    previewTiming!.Outcome = "failed: image-encoding";
                    result.Warnings.Add("· 未导出「" + previewDrawing!.Name + "」（图像编码）：" + ex.Message);
                    Diag.Log(ex, "图纸编码 / " + previewDrawing.Name);
                }
                finally
                {
                    // Clearing these fields makes a later FinishPendingPreview call return at once.
                    previewTask = null;
                    previewDrawing = null;
                    previewTiming = null;
                }
            }

            // Set before the first activation attempt, so view restoration runs even if activation
            // throws partway.
            bool changedViews = false;
            try
            {
                for (int n = 0; n < ids.Count; n++)
                {
                    if (cancelled?.Invoke() == true) throw new OperationCanceledException();
                    // The name starts as the element id text, so failures before the view is read
                    // still identify the item.
                    string name = ids[n].ToString();
                    string stage = "读取视图";
                    // Every item gets a Timing entry up front with outcome "failed"; it is
                    // overwritten on success or with the failing stage.
                    var timing = new Timing { Name = name, Outcome = "failed" };
                    result.Timings.Add(timing);
                    var stageTimer = Stopwatch.StartNew();
                    try
                    {
                        View? view = doc.GetElement(ids[n]) as View;
                        // An unsupported or missing view is reported by the per-item catch, and
                        // the loop continues with the next id.
                        if (!Supported(view)) throw new InvalidOperationException("所选视图不可导出，请重新选择。");
                        var sheet = view as ViewSheet;
                        name = sheet is null ? view!.Name : sheet.SheetNumber + " · " + sheet.Name;
                        timing.Name = name;
                        // The fraction uses items already finished: with 4 ids, the third reports
                        // 2/4 = 0.5; the value 1 is sent only after the loop.
                        progress?.Invoke("正在导出图纸／视图（" + (n + 1) + "/" + ids.Count + "）「" + view!.Name + "」",
                            n / (double)ids.Count);
                        if (cancelled?.Invoke() == true) throw new OperationCanceledException();

                        stage = "打开视图与读取绘图区";
                        double sheetWidth = 0, sheetHeight = 0;
                        XYZ paperOrigin, paperDx, paperDy;
                        // Sheets and unrotated, uncropped plans get their frame from the model
                        // without changing the active view.
                        bool hasPaper = TryPaperFrame(view, out paperOrigin, out paperDx, out paperDy);
                        if (hasPaper) { sheetWidth = paperDx.GetLength(); sheetHeight = paperDy.GetLength(); }
                        bool hasWindow = false;
                        if (!hasPaper)
                        {
                            try
                            {
                                changedViews = true;
                                ui.ActiveView = view;
                                // First throws when no window shows the view; the catch logs it
                                // and the item falls back to a native export.
                                UIView w = ui.GetOpenUIViews().First(v => v.ViewId == view.Id);
                                w.ZoomToFit();
                                ui.RefreshActiveView();
                                IList<XYZ> corners = w.GetZoomCorners();
                                XYZ right = view.RightDirection;
                                // Sizes are projections onto the view's own axes: a corner span of
                                // (10, -6, 0) with right = X and up = Y gives 10 × 6.
                                XYZ wSpan = corners[1] - corners[0];
                                // UIView 的轴可能因启动位置反向，图像像素比例始终以局部坐标为准。
                                sheetWidth = Math.Abs(wSpan.DotProduct(right));
                                sheetHeight = Math.Abs(wSpan.DotProduct(view.UpDirection));
                                // The window frame is accepted only when both sizes are positive
                                // and finite.
                                hasWindow = sheetWidth > 1e-9 && sheetHeight > 1e-9 &&
                                            !double.IsInfinity(sheetWidth + sheetHeight);
                                if (hasWindow)
                                {
                                    // Top-left corner: the window center moved half a width
                                    // against RightDirection and half a height along UpDirection;
                                    // paperDy points down, so V grows with image rows.
                                    paperOrigin = (corners[0] + corners[1]) * .5 - right * (sheetWidth / 2)
                                        + view.UpDirection * (sheetHeight / 2);
                                    paperDx = right * sheetWidth;
                                    paperDy = view.UpDirection * -sheetHeight;
                                }
                            }
                            catch (Exception ex) { Diag.Log(ex, "视图窗口不可用，改用原生指定视图导出 / " + name); }
                        }
                        // Kept as the Forward direction of a whole-plan Region.
                        XYZ up = view.UpDirection;
                        if (!hasPaper && !hasWindow) hasPaper = TryPaperFrame(view, out paperOrigin, out paperDx, out paperDy);
                        if (hasPaper)
                        {
                            sheetWidth = paperDx.GetLength();
                            sheetHeight = paperDy.GetLength();
                        }
                        timing.PrepareMs = stageTimer.Elapsed.TotalMilliseconds;
                        // Mode records which frame source was used: the active window, the native
                        // paper frame, or neither.
                        timing.Mode = hasWindow ? "window" : hasPaper ? "native-paper" : "native-fallback";

                        // A separate folder per item means the file search after export sees only
                        // this view's output.
                        string folder = Path.Combine(directory, "drawing-" + n);
                        Directory.CreateDirectory(folder);
                        string nativeBase = Path.Combine(folder, "view");
                        stage = "Revit 原生图像导出";
                        stageTimer.Restart();
                        // Window mode exports the activated, zoomed view; the other modes export
                        // the listed view. PixelSize applies along the fit direction, so fitting
                        // the longer side keeps both dimensions within 4096.
                        var options = new ImageExportOptions
                        {
                            ExportRange = hasWindow ? ExportRange.CurrentView : ExportRange.SetOfViews,
                            FilePath = nativeBase,
                            FitDirection = sheetWidth >= sheetHeight ? FitDirectionType.Horizontal : FitDirectionType.Vertical,
                            PixelSize = 4096,
                            ZoomType = ZoomFitType.FitToPage,
                            HLRandWFViewsFileType = ImageFileType.BMP,
                            ShadowViewsFileType = ImageFileType.BMP,
                            ImageResolution = ImageResolution.DPI_150
                        };
                        try
                        {
                            // The view list is needed only for the SetOfViews range.
                            if (!hasWindow) options.SetViewsAndSheets(new[] { view.Id });
                            // BMP 导出失败时，用 PNG 再试一次。
                            try { doc.ExportImage(options); }
                            catch (Exception ex)
                            {
                                Diag.Log(ex, "原生 BMP 导出失败，重试 PNG / " + name);
                                options.HLRandWFViewsFileType = ImageFileType.PNG;
                                options.ShadowViewsFileType = ImageFileType.PNG;
                                doc.ExportImage(options);
                            }
                        }
                        finally { options.Dispose(); }
                        timing.NativeExportMs = stageTimer.Elapsed.TotalMilliseconds;
                        stageTimer.Restart();
                        // A PNG exists only after the retry, so it is preferred; otherwise exactly
                        // one BMP is expected, and Single throws on zero or several files, failing
                        // the item under the native export stage.
                        string[] produced = Directory.GetFiles(folder, "*.png");
                        string path = produced.Length > 0 ? produced.Single() : Directory.GetFiles(folder, "*.bmp").Single();
                        int width, height;
                        using (var fs = File.OpenRead(path))
                        {
                            // DelayCreation with no caching reads the frame size from the header
                            // without decoding pixels.
                            BitmapDecoder decoder = BitmapDecoder.Create(fs,
                                BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                            width = decoder.Frames[0].PixelWidth;
                            height = decoder.Frames[0].PixelHeight;
                        }
                        // Each side must be between 1 and 4096 pixels, and the file at most 68 MB
                        // (71,303,168 bytes).
                        if (width < 1 || height < 1 || width > 4096 || height > 4096 ||
                            new FileInfo(path).Length > 68L * 1024 * 1024)
                            throw new InvalidOperationException("图像尺寸或原始体积超过限制（4096 像素 / 68 MB）");
                        timing.ReadImageMs = stageTimer.Elapsed.TotalMilliseconds;
                        // Image and frame ratios must agree within 1 %: a 2.0 × 1.0 frame with a
                        // 4096 × 2048 image gives 0, which matches; with 4096 × 2200 the ratio is
                        // 0.931 of the frame's, so mapping is switched off.
                        bool aspectMatches = (hasWindow || hasPaper) &&
                            Math.Abs(width / (double)height / (sheetWidth / sheetHeight) - 1) <= .01;

                        var drawing = new Drawing
                        {
                            Id = "d" + n,
                            Name = sheet is null ? view.Name : sheet.SheetNumber + " · " + sheet.Name,
                            Kind = sheet is null ? "view" : "sheet",
                            Path = path,
                            Width = width, Height = height
                        };
                        stage = "生成图纸预览";
                        // Waits for the previous item's preview before reusing the shared fields,
                        // so only one background encode runs; cancellation can be raised here.
                        FinishPendingPreview(true);
                        previewDrawing = drawing;
                        previewTiming = timing;
                        // The lambda captures the local path and size, not the shared preview
                        // fields that FinishPendingPreview clears.
                        previewTask = Task.Run(() => DrawingPreview.Create(path, width, height));

                        stage = "计算二三维联动坐标";
                        stageTimer.Restart();
                        try
                        {
                            if (!hasWindow && !hasPaper)
                            {
                                // 仅在 Revit 无法提供可信几何坐标时显示说明文字。
                                drawing.Notice = "Revit 未提供可靠的窗口坐标，已用原生视图导出保留图纸及可见 CAD；此图仅供查阅，暂不支持三维定位。";
                            }
                            else if (!aspectMatches)
                                drawing.Notice = "图像与绘图区比例不一致，已保留图像，但关闭此图的三维定位。";
                            else if (IsPlan(view) && HasSingleCrop(view))
                            {
                                // The whole image becomes one Region: the unit-square polygon
                                // covers the full frame, and IsPlan has already guaranteed a
                                // non-null level.
                                Level level = ((ViewPlan)view).GenLevel;
                                drawing.Regions.Add(new Region
                                {
                                    Name = view.Name,
                                    Origin = paperOrigin, Dx = paperDx, Dy = paperDy,
                                    Forward = up, Elevation = level.ProjectElevation,
                                    Polygon = [[0, 0], [1, 0], [1, 1], [0, 1]]
                                });
                            }
                            else if (sheet is not null)
                            {
                                // Only plan viewports become Regions; a viewport that cannot be
                                // mapped adds a notice but keeps the Regions found for the others.
                                foreach (ElementId id in sheet.GetAllViewports())
                                {
                                    var vp = doc.GetElement(id) as Viewport;
                                    var plan = doc.GetElement(vp!.ViewId) as ViewPlan;
                                    if (!IsPlan(plan)) continue;
                                    Region? r = SheetRegion(doc, vp, plan!, paperOrigin, paperDx, paperDy);
                                    if (r is not null) drawing.Regions.Add(r);
                                    else drawing.Notice = "部分平面视口无法可靠映射；请同时导出对应平面视图以进行定位。";
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            // Any failure drops all Regions of this drawing, so a partial mapping
                            // is never published.
                            drawing.Regions.Clear();
                            drawing.Notice = "坐标映射失败，已保留图像但关闭三维定位：" + ex.Message;
                            Diag.Log(ex, "视图联动 / " + name);
                        }
                        // A drawing that is neither mapped nor explained gets a view-only notice.
                        if (drawing.Regions.Count == 0 && drawing.Notice is null)
                            drawing.Notice = "此视图仅供查阅；三维联动请使用楼层平面或含平面视口的图纸。";
                        if (drawing.Notice is not null) result.Warnings.Add("· " + name + "：" + drawing.Notice);
                        // The drawing is added before its preview has finished. FinishPendingPreview removes it
                        // again if encoding fails.
                        result.Drawings.Add(drawing);
                        timing.MappingMs = stageTimer.Elapsed.TotalMilliseconds;

                        // Mapping failures do not stop the export; only the preview step can still
                        // turn this outcome into a failure.
                        timing.Outcome = "exported";
                    }
                    catch (OperationCanceledException) { throw; }
                    catch(Exception ex)
                    {
                        // The stage variable tells which step failed, for both the warning and the
                        // timing entry.
                        timing.Outcome = "failed: " + stage;
                        result.Warnings.Add("· 未导出「" + name + "」（" + stage + "）：" + ex.Message);
                        Diag.Log(ex, "视图导出 / " + name + " / " + stage);
                    }
                }
                // Progress reaches 1 before the last preview has finished; the wait follows.
                progress?.Invoke("正在完成图纸预览（" + result.Drawings.Count + "/" + ids.Count + "）", 1);
                // The result is returned only after the last preview's paths and timings have been
                // written back.
                FinishPendingPreview(true);
                return result;
            }
            finally
            {
                // 后台编码必须完全退出，避免泄漏的生产者线程继续写入主线程已清理的共享状态。
                FinishPendingPreview(false);
                try
                {
                    // Restoration is needed only if some view was activated; otherwise windows and
                    // zoom were never touched.
                    if (changedViews)
                    {
                        ui.ActiveView = activeView;
                        foreach (UIView open in ui.GetOpenUIViews())
                            try
                            {
                            // Windows with two distinct saved corners are re-zoomed; windows that
                            // have no saved zoom and were not open before export are closed.
                            if (savedZoomCorners.TryGetValue(open.ViewId, out IList<XYZ>? c) && c.Count == 2 &&
                                c[0].DistanceTo(c[1]) > 1e-9)
                                open.ZoomAndCenterRectangle(c[0], c[1]);
                            else if (!openViews.Contains(open.ViewId)) open.Close();
                            }
                            catch (Exception ex) { Diag.Log(ex, "恢复视图窗口"); }
                        ui.RefreshActiveView();
                    }
                }
                catch (Exception ex)
                {
                    // Being in the finally block, a restore failure becomes a warning instead of
                    // replacing the method's outcome.
                    result.Warnings.Add("· 未能完全还原原视图，请在 Revit 中手动切回：" + ex.Message);
                    Diag.Log(ex, "恢复原视图");
                }
                // Total time and the timing report are written on success, on cancellation and on
                // failure alike.
                result.TotalMilliseconds = sw.Elapsed.TotalMilliseconds;
                SaveTimings(result);
            }
        }

        /// <summary>
        /// Accepts only floor, ceiling and engineering plans with an associated level whose view
        /// direction is nearly vertical (|Z| &gt; 0.999).
        /// </summary>
        private static bool IsPlan(View? view) =>
            view is ViewPlan plan && plan.GenLevel is not null &&
            Math.Abs(view.ViewDirection.Z) > .999 &&
            (view.ViewType == ViewType.FloorPlan || view.ViewType == ViewType.CeilingPlan ||
             view.ViewType == ViewType.EngineeringPlan);

        /// <summary>
        /// True for zero or one split crop region; the shape manager is disposed after the count is
        /// read.
        /// </summary>
        private static bool HasSingleCrop(View view)
        {
            using var manager = view.GetCropRegionShapeManager();
            return manager.NumberOfSplitRegions <= 1;
        }

        /// <summary>读取图纸轮廓，或未裁剪、未旋转平面视图的原生出图范围（左上原点及 U / V 向量）。</summary>
        private static bool TryPaperFrame(View view, out XYZ origin, out XYZ dx, out XYZ dy)
        {
            // Every false return leaves all three vectors at zero.
            origin = dx = dy = XYZ.Zero;
            try
            {
                if (view is ViewSheet)
                {
                    // Example: an outline of U 0–3 and V 0–2 gives origin (0, 2, 0), dx (3, 0, 0)
                    // and dy (0, -2, 0), with the top-left as V = 0.
                    BoundingBoxUV box = view.Outline;
                    double w = box.Max.U - box.Min.U, h = box.Max.V - box.Min.V;
                    if (w <= 1e-9 || h <= 1e-9 || double.IsNaN(w + h) || double.IsInfinity(w + h)) return false;
                    origin = new XYZ(box.Min.U, box.Max.V, 0);
                    dx = XYZ.BasisX * w; dy = XYZ.BasisY * -h; return true;
                }
                // 视图范围仅适用于未启用裁剪、单裁剪区域、无旋转的正交平面；否则回退到 UIView。
                if (!IsPlan(view) || view.CropBoxActive || !HasSingleCrop(view) ||
                    !view.RightDirection.IsAlmostEqualTo(XYZ.BasisX) ||
                    !view.UpDirection.IsAlmostEqualTo(XYZ.BasisY)) return false;
                BoundingBoxUV b = view.Outline;
                // The outline is multiplied by view.Scale, so a width of 0.5 at scale 100 becomes
                // 50; the frame is placed at the level's elevation.
                double scale = view.Scale, width = (b.Max.U - b.Min.U) * scale, height = (b.Max.V - b.Min.V) * scale;
                if (width <= 1e-9 || height <= 1e-9 || double.IsInfinity(width + height) || double.IsNaN(width + height)) return false;
                origin = new XYZ(b.Min.U * scale, b.Max.V * scale, ((ViewPlan)view).GenLevel.ProjectElevation);
                dx = XYZ.BasisX * width; dy = XYZ.BasisY * -height;
                return true;
            }
            catch (Exception ex) { Diag.Log(ex, "读取原生图纸范围"); return false; }
        }

        /// <summary>在事务内临时启用裁剪框并测量视口到模型的 U / V 映射，随后回滚。</summary>
        private static Region? SheetRegion(Document doc, Viewport viewport, ViewPlan plan,
            XYZ topLeft, XYZ dx, XYZ dy)
        {
            // The finally block always rolls back, so the temporary crop and annotation changes
            // never persist, even on the early null returns.
            using var tx = new Transaction(doc, "测量图纸坐标（自动回滚）");
            tx.Start();
            try
            {
                using (ViewCropRegionShapeManager manager = plan.GetCropRegionShapeManager())
                    if (manager.NumberOfSplitRegions > 1 || manager.ShapeSet) return null;
                // Hiding annotations and enabling the crop limit the viewport box to the crop
                // extent; Regenerate makes CropBox and the viewport outline reflect these changes.
                plan.AreAnnotationCategoriesHidden = true;
                plan.CropBoxActive = true;
                plan.CropBoxVisible = false;
                doc.Regenerate();

                BoundingBoxXYZ crop = plan.CropBox;
                Outline paper = viewport.GetBoxOutline();
                XYZ center = viewport.GetBoxCenter();
                XYZ cropCenter = crop.Transform.OfPoint((crop.Min + crop.Max) * .5);
                // Viewport rotation is only ±90° or none, so cos and sin are each 0 or ±1.
                double angle = viewport.Rotation == ViewportRotation.Counterclockwise ? Math.PI / 2
                    : viewport.Rotation == ViewportRotation.Clockwise ? -Math.PI / 2 : 0;
                double cos = Math.Cos(angle), sin = Math.Sin(angle);
                // Turns a paper-space vector into a model vector: rotate by the viewport angle,
                // multiply by the plan scale, then express it along the crop's basis axes.
                Func<XYZ, XYZ> map = p => crop.Transform.BasisX
                    * ((cos * p.X + sin * p.Y) * plan.Scale) + crop.Transform.BasisY
                    * ((-sin * p.X + cos * p.Y) * plan.Scale);
                // Crop size on paper: a 40 × 20 model crop at scale 100 is 0.4 × 0.2; at 90° the
                // expected box becomes 0.2 × 0.4.
                double cropWidth = (crop.Max.X - crop.Min.X) / plan.Scale;
                double cropHeight = (crop.Max.Y - crop.Min.Y) / plan.Scale;
                double areaWidth = Math.Abs(cos) * cropWidth + Math.Abs(sin) * cropHeight;
                double areaHeight = Math.Abs(sin) * cropWidth + Math.Abs(cos) * cropHeight;
                XYZ measured = paper.MaximumPoint - paper.MinimumPoint;
                // Each axis may differ from the viewport box by at most 0.025.
                if (Math.Abs(measured.X - areaWidth) > .025 || Math.Abs(measured.Y - areaHeight) > .025)
                    return null;   // 视口尺寸与裁剪范围不符时不做映射。

                // Projects a paper point onto dx and dy; topLeft + 0.5·dx gives [0.5, 0].
                Func<XYZ, double[]> toPaper = p =>
                    [((p - topLeft).DotProduct(dx) / dx.DotProduct(dx)), ((p - topLeft).DotProduct(dy) / dy.DotProduct(dy))];
                var poly = new List<double[]>();
                // The crop rectangle's corners, rotated about the viewport center like the
                // viewport itself and then normalized to the sheet frame.
                foreach (UV uv in new[] { new UV(-cropWidth / 2, -cropHeight / 2),
                    new UV(cropWidth / 2, -cropHeight / 2), new UV(cropWidth / 2, cropHeight / 2),
                    new UV(-cropWidth / 2, cropHeight / 2) })
                    poly.Add(toPaper(center + new XYZ(cos * uv.U - sin * uv.V, sin * uv.U + cos * uv.V, 0)));
                // Origin is the model point under the sheet's top-left: the crop center plus the
                // mapped offset from the viewport center to topLeft.
                return new Region
                {
                    Name = plan.Name,
                    Origin = cropCenter + map(topLeft - center),
                    Dx = map(dx), Dy = map(dy), Forward = map(new XYZ(0, 1, 0)).Normalize(),
                    Elevation = plan.GenLevel.ProjectElevation,
                    Polygon = poly.ToArray()
                };
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return null; }
            finally { tx.RollBack(); }
        }

        /// <summary>
        /// Serializes one Region with name, origin, dx, dy, forward, elevation and the polygon as
        /// an array of [U, V] pairs.
        /// </summary>
        public static string RegionJson(Region region)
        {
            var w = new JsonWriter().BeginObject().Prop("name", region.Name)
                .Array("origin", Values(region.Origin)).Array("dx", Values(region.Dx)).Array("dy", Values(region.Dy))
                .Array("forward", Values(region.Forward)).Prop("elevation", region.Elevation);
            w.Name("polygon").BeginArray();
            foreach (double[] p in region.Polygon)
            {
                w.BeginArray();
                foreach (double v in p) w.Value(v);
                w.EndArray();
            }
            return w.EndArray().EndObject().ToString();
        }
        /// <summary>
        /// Flattens a point to X, Y, Z in that order for the JSON arrays.
        /// </summary>
        private static double[] Values(XYZ p) => [p.X, p.Y, p.Z];

        /// <summary>一张图纸 / 视图及其零到多个三维平面视口的映射。</summary>
        public sealed class Drawing
        {
            /// <summary>
            /// Path first holds the native bitmap and is replaced by the image returned from the
            /// preview step; Width and Height always come from the native image.
            /// </summary>
            public string Id = null!, Name = null!, Kind = null!, Path = null!;
            public string? PreviewPath, Notice;
            public int Width, Height, PreviewWidth, PreviewHeight;
            public readonly List<Region> Regions = new();
        }

        /// <summary>从归一化的二维图纸坐标 (U,V) 到模型点 origin + U·Dx + V·Dy，以及 z=elevation 处的模型多边形边界。</summary>
        public sealed class Region
        {
            public string Name = null!;
            /// <summary>
            /// Origin is the model point at U = V = 0; Dx and Dy span the full frame, and Polygon
            /// holds normalized frame coordinates.
            /// </summary>
            public XYZ Origin = null!, Dx = null!, Dy = null!, Forward = null!;
            public double Elevation;
            public double[][] Polygon = null!;
        }

        /// <summary>可供 UI 展示的结果，以及未导出或受限视图的警告。</summary>
        public sealed class Result
        {
            /// <summary>
            /// Drawings holds only items that were exported successfully; Timings has one entry per
            /// requested id that the loop reached.
            /// </summary>
            public readonly List<Drawing> Drawings = new();
            public readonly List<string> Warnings = new();
            public readonly List<Timing> Timings = new();
            public int Requested;
            public string? ReportPath;
            public string? TimingReportPath;
            public double TotalMilliseconds;
            /// <summary>
            /// Writes a text report only when there are warnings; ReportPath is reset to null if
            /// writing fails.
            /// </summary>
            public void SaveReport(string project)
            {
                if (Warnings.Count == 0) return;
                try
                {
                    string directory = Path.Combine(Path.GetDirectoryName(Diag.LogPath)!, "ExportReports");
                    Directory.CreateDirectory(directory);
                    ReportPath = Path.Combine(directory,
                        "views-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt");
                    File.WriteAllText(ReportPath,
                        "项目：" + project + "\r\n插件：" + Diag.Version + "\r\n选择 " + Requested +
                        " 张，随模型发布 " + Drawings.Count + " 张\r\n\r\n" + string.Join("\r\n", Warnings), System.Text.Encoding.UTF8);
                }
                catch (Exception ex) { ReportPath = null; Diag.Log(ex, "写入视图导出报告"); }
            }
        }

        /// <summary>
        /// Millisecond durations per stage; EncodeMs and PreviewMs are copied from the background
        /// preview result.
        /// </summary>
        public sealed class Timing
        {
            public string Name = null!, Mode = null!, Outcome = null!;
            public double PrepareMs, NativeExportMs, ReadImageMs, EncodeMs, PreviewMs, MappingMs;
        }
    }
}
