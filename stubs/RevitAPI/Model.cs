// Stand-in for Revit's API (RevitAPI.dll): the kinds of elements the add-in reads (types, links,
// categories, levels, materials, MEP systems, topography, view filters, browser organization).
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Element classes for categories, types, levels, materials, MEP systems, links, topography,
    /// view filters and browser organization, mostly as plain settable properties. The few queries
    /// (sub-division ids, hosted sub-region ids and the current browser organization) scan the
    /// owning document's element list on each call.
    /// </summary>
    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    /// <summary>Real values; only a few members are named (casts from long work for the rest).</summary>
    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Windows = -2000014,
        OST_Doors = -2000023,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Furniture = -2000080,
        OST_Columns = -2000100,
        OST_GenericModel = -2000151,
        OST_Rooms = -2000160,
        OST_Levels = -2000240,
        OST_LightingFixtures = -2001120,
        OST_MechanicalEquipment = -2001140,
        OST_StructuralColumns = -2001330,
        OST_Topography = -2001340,
        OST_RvtLinks = -2001352,
        OST_DuctCurves = -2008000,
        OST_PipeCurves = -2008044,
    }

    public enum BuiltInParameter : long { INVALID = -1 }

    public class Category
    {
        public Category(BuiltInCategory id, string name, CategoryType type = CategoryType.Model)
        {
            Id = new ElementId(id); Name = name; CategoryType = type;
        }
        public ElementId Id { get; }
        public string Name { get; set; }
        public CategoryType CategoryType { get; set; }
        public bool HasMaterialQuantities { get; set; } = true;
        public Color LineColor { get; set; } = new Color(0, 0, 0);
    }

    public class Color
    {
        private readonly bool _valid = true;
        private Color() { _valid = false; }
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        public bool IsValid => _valid;
        public static Color InvalidColorValue => new Color();
    }

    public class OverrideGraphicSettings
    {
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
    }

    public class ParameterFilterElement : Element
    {
        private ElementFilter _filter;
        public ElementFilter GetElementFilter() => _filter;
        public void SetElementFilter(ElementFilter elementFilter) => _filter = elementFilter;
    }

    public class ElementType : Element
    {
        public string FamilyName { get; set; }
    }

    public class Family : Element { }

    public class FamilySymbol : ElementType
    {
        public Family Family { get; set; }
    }

    public class HostObjAttributes : ElementType
    {
        public CompoundStructure CompoundStructure { get; set; }
        public CompoundStructure GetCompoundStructure() => CompoundStructure;
    }

    public class CompoundStructure
    {
        private readonly List<CompoundStructureLayer> _layers;
        public CompoundStructure(IList<CompoundStructureLayer> layers) { _layers = layers.ToList(); }
        public IList<CompoundStructureLayer> GetLayers() => _layers.ToList();
    }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, ElementId materialId) { Width = width; MaterialId = materialId; }
        public double Width { get; set; }
        public ElementId MaterialId { get; set; }
    }

    public class Level : Element
    {
        private double? _projectElevation;
        public double Elevation { get; set; }
        /// <summary>Defaults to Elevation.</summary>
        public double ProjectElevation { get => _projectElevation ?? Elevation; set => _projectElevation = value; }
    }

    public class Material : Element
    {
        public Color Color { get; set; } = new Color(127, 127, 127);
        /// <summary>0 (opaque) to 100.</summary>
        public int Transparency { get; set; }
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
    }

    public class AppearanceAssetElement : Element
    {
        private readonly Visual.Asset _asset;
        public AppearanceAssetElement(Visual.Asset renderingAsset) { _asset = renderingAsset; }
        public Visual.Asset GetRenderingAsset() => _asset;
    }

    public class MEPSystem : Element { }

    public class MEPSystemType : ElementType
    {
        public Color LineColor { get; set; } = Color.InvalidColorValue;
    }

    public class MEPCurve : Element
    {
        public MEPSystem MEPSystem { get; set; }
    }

    public class Instance : Element
    {
        /// <summary>Host setter for GetTotalTransform().</summary>
        public Transform Transform { get; set; } = Transform.Identity;
        public Transform GetTotalTransform() => Transform;
    }

    public class ImportInstance : Instance { }

    public class RevitLinkType : ElementType { }

    public class RevitLinkInstance : Instance
    {
        /// <param name="linkDocument">the linked model; null for an unloaded link.</param>
        public RevitLinkInstance(Document linkDocument, Transform transform)
        {
            LinkDocument = linkDocument; Transform = transform ?? Transform.Identity;
            Category = new Category(BuiltInCategory.OST_RvtLinks, "RVT Links");
        }
        public Document LinkDocument { get; set; }
        public Document GetLinkDocument() => LinkDocument;
    }

    public class Toposolid : Element
    {
        public ElementId HostTopoId { get; set; } = ElementId.InvalidElementId;
        /// <summary>The toposolids in the same document whose HostTopoId is this one.</summary>
        public IList<ElementId> GetSubDivisionIds() =>
            Document.Elements.OfType<Toposolid>().Where(t => t.HostTopoId == Id).Select(t => t.Id).ToList();
    }

    public class BrowserOrganization : Element
    {
        public BrowserOrganization(bool forSheets) { ForSheets = forSheets; }
        public bool ForSheets { get; }
        /// <summary>Host setter: the folder path of each view or sheet.</summary>
        public Dictionary<ElementId, string[]> Folders { get; } = new Dictionary<ElementId, string[]>();
        /// <summary>Host setter: the views the browser's filters leave out.</summary>
        public HashSet<ElementId> FilteredOut { get; } = new HashSet<ElementId>();
        /// <summary>The first BrowserOrganization added to the document for sheets; null if none.</summary>
        public static BrowserOrganization GetCurrentBrowserOrganizationForSheets(Document doc) => Current(doc, true);
        public static BrowserOrganization GetCurrentBrowserOrganizationForViews(Document doc) => Current(doc, false);
        private static BrowserOrganization Current(Document doc, bool sheets) =>
            doc.Elements.OfType<BrowserOrganization>().FirstOrDefault(b => b.ForSheets == sheets);
        public bool AreFiltersSatisfied(ElementId elementId) => !FilteredOut.Contains(elementId);
        public IList<FolderItemInfo> GetFolderItems(ElementId elementId) =>
            (Folders.TryGetValue(elementId, out var names) ? names : new string[0]).Select(n => new FolderItemInfo(elementId, n)).ToList();
    }

    public class FolderItemInfo : System.IDisposable
    {
        public FolderItemInfo(ElementId elementId, string name) { ElementId = elementId; Name = name; }
        public ElementId ElementId { get; }
        public string Name { get; }
        public void Dispose() { }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class TopographySurface : Element
    {
        internal SiteSubRegion SubRegion;
        public bool IsSiteSubRegion => SubRegion != null;
        public SiteSubRegion AsSiteSubRegion() => SubRegion;
        /// <summary>The sub-regions created on this surface with SiteSubRegion.Create.</summary>
        public ICollection<ElementId> GetHostedSubRegionIds() =>
            Document.Elements.OfType<TopographySurface>().Where(t => t.SubRegion?.HostId == Id).Select(t => t.Id).ToList();
    }

    public class SiteSubRegion
    {
        private readonly List<CurveLoop> _boundary;
        private SiteSubRegion(IList<CurveLoop> boundary, ElementId hostId) { _boundary = boundary.ToList(); HostId = hostId; }
        /// <summary>Adds a TopographySurface that is a sub-region of the host surface; give it geometry, category and material through TopographySurface.</summary>
        public static SiteSubRegion Create(Document document, IList<CurveLoop> curveLoops, ElementId hostTopoSurfaceId)
        {
            // Boundary loops and host id are stored as given, with no check that the loops are
            // closed or that the host exists. Revit validates these arguments and throws on
            // invalid input.
            var region = new SiteSubRegion(curveLoops, hostTopoSurfaceId);
            region.TopographySurface = document.Add(new TopographySurface { SubRegion = region });
            return region;
        }
        public TopographySurface TopographySurface { get; private set; }
        /// <summary>
        /// This is fixed at true, even after the region's element is gone. In Revit, IsValidObject
        /// turns false once the underlying element is deleted.
        /// </summary>
        public bool IsValidObject => true;
        public ElementId HostId { get; }
        public IList<CurveLoop> GetBoundary() => _boundary.ToList();
    }
}
