/*
 * Works out a linear RGB colour, a strength and a source name for a Revit element. The constructor
 * picks one 3D view and, if one is found, builds a map from element id to the colour of the first
 * view filter that matches the element. Resolve then tries that map, the element's own overrides
 * in the view, the system type's LineColor and the category LineColor, in that order, and returns
 * the first one that gives a colour. Filter and override colours are marked Strong, and system and
 * category colours Weak. Revit exceptions are swallowed, so a step that fails simply gives no
 * colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitLiteShare.Export
{
    /// <summary>
    /// Resolves the display colour Revit is showing for an element. Priority (strongest wins):
    ///   1. Applied View Filter (OverrideGraphicSettings) in the picked 3D view.
    ///   2. The element's own graphic overrides in that view.
    ///   3. LineColor of the MEP curve's system type.
    ///   4. Category LineColor (black is ignored).
    /// </summary>
    internal sealed class ColorResolver
    {
        private readonly Document _doc;
        private readonly View3D _view;
        /// <summary>
        /// Filled once, in the constructor. The two caches below also store misses (Strength None),
        /// so a lookup that failed is not tried again for the same id.
        /// </summary>
        private readonly Dictionary<ElementId, ResolvedColor> _filterColors = new Dictionary<ElementId, ResolvedColor>();
        private readonly Dictionary<ElementId, ResolvedColor> _systemTypeCache = new Dictionary<ElementId, ResolvedColor>();
        private readonly Dictionary<ElementId, ResolvedColor> _categoryCache = new Dictionary<ElementId, ResolvedColor>();

        public ColorResolver(Document doc)
        {
            _doc = doc;
            // PickView can return null. Then no filter map is built and no view overrides are
            // read, so only system-type and category colours can be found.
            _view = PickView(doc);
            if (_view != null) BuildFilters();
        }

        private static View3D PickView(Document doc)
        {
            try
            {
                // Any exception here falls through to the collector search below.
                if (doc.ActiveView is View3D av && !av.IsTemplate) return av;
            }
            catch { }
            try
            {
                // Falls back to the first non-template 3D view in collector order. It returns null
                // when there is none or when the search throws.
                return new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                    .FirstOrDefault(v => !v.IsTemplate);
            }
            catch { return null; }
        }

        private void BuildFilters()
        {
            ICollection<ElementId> filters;
            // If the filters cannot be read, the map stays empty and Resolve goes straight to the
            // later sources.
            try { filters = _view.GetFilters(); } catch { return; }

            foreach (var fid in filters)
            {
                try
                {
                    if (!(_doc.GetElement(fid) is ParameterFilterElement pfe)) continue;
                    var ogs = _view.GetFilterOverrides(fid);
                    var src = FromOverrides(ogs, pfe.Name);
                    // A filter with no usable colour is skipped, so a later filter can still claim
                    // those elements.
                    if (src.Strength == ColorStrength.None) continue;

                    var efilter = pfe.GetElementFilter();
                    if (efilter == null) continue;
                    // The collector searches the whole document for non-type elements, not only
                    // the elements shown in the view.
                    foreach (var eid in new FilteredElementCollector(_doc)
                        .WhereElementIsNotElementType().WherePasses(efilter).ToElementIds())
                    {
                        // First applicable filter wins (approximation when categories overlap).
                        if (!_filterColors.ContainsKey(eid)) _filterColors[eid] = src;
                    }
                }
                catch { }
            }
        }

        private static ResolvedColor FromOverrides(OverrideGraphicSettings ogs, string name)
        {
            // Strength None is the "no colour" signal that every caller tests.
            var r = new ResolvedColor { Strength = ColorStrength.None };
            if (ogs == null) return r;
            // Prefer surface foreground (filled), fall back to projection lines for line-only filters.
            Color c = null;
            var sc = ogs.SurfaceForegroundPatternColor;
            if (Valid(sc)) c = sc;
            else if (Valid(ogs.ProjectionLineColor)) c = ogs.ProjectionLineColor;
            if (c == null) return r;

            Fill(ref r, c, name);
            r.Strength = ColorStrength.Strong;
            return r;
        }

        public ResolvedColor Resolve(Element e)
        {
            // A null element gets the default value with no colour data filled in.
            if (e == null) return default(ResolvedColor);

            // A filter hit returns here before element overrides are read, which is what gives
            // filters the higher priority.
            if (_filterColors.TryGetValue(e.Id, out var f)) return f;

            // The element's own graphic overrides in the view; the getter may throw for some elements.
            if (_view != null)
            {
                try
                {
                    var fromView = FromOverrides(_view.GetElementOverrides(e.Id), null);
                    if (fromView.Strength != ColorStrength.None) return fromView;
                }
                catch { }
            }

            var st = SystemTypeColor(e);
            if (st.Strength != ColorStrength.None) return st;

            return CategoryColor(e);
        }

        /// <summary>LineColor of the MEP curve's system type, read by reflection; results are
        /// cached per type.</summary>
        private ResolvedColor SystemTypeColor(Element e)
        {
            // Anything that is not an MEPCurve, has no system, or throws while reading it gets the
            // default value.
            if (!(e is MEPCurve curve)) return default(ResolvedColor);
            ElementId typeId;
            try
            {
                var system = curve.MEPSystem;
                if (system == null) { return default(ResolvedColor); }
                else { typeId = system.GetTypeId(); }
            }
            catch { return default(ResolvedColor); }
            if (typeId == null || typeId == ElementId.InvalidElementId) return default(ResolvedColor);
            // The cache is keyed by system type id, so all curves whose systems share a type read
            // LineColor only once.
            if (_systemTypeCache.TryGetValue(typeId, out var cached)) return cached;

            var r = new ResolvedColor { Strength = ColorStrength.None };
            try
            {
                var typeEl = _doc.GetElement(typeId);
                if (typeEl != null)
                {
                    var prop = typeEl.GetType().GetProperty("LineColor");
                    var color = prop?.GetValue(typeEl, null) as Color;
                    if (Valid(color))
                    {
                        Fill(ref r, color, typeEl.Name);
                        r.Strength = ColorStrength.Weak;
                    }
                }
            }
            catch { }
            _systemTypeCache[typeId] = r;
            return r;
        }

        private ResolvedColor CategoryColor(Element e)
        {
            var cat = e.Category;
            if (cat == null) return default(ResolvedColor);
            // The cache is keyed by category id, so each category is read at most once.
            if (_categoryCache.TryGetValue(cat.Id, out var cached)) return cached;

            var r = new ResolvedColor { Strength = ColorStrength.None };
            try
            {
                var c = cat.LineColor;
                // Pure black (0,0,0) is stored as a miss, so an element that depends only on a
                // black category colour gets no colour.
                if (Valid(c) && !(c.Red == 0 && c.Green == 0 && c.Blue == 0))
                {
                    Fill(ref r, c, cat.Name);
                    r.Strength = ColorStrength.Weak;
                }
            }
            catch { }
            _categoryCache[cat.Id] = r;
            return r;
        }

        private static bool Valid(Color c)
        {
            // Null, invalid or throwing colours all count as not valid.
            try { return c != null && c.IsValid; } catch { return false; }
        }

        private static void Fill(ref ResolvedColor r, Color c, string name)
        {
            // Each 0–255 channel is scaled to 0–1 and converted to linear light. For example, 128
            // becomes 0.502, which converts to about 0.216.
            r.R = SrgbToLinear(c.Red / 255f);
            r.G = SrgbToLinear(c.Green / 255f);
            r.B = SrgbToLinear(c.Blue / 255f);
            r.Name = name;
        }

        internal static float SrgbToLinear(float v)
        {
            // This is the sRGB decoding curve: a straight line up to 0.04045, and above that a
            // power of 2.4. For example, 10/255 ≈ 0.039 takes the linear branch and gives about
            // 0.003.
            return v <= 0.04045f
                ? v / 12.92f
                : (float)Math.Pow((v + 0.055f) / 1.055f, 2.4);
        }
    }
}
