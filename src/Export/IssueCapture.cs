/*
 * Captures a Revit issue viewpoint for sharing. FromActiveView starts from the project key and
 * name, adds the IFC GUIDs of selected elements, then reads the active 3D view's camera, section
 * box envelope and visible extent, and finally writes a summary and a small PNG preview into one
 * IssueCapture record. The look-at target comes from the open view's zoom corners when available;
 * otherwise it falls back to the section box center, then the selection's bounding box center,
 * then a fixed depth along the line of sight. ProjectKeyOf hashes a normalized model path so
 * repeated captures of the same model share a key. IssueCaptureHandler runs the capture as an
 * external event and passes the result and any error to a callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitLiteShare.Util;

namespace RevitLiteShare.Export
{
    /// <summary>
    /// 捕获用户的研讨视角，不是视图边界。视线焦点优先取当前屏幕可见范围的中心，
    /// 其次取剖面框或选中构件的中心；都取不到时以默认 100 英尺景深作为研讨点。
    /// </summary>
    public sealed class IssueCapture
    {
        /// <summary>只派生项目身份，不读取视角。</summary>
        public static IssueCapture ProjectIdentity(UIDocument uidoc)
        {
            // No camera fields are set here, so the returned capture always has HasViewpoint
            // false; null only when there is no open document.
            var doc = uidoc?.Document;
            if (doc is null) return null;
            return new IssueCapture { ProjectKey = ProjectKeyOf(doc), ProjectName = ProjectNameOf(doc) };
        }

        /// <summary>
        /// A null error means a full capture. A non-null error with a non-null capture means the
        /// project identity and possibly the selection GUIDs were kept but the viewpoint is missing
        /// or partial. The capture itself is null only when no document is open.
        /// </summary>
        public static IssueCapture FromActiveView(UIDocument uidoc, out string error)
        {
            error = null;
            var doc = uidoc?.Document;
            if (doc is null) { error = "请先打开一个项目。"; return null; }

            var cap = new IssueCapture { ProjectKey = ProjectKeyOf(doc), ProjectName = ProjectNameOf(doc) };
            try
            {
                // GUIDs are gathered before the 3D-view check, so a capture from a plan or sheet
                // still carries the selected elements; elements with no GUID are skipped.
                foreach (var id in uidoc.Selection.GetElementIds())
                {
                    var ifcGuid = IfcGuid.FromElement(doc.GetElement(id));
                    if (!string.IsNullOrEmpty(ifcGuid)) cap.ElementGuids.Add(ifcGuid);
                }
            }
            catch { /* 没有交互选区时无法读取选中物的 Guid，不阻断问题捕获 */ }

            // On a non-3D view the capture is returned with Eye and Target still null, so
            // HasViewpoint is false and no summary or preview is produced.
            if (doc.ActiveView is not View3D view)
            {
                error = "当前不是三维视图，未能记录视角。请切换到三维视图后再记录。";
                return cap;
            }

            BoundingBoxXYZ box = null;
            if (view.IsSectionBoxActive)
            {
                try { box = view.GetSectionBox(); }
                catch { /* 部分视图没有可读取的剖面框，仍要保存视点 */ }
            }

            XYZ sectionBoxCenter = null;
            double boxSizeFeet = 0;
            if (box is not null)
            {
                // Min and Max are in the box's local frame, so each of the 8 corners is
                // transformed to model space and an axis-aligned envelope is taken; a rotated box
                // therefore yields a larger world-aligned box. Bit 0 of i picks X, bit 1 Y and bit
                // 2 Z: i = 5 (binary 101) gives (hi.X, lo.Y, hi.Z).
                var t = box.Transform ?? Transform.Identity;
                var lo = box.Min; var hi = box.Max;
                var minP = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue);
                var maxP = new XYZ(double.MinValue, double.MinValue, double.MinValue);
                for (var i = 0; i < 8; i++)
                {
                    var p = t.OfPoint(new XYZ((i & 1) == 0 ? lo.X : hi.X,
                                              (i & 2) == 0 ? lo.Y : hi.Y,
                                              (i & 4) == 0 ? lo.Z : hi.Z));
                    minP = new XYZ(Math.Min(minP.X, p.X), Math.Min(minP.Y, p.Y), Math.Min(minP.Z, p.Z));
                    maxP = new XYZ(Math.Max(maxP.X, p.X), Math.Max(maxP.Y, p.Y), Math.Max(maxP.Z, p.Z));
                }
                cap.BoxMin = new[] { minP.X, minP.Y, minP.Z };
                cap.BoxMax = new[] { maxP.X, maxP.Y, maxP.Z };
                sectionBoxCenter = new XYZ((minP.X + maxP.X) / 2, (minP.Y + maxP.Y) / 2, (minP.Z + maxP.Z) / 2);
                // The longest side of the envelope, e.g. a 30 × 20 × 10 ft envelope gives 30; it
                // stays 0 when no section box was read, which BuildSummary and the depth fallback
                // rely on.
                boxSizeFeet = Math.Max(maxP.X - minP.X, Math.Max(maxP.Y - minP.Y, maxP.Z - minP.Z));
            }

            try
            {
                var o = view.GetOrientation();
                var eye = o.EyePosition;
                // Normalizing makes the dot products below plain lengths in feet along each axis.
                var forward = o.ForwardDirection.Normalize();
                var up = o.UpDirection.Normalize();
                cap.Eye = new[] { eye.X, eye.Y, eye.Z };
                cap.Forward = new[] { forward.X, forward.Y, forward.Z };
                cap.Up = new[] { up.X, up.Y, up.Z };
                cap.IsPerspective = view.IsPerspective;

                // Zoom corners come from the open UI view matching the active view; if none
                // matches, Target stays null and the fallback below is used.
                var ui = uidoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == view.Id);
                var corners = ui?.GetZoomCorners();
                if (corners is { Count: >= 2 })
                {
                    // d is the diagonal between the two visible corners; projecting it onto the
                    // right and up axes gives the visible width and height. With right along X and
                    // up along Z, a diagonal of (40, 0, 30) gives width 40 and height 30; Abs
                    // makes the sign of the cross product irrelevant.
                    var d = corners[1].Subtract(corners[0]);
                    var right = forward.CrossProduct(up).Normalize();
                    cap.ViewWidth = Math.Abs(d.DotProduct(right));
                    cap.ViewHeight = Math.Abs(d.DotProduct(up));
                    // The midpoint of the two corners is the center of what is on screen.
                    var target = corners[0].Add(corners[1]).Multiply(0.5);
                    cap.Target = new[] { target.X, target.Y, target.Z };
                }
                if (cap.Target is null)
                {
                    // Without a usable screen extent, the section box center wins over the
                    // selection center, and with neither the default depth is used.
                    var focus = sectionBoxCenter ?? FocusOfSelection(doc, uidoc);
                    var distance = DefaultFocusFeet;
                    if (focus is not null)
                    {
                        // focusDepth is the signed distance of the focus along the line of sight;
                        // a focus behind the eye or within 1 ft of it is not used. In that case a
                        // section box sets the depth to max(box size, 100), e.g. 250 ft stays 250
                        // while 30 ft becomes 100.
                        var focusDepth = focus.Subtract(eye).DotProduct(forward);
                        if (focusDepth > 1.0) distance = focusDepth;
                        else if (boxSizeFeet > 0) distance = Math.Max(boxSizeFeet, DefaultFocusFeet);
                    }
                    // The target is placed on the line of sight at the chosen depth rather than at
                    // the focus itself, so it is always straight ahead of the eye.
                    var focusPoint = eye.Add(forward.Multiply(distance));
                    cap.Target = new[] { focusPoint.X, focusPoint.Y, focusPoint.Z };
                }
            }
            catch (Exception ex)
            {
                // Eye may already be filled while Target is still null, so the returned capture
                // reports no viewpoint; summary and preview are skipped on this path.
                error = "读取当前视角失败：" + ex.Message;
                return cap;
            }

            // The summary needs IsPerspective, which is set only once the camera has been read.
            cap.Summary = BuildSummary(cap, box is not null, boxSizeFeet);
            // 预览图在读取相机之后导出；导出失败只是没有图，视角照常记录。
            cap.PreviewPng = ExportVisiblePreview(doc);
            return cap;
        }

        /// <summary>把当前 3D 视图导出为一张网页用的小图。失败就没有图：问题本身照常记录。</summary>
        private static byte[] ExportVisiblePreview(Document doc)
        {
            // A fresh GUID in the base name keeps this export's files apart from others in the
            // temp folder, so the wildcard below matches only what this call produced.
            var tempDir = Path.GetTempPath();
            var baseName = "rls-view-" + Guid.NewGuid().ToString("N");
            var fullBase = Path.Combine(tempDir, baseName);
            try
            {
                // Images are fit horizontally to 480 pixels at 72 DPI, and both
                // hidden-line/wireframe and shaded views are written as PNG.
                var options = new ImageExportOptions
                {
                    ExportRange = ExportRange.CurrentView,
                    FilePath = fullBase,
                    FitDirection = FitDirectionType.Horizontal,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ZoomType = ZoomFitType.FitToPage,
                    PixelSize = 480,
                    ImageResolution = ImageResolution.DPI_72,
                };
                doc.ExportImage(options);

                // Revit 会在导出基名后补序号或视图标识。只读刚生成的那张，不去碰同目录其它 png。
                var file = Directory.GetFiles(tempDir, baseName + "*")
                    .Where(p => string.Equals(Path.GetExtension(p), ".png", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .FirstOrDefault();
                // If several matching PNGs exist, the most recently written one is read; no match
                // yields null.
                return file is null ? null : File.ReadAllBytes(file);
            }
            catch
            {
                return null;
            }
            finally
            {
                try
                {
                    // Cleanup runs on success and failure alike and removes every file sharing the
                    // base name, including non-PNG outputs.
                    foreach (var f in Directory.GetFiles(tempDir, baseName + "*")) File.Delete(f);
                }
                catch { /* 临时文件会随系统清理；不要影响问题提交 */ }
            }
        }

        /// <summary>选中构件的包围盒中心——用户刚指着的地方。取不到就返回 null。</summary>
        private static XYZ FocusOfSelection(Document doc, UIDocument uidoc)
        {
            // Unions the model-space bounding boxes of all selected elements and returns the
            // center of that union; returns null when nothing is selected, no element has a box,
            // or reading fails.
            if (uidoc is null) return null;
            try
            {
                var min = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue);
                var max = new XYZ(double.MinValue, double.MinValue, double.MinValue);
                var hit = false;
                foreach (var id in uidoc.Selection.GetElementIds())
                {
                    var bb = doc.GetElement(id)?.get_BoundingBox(null);
                    if (bb is null) continue;
                    hit = true;
                    min = new XYZ(Math.Min(min.X, bb.Min.X), Math.Min(min.Y, bb.Min.Y), Math.Min(min.Z, bb.Min.Z));
                    max = new XYZ(Math.Max(max.X, bb.Max.X), Math.Max(max.Y, bb.Max.Y), Math.Max(max.Z, bb.Max.Z));
                }
                if (!hit) return null;
                return new XYZ((min.X + max.X) / 2, (min.Y + max.Y) / 2, (min.Z + max.Z) / 2);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds text such as "已记录当前透视视角 · 剖面框（约 … 米） · 2 个选中构件", adding the box and selection
        /// parts only when present; the box size is converted with ExportOptions.FeetToMeters and
        /// shown with at most one decimal.
        /// </summary>
        private static string BuildSummary(IssueCapture cap, bool hasBox, double boxSizeFeet)
        {
            var parts = new List<string> { cap.IsPerspective ? "已记录当前透视视角" : "已记录当前正交视角" };
            if (hasBox) parts.Add($"剖面框（约 {boxSizeFeet * ExportOptions.FeetToMeters:0.#} 米）");
            if (cap.ElementGuids.Count > 0) parts.Add($"{cap.ElementGuids.Count} 个选中构件");
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// 项目身份按“真实模型文件的规范化路径”派生，而不是 <c>Guid.NewGuid()</c>。
        /// </summary>
        public static string ProjectKeyOf(Document doc)
        {
            // The key source is tried in order: central model path for workshared files, then the
            // document's own path, then a synthetic "unsaved|title|project id" string. Each step
            // swallows its own failure and moves on.
            if (doc is null) return null;
            string raw = null;
            try
            {
                if (doc.IsWorkshared)
                {
                    var central = doc.GetWorksharingCentralModelPath();
                    if (central is not null)
                        raw = ModelPathUtils.ConvertModelPathToUserVisiblePath(central);
                }
            }
            catch { /* 取不到就退到 PathName */ }
            if (string.IsNullOrWhiteSpace(raw))
            {
                try { raw = doc.PathName; }
                catch { /* 新建未保存文档没有磁盘路径 */ }
            }
            if (string.IsNullOrWhiteSpace(raw))
            {
                string projectGuid = null;
                try { projectGuid = doc.ProjectInformation?.UniqueId; }
                catch { /* 损坏文档或集成文档路径下项目信息可能不可读 */ }
                string title = null;
                try { title = doc.Title; }
                catch { /* 标题读不到时仍可用项目信息 Guid 打破空键 */ }
                // A null title or project id concatenates as empty text, so two unsaved documents
                // with the same title and no readable project id share a key.
                raw = "unsaved|" + title + "|" + projectGuid;
            }

            // Normalizing makes the key insensitive to slash style, trailing separators,
            // surrounding spaces and case.
            raw = NormalizeModelIdentity(raw);
            if (string.IsNullOrEmpty(raw)) return null;
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            // The key is "rvt2:" followed by the 64 lowercase hex characters of the SHA-256 of the
            // normalized text.
            return "rvt2:" + sb;
        }

        private static string NormalizeModelIdentity(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Example: "  c:/Models/A.rvt/ " becomes "C:\MODELS\A.RVT"; forward slashes are
            // converted before trailing backslashes are trimmed, so a trailing "/" is removed too.
            return value.Trim().Replace('/', '\\').TrimEnd('\\').ToUpperInvariant();
        }

        /// <summary>
        /// Prefers the non-blank project information name, then the document title; returns null
        /// when both fail or the document is null.
        /// </summary>
        public static string ProjectNameOf(Document doc)
        {
            try
            {
                var info = doc?.ProjectInformation;
                var name = info?.Name;
                if (!string.IsNullOrWhiteSpace(name)) return name;
            }
            catch { /* 极少数文档缺少项目信息 */ }

            try { return doc?.Title; }
            catch { return null; }
        }

        /// <summary>
        /// Eye, Target, Forward and Up are model-space XYZ triples; ViewWidth and ViewHeight stay 0
        /// unless zoom corners were read; BoxMin and BoxMax stay null without a section box.
        /// </summary>
        public string ProjectKey;
        public string ProjectName;
        public double[] Eye, Target, Forward, Up;
        public double ViewWidth, ViewHeight;
        public bool IsPerspective;
        public byte[] PreviewPng;
        public double[] BoxMin, BoxMax;
        public List<string> ElementGuids = new List<string>();
        public string Summary;
        public bool HasViewpoint => Eye is not null && Target is not null;
        private const double DefaultFocusFeet = 100.0;
    }

    /// <summary>
    /// Execute runs when the external event is raised and always invokes OnCaptured once if it is
    /// set: with FromActiveView's result and error, or with a null capture if that call throws.
    /// </summary>
    public sealed class IssueCaptureHandler : IExternalEventHandler
    {
        public Action<IssueCapture, string> OnCaptured;

        public void Execute(UIApplication app)
        {
            try
            {
                var cap = IssueCapture.FromActiveView(app?.ActiveUIDocument, out var error);
                OnCaptured?.Invoke(cap, error);
            }
            catch (Exception ex) { OnCaptured?.Invoke(null, "读取当前视角失败：" + ex.Message); }
        }

        public string GetName() => "dallanor-轻量化：取问题视角";
    }
}
