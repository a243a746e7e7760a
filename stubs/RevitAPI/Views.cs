// Stand-in for Revit's API (RevitAPI.dll): views, sheets, viewports and image export.
// ExportImage renders nothing: it writes a blank (white) PNG or BMP of the size Revit would.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5, DrawingSheet = 6,
        Report = 8, DraftingView = 10, Legend = 11, EngineeringPlan = 115, AreaPlan = 116, Section = 117, Detail = 118, Rendering = 124
    }

    public class View : Element
    {
        private readonly HashSet<ElementId> _hidden = new HashSet<ElementId>();
        private readonly List<ElementId> _filters = new List<ElementId>();
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _filterOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _elementOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private readonly ViewCropRegionShapeManager _cropManager = new ViewCropRegionShapeManager();
        private bool _cropBoxActive, _cropBoxVisible, _annotationsHidden;
        private List<XYZ> _zoom;

        /// <summary>
        /// ViewType, IsTemplate and CanBePrinted have setters here, but in Revit they are read-only
        /// and follow from how the view was created.
        /// </summary>
        public bool IsTemplate { get; set; }
        public ViewType ViewType { get; set; }
        public bool CanBePrinted { get; set; } = true;
        /// <summary>
        /// The three directions can be set here, but in Revit they are read-only and follow the
        /// view's orientation. FitCorners and ImageAspect project onto them, so they should stay at
        /// right angles.
        /// </summary>
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
        /// <summary>The printable extent in paper units (feet on paper); null if the host sets none.</summary>
        public BoundingBoxUV Outline { get; set; }
        public int Scale { get; set; } = 100;
        public BoundingBoxXYZ CropBox { get; set; }
        public bool CropBoxActive { get => _cropBoxActive; set { var old = _cropBoxActive; Document?.Undo?.Add(() => _cropBoxActive = old); _cropBoxActive = value; } }
        public bool CropBoxVisible { get => _cropBoxVisible; set { var old = _cropBoxVisible; Document?.Undo?.Add(() => _cropBoxVisible = old); _cropBoxVisible = value; } }
        public bool AreAnnotationCategoriesHidden { get => _annotationsHidden; set { var old = _annotationsHidden; Document?.Undo?.Add(() => _annotationsHidden = old); _annotationsHidden = value; } }

        /// <summary>The same manager each time; a host may set its NumberOfSplitRegions and ShapeSet.</summary>
        public ViewCropRegionShapeManager GetCropRegionShapeManager() => _cropManager;
        public void AddFilter(ElementId filterElementId) { if (!_filters.Contains(filterElementId)) _filters.Add(filterElementId); }
        public ICollection<ElementId> GetFilters() => _filters.ToList();
        public void SetFilterOverrides(ElementId filterElementId, OverrideGraphicSettings settings) => _filterOverrides[filterElementId] = settings;
        public OverrideGraphicSettings GetFilterOverrides(ElementId filterElementId) =>
            _filterOverrides.TryGetValue(filterElementId, out var o) ? o : new OverrideGraphicSettings();
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings settings) => _elementOverrides[elementId] = settings;
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            _elementOverrides.TryGetValue(elementId, out var o) ? o : new OverrideGraphicSettings();
        public void HideElements(ICollection<ElementId> elementIdSet) => _hidden.UnionWith(elementIdSet);
        public void UnhideElements(ICollection<ElementId> elementIdSet) => _hidden.ExceptWith(elementIdSet);

        internal virtual bool Shows(Element e) => !_hidden.Contains(e.Id);

        /// <summary>The UIView zoom rectangle (two model points); fitted to what the view shows until set.</summary>
        internal IList<XYZ> ZoomCorners => (_zoom ??= FitCorners()).ToList();
        internal void SetZoom(XYZ corner1, XYZ corner2) => _zoom = new List<XYZ> { corner1, corner2 };
        internal void ZoomToFit() => _zoom = FitCorners();

        private List<XYZ> FitCorners()
        {
            var pts = new List<XYZ>();
            if (Document != null)
                foreach (var e in new FilteredElementCollector(Document, Id))
                    if (e.get_BoundingBox(null) is BoundingBoxXYZ b)
                        for (int i = 0; i < 8; i++)
                            pts.Add(b.Transform.OfPoint(new XYZ((i & 1) == 0 ? b.Min.X : b.Max.X, (i & 2) == 0 ? b.Min.Y : b.Max.Y, (i & 4) == 0 ? b.Min.Z : b.Max.Z)));
            if (pts.Count == 0 && Outline != null)
                foreach (var uv in new[] { Outline.Min, Outline.Max })
                    pts.Add(RightDirection * (uv.U * Scale) + UpDirection * (uv.V * Scale));
            if (pts.Count == 0) pts.AddRange(new[] { XYZ.Zero, RightDirection + UpDirection });
            double u0 = pts.Min(p => p.DotProduct(RightDirection)), u1 = pts.Max(p => p.DotProduct(RightDirection));
            double v0 = pts.Min(p => p.DotProduct(UpDirection)), v1 = pts.Max(p => p.DotProduct(UpDirection));
            var depth = ViewDirection * pts.Average(p => p.DotProduct(ViewDirection));
            return new List<XYZ> { RightDirection * u0 + UpDirection * v0 + depth, RightDirection * u1 + UpDirection * v1 + depth };
        }

        /// <summary>Width over height of the exported image: the zoom rectangle for the current window, else the outline.</summary>
        internal double ImageAspect(bool currentWindow)
        {
            double w, h;
            if (currentWindow || Outline == null)
            {
                var c = ZoomCorners;
                var d = c[1] - c[0];
                w = Math.Abs(d.DotProduct(RightDirection)); h = Math.Abs(d.DotProduct(UpDirection));
            }
            else { w = Outline.Max.U - Outline.Min.U; h = Outline.Max.V - Outline.Min.V; }
            return w > 1e-9 && h > 1e-9 && !double.IsInfinity(w + h) ? w / h : 1;
        }
    }

    public class ViewCropRegionShapeManager : IDisposable
    {
        public int NumberOfSplitRegions { get; set; } = 1;
        public bool ShapeSet { get; set; }
        public void Dispose() { }
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection;
        }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class View3D : View
    {
        private ViewOrientation3D _orientation;
        private BoundingBoxXYZ _sectionBox;

        /// <summary>An isometric view from the south-east, looking down.</summary>
        public View3D()
        {
            // Revit has no public View3D constructor. Its 3D views come from
            // View3D.CreateIsometric or View3D.CreatePerspective.
            ViewType = ViewType.ThreeD;
            SetOrientation(new ViewOrientation3D(new XYZ(100, -100, 100), new XYZ(-1, 1, 2).Normalize(), new XYZ(-1, 1, -1).Normalize()));
        }
        /// <summary>
        /// In Revit, IsPerspective is read-only and is fixed by the method that made the view. Here
        /// setting it changes no other state.
        /// </summary>
        public bool IsPerspective { get; set; }
        public bool IsSectionBoxActive { get; set; }
        public BoundingBoxXYZ GetSectionBox() => _sectionBox;
        public void SetSectionBox(BoundingBoxXYZ boundingBoxXYZ) { _sectionBox = boundingBoxXYZ; IsSectionBoxActive = true; }
        public ViewOrientation3D GetOrientation() => _orientation;
        public void SetOrientation(ViewOrientation3D newViewOrientation3D)
        {
            _orientation = newViewOrientation3D;
            var forward = newViewOrientation3D.ForwardDirection.Normalize();
            UpDirection = newViewOrientation3D.UpDirection.Normalize();
            ViewDirection = forward * -1;
            RightDirection = forward.CrossProduct(UpDirection);
        }

        /// <summary>An active section box hides what lies wholly outside it.</summary>
        internal override bool Shows(Element e)
        {
            if (!base.Shows(e)) return false;
            if (!IsSectionBoxActive || _sectionBox == null || !(e.get_BoundingBox(null) is BoundingBoxXYZ b)) return true;
            var inv = _sectionBox.Transform.Inverse;
            var pts = Enumerable.Range(0, 8).Select(i => inv.OfPoint(new XYZ((i & 1) == 0 ? b.Min.X : b.Max.X,
                (i & 2) == 0 ? b.Min.Y : b.Max.Y, (i & 4) == 0 ? b.Min.Z : b.Max.Z))).ToList();
            XYZ lo = _sectionBox.Min, hi = _sectionBox.Max;
            return pts.Max(p => p.X) >= lo.X && pts.Min(p => p.X) <= hi.X && pts.Max(p => p.Y) >= lo.Y &&
                   pts.Min(p => p.Y) <= hi.Y && pts.Max(p => p.Z) >= lo.Z && pts.Min(p => p.Z) <= hi.Z;
        }
    }

    public class ViewPlan : View
    {
        /// <summary>
        /// Revit plans and sheets come from ViewPlan.Create and ViewSheet.Create, not from public
        /// constructors. Here every new plan is a floor plan, and GenLevel, which is read-only in
        /// Revit, has a setter.
        /// </summary>
        public ViewPlan() { ViewType = ViewType.FloorPlan; }
        public Level GenLevel { get; set; }
    }

    public class ViewSheet : View
    {
        public ViewSheet() { ViewType = ViewType.DrawingSheet; Scale = 1; }
        public string SheetNumber { get; set; }
        public ISet<ElementId> GetAllViewports() =>
            new HashSet<ElementId>(Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id));
    }

    public enum ViewportRotation { None, Clockwise, Counterclockwise }

    public class Viewport : Element
    {
        private XYZ _center;
        /// <summary>
        /// Create below checks nothing. Revit's Viewport.Create throws when the view cannot go on
        /// that sheet, for example a view already placed on a sheet.
        /// </summary>
        private Viewport() { }
        /// <summary>Places the view on the sheet, centred at <paramref name="point"/> (paper units).</summary>
        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point) =>
            document.Add(new Viewport { SheetId = viewSheetId, ViewId = viewId, OwnerViewId = viewSheetId, _center = point });
        public ElementId SheetId { get; private set; }
        public ElementId ViewId { get; private set; }
        public ViewportRotation Rotation { get; set; }
        public XYZ GetBoxCenter() => _center;
        /// <summary>The view's crop box (if active) or outline on paper, a quarter turn swapping width and height.</summary>
        public Outline GetBoxOutline()
        {
            var view = (View)Document.GetElement(ViewId);
            double w = 0, h = 0;
            if (view.CropBoxActive && view.CropBox != null)
            {
                w = (view.CropBox.Max.X - view.CropBox.Min.X) / view.Scale; h = (view.CropBox.Max.Y - view.CropBox.Min.Y) / view.Scale;
            }
            else if (view.Outline != null) { w = view.Outline.Max.U - view.Outline.Min.U; h = view.Outline.Max.V - view.Outline.Min.V; }
            if (Rotation != ViewportRotation.None) (w, h) = (h, w);
            return new Outline(_center - new XYZ(w / 2, h / 2, 0), _center + new XYZ(w / 2, h / 2, 0));
        }
    }

    public enum ExportRange { VisibleRegionOfCurrentWindow, CurrentView, SetOfViews }
    public enum FitDirectionType { Horizontal, Vertical }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum ImageFileType { BMP = 0, PNG = 4 }

    public class ImageExportOptions : IDisposable
    {
        private List<ElementId> _views = new List<ElementId>();
        public ExportRange ExportRange { get; set; } = ExportRange.VisibleRegionOfCurrentWindow;
        /// <summary>The base name: Revit adds the extension, and for a set of views " - {view type} - {view name}".</summary>
        public string FilePath { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public int PixelSize { get; set; } = 512;
        public ZoomFitType ZoomType { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageResolution ImageResolution { get; set; }
        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) => _views = viewsAndSheets.ToList();
        public IList<ElementId> GetViewsAndSheets() => _views.ToList();
        public void Dispose() { }
    }

    internal static class ImageWriter
    {
        internal static List<string> Export(Document doc, ImageExportOptions o)
        {
            // CurrentView is handled here like VisibleRegionOfCurrentWindow: both export the
            // active view and size it from its zoom rectangle. Revit exports the whole of the view
            // for CurrentView.
            bool current = o.ExportRange != ExportRange.SetOfViews;
            var views = current
                ? new[] { doc.ActiveView ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("There is no active view.") }
                : o.GetViewsAndSheets().Select(id => doc.GetElement(id) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("Not a view: " + id)).ToArray();
            if (views.Length == 0 || string.IsNullOrEmpty(o.FilePath) || o.PixelSize < 1)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Nothing to export.");
            var files = new List<string>();
            foreach (var view in views)
            {
                double aspect = view.ImageAspect(current);
                // ZoomType and ImageResolution are ignored, so the size always comes from
                // PixelSize and the aspect, as in Revit's FitToPage. For Zoom, Revit sizes the
                // image from its zoom percentage instead.
                int w = o.FitDirection == FitDirectionType.Horizontal ? o.PixelSize : Math.Max(1, (int)Math.Round(o.PixelSize * aspect));
                int h = o.FitDirection == FitDirectionType.Vertical ? o.PixelSize : Math.Max(1, (int)Math.Round(o.PixelSize / aspect));
                // Only HLRandWFViewsFileType picks the format here. Revit uses ShadowViewsFileType
                // for shaded and rendered views.
                bool png = o.HLRandWFViewsFileType == ImageFileType.PNG;
                string ext = png ? ".png" : ".bmp", path = o.FilePath;
                if (path.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) path = path.Substring(0, path.Length - ext.Length);
                if (!current)
                {
                    string label = view is ViewSheet s ? "Sheet - " + s.SheetNumber + " - " + s.Name : view.ViewType + " - " + view.Name;
                    path += " - " + string.Concat(label.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) || c == ':' || c == '\\' ? '-' : c));
                }
                path += ext;
                if (png) WritePng(path, w, h); else WriteBmp(path, w, h);
                files.Add(path);
            }
            return files;
        }

        private static void WriteBmp(string path, int w, int h)
        {
            int stride = (w * 3 + 3) & ~3;
            using var fs = File.Create(path);
            using var bw = new BinaryWriter(fs);
            bw.Write((byte)'B'); bw.Write((byte)'M'); bw.Write(54 + stride * h); bw.Write(0); bw.Write(54);
            bw.Write(40); bw.Write(w); bw.Write(h); bw.Write((short)1); bw.Write((short)24); bw.Write(0); bw.Write(stride * h);
            bw.Write(2835); bw.Write(2835); bw.Write(0); bw.Write(0);
            var row = Enumerable.Repeat((byte)255, stride).ToArray();
            for (int y = 0; y < h; y++) bw.Write(row);
        }

        private static void WritePng(string path, int w, int h)
        {
            using var fs = File.Create(path);
            fs.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            BigEndian(header, 0, w); BigEndian(header, 4, h);
            header[8] = 8; header[9] = 2;
            Chunk(fs, "IHDR", header);
            using var data = new MemoryStream();
            using (var z = new ZLibStream(data, CompressionLevel.Fastest, true))
            {
                var row = Enumerable.Repeat((byte)255, 1 + 3 * w).ToArray();
                row[0] = 0;
                for (int y = 0; y < h; y++) z.Write(row);
            }
            Chunk(fs, "IDAT", data.ToArray());
            Chunk(fs, "IEND", new byte[0]);
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var buf = new byte[12 + data.Length];
            BigEndian(buf, 0, data.Length);
            for (int i = 0; i < 4; i++) buf[4 + i] = (byte)type[i];
            data.CopyTo(buf, 8);
            BigEndian(buf, 8 + data.Length, (int)Crc32(buf, 4, 4 + data.Length));
            s.Write(buf);
        }

        private static void BigEndian(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        private static uint Crc32(byte[] b, int start, int count)
        {
            uint c = 0xFFFFFFFF;
            for (int i = start; i < start + count; i++)
            {
                c ^= b[i];
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            return ~c;
        }
    }
}
