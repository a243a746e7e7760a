/*
 * Builds small Revit documents in memory and checks how the exporter reads them. It covers
 * ColorResolver's colour precedence and PropertyExtractor's key order and cap. It also covers
 * GeometryHarvester's level and section-box scope filters, its material fallback for faces, and
 * outward winding under a mirrored transform. HarvestNames chains ExportUnitCollector and
 * GeometryHarvester: each loaded unit is harvested from the host or its link document with the
 * link transform, and only the host gets the active view id. Expected colours go through Lin
 * because resolved colours are linear floats, not sRGB bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Autodesk.Revit.DB;
using RevitLiteShare.Export;
using RevitLiteShare.Util;
using Xunit;

namespace RevitLiteShare.Tests
{
    /// <summary>Colour precedence, property rules, scope filters, material fallback and mirrored winding.</summary>
    public class ExportRulesTests
    {
        /// <summary>
        /// Turns a 0–255 sRGB byte into the linear float the resolver returns, so expected colours
        /// compare exactly.
        /// </summary>
        private static float Lin(byte v) => ColorResolver.SrgbToLinear(v / 255f);

        [Fact]
        public void ColorResolver_FilterBeatsOverrideBeatsSystemTypeBeatsCategory()
        {
            var doc = new Document("C.rvt");
            var view = doc.Add(new View3D { Name = "{3D}" });
            doc.ActiveView = view;
            var cat = new Category(BuiltInCategory.OST_GenericModel, "常规模型") { LineColor = new Color(10, 0, 0) };
            var pipeCat = new Category(BuiltInCategory.OST_PipeCurves, "管道") { LineColor = new Color(20, 0, 0) };
            var black = new Category(BuiltInCategory.OST_Walls, "墙");
            var a = doc.Add(new Element { Name = "a", Category = cat });
            var b = doc.Add(new Element { Name = "b", Category = cat });
            var c = doc.Add(new Element { Name = "c", Category = cat });
            var w = doc.Add(new Element { Name = "w", Category = black });
            var sysType = doc.Add(new MEPSystemType { Name = "给水", LineColor = new Color(30, 0, 0) });
            var sys = doc.Add(new MEPSystem { TypeId = sysType.Id });
            var pipe = doc.Add(new MEPCurve { Name = "p", Category = pipeCat, MEPSystem = sys });

            // A filter with no colour claims nothing; the next one colours "a".
            foreach (var (name, color) in new[] { ("无色", (Color)null), ("F红", new Color(70, 0, 0)) })
            {
                // Both filters match only "a". The colourless one is added first and must be
                // passed over for the coloured one.
                var f = doc.Add(new ParameterFilterElement { Name = name });
                f.SetElementFilter(new ElementFilter(e => e.Name == "a"));
                view.AddFilter(f.Id);
                if (color != null) view.SetFilterOverrides(f.Id, new OverrideGraphicSettings().SetSurfaceForegroundPatternColor(color));
            }
            // An element override on "a" ranks below the matching filter, so "a" still resolves to
            // the filter's 70.
            view.SetElementOverrides(a.Id, new OverrideGraphicSettings().SetSurfaceForegroundPatternColor(new Color(80, 0, 0)));
            // "b" has only a projection line colour override and no filter matches it, so that
            // colour of 50 wins as strong.
            view.SetElementOverrides(b.Id, new OverrideGraphicSettings().SetProjectionLineColor(new Color(50, 0, 0)));

            var r = new ColorResolver(doc);
            var ra = r.Resolve(a);
            // Filter and override colours come back Strong, while system type and category colours
            // come back Weak.
            Assert.Equal((ColorStrength.Strong, Lin(70), "F红"), (ra.Strength, ra.R, ra.Name));
            var rb = r.Resolve(b);
            Assert.Equal((ColorStrength.Strong, Lin(50)), (rb.Strength, rb.R));
            // The pipe's colour comes from its system type (30), which is taken ahead of its
            // category's 20 and named after the type.
            var rp = r.Resolve(pipe);
            Assert.Equal((ColorStrength.Weak, Lin(30), "给水"), (rp.Strength, rp.R, rp.Name));
            var rc = r.Resolve(c);
            // "c" has no filter or override, so it falls back to its category's line colour.
            Assert.Equal((ColorStrength.Weak, Lin(10), "常规模型"), (rc.Strength, rc.R, rc.Name));
            // The wall category has no line colour, so nothing resolves.
            Assert.Equal(ColorStrength.None, r.Resolve(w).Strength);
        }

        [Fact]
        public void PropertyExtractor_OrdersSourcesEarliestWinsShowsYesNoAndCapsAt40()
        {
            var doc = new Document("P.rvt");
            var level = doc.Add(new Level { Name = "1F" });
            var sym = doc.Add(new FamilySymbol { Name = "T型", Family = doc.Add(new Family { Name = "F族" }) });
            sym.Parameters.Add(new Parameter("共用", "类型值"));
            sym.Parameters.Add(new Parameter("备注", "类型备注"));
            sym.Parameters.Add(new Parameter("类型参数", "tp"));
            // TypeId ties the instance to the symbol, so the symbol's parameters become a second
            // source after the instance's own.
            var e = doc.Add(new Element { Name = "柱1", Category = Models.Generic, TypeId = sym.Id });
            foreach (var p in new[]
            {
                new Parameter("标记", "M1"), new Parameter("共用", "实例值"), new Parameter("备注", "  "),
                new Parameter("可见", true), new Parameter("隐藏", false), new Parameter("数量", 3),
                new Parameter("Workset", "WS1"), new Parameter("高度", 9.84, null, "3000 mm"), new Parameter("标高", level.Id)
            }) e.Parameters.Add(p);

            // Six fixed identity keys come first, then instance parameters in the order added,
            // then type parameters not yet present. 共用 keeps the instance value because the
            // earliest source wins. The blank instance 备注 is skipped, so the type's value fills
            // it. Workset is dropped, booleans show as 是/否, 高度 shows its display string and 标高
            // shows the level's name.
            var props = PropertyExtractor.Extract(e, doc);
            Assert.Equal(new[] { "名称", "类别", "类型", "族", "RevitUniqueId", "IfcGUID", "标记", "共用", "可见", "隐藏", "数量", "高度", "标高", "备注", "类型参数" },
                props.Keys);
            Assert.Equal(new[] { "柱1", "常规模型", "T型", "F族", e.UniqueId, IfcGuid.ToIfcStyleGuid(e.UniqueId), "M1", "实例值", "是", "否", "3", "3000 mm", "1F", "类型备注", "tp" },
                props.Values);

            // The six fixed keys plus 50 instance parameters pass the cap of 40. Only 34
            // parameters fit, p00 to p33, and the type's parameters are never reached.
            var big = doc.Add(new Element { Name = "大", Category = Models.Generic, TypeId = sym.Id });
            for (int i = 0; i < 50; i++) big.Parameters.Add(new Parameter("p" + i.ToString("00"), "v"));
            var capped = PropertyExtractor.Extract(big, doc);
            Assert.Equal(40, capped.Count);
            Assert.Equal("p33", capped.Keys.Last());
            Assert.False(capped.ContainsKey("类型参数"));
        }

        /// <summary>
        /// Names of every harvested element across the host and loaded links, sorted ordinally so
        /// assertions do not depend on harvest order.
        /// </summary>
        private static List<string> HarvestNames(Document doc, ExportOptions o) =>
            ExportUnitCollector.Collect(doc).Where(u => u.IsLoaded).SelectMany(u => new GeometryHarvester(
                    u.IsHost ? doc : ((RevitLinkInstance)doc.GetElement(u.LinkInstanceId)).GetLinkDocument(),
                    u.LinkTransform, o, u.IsHost ? o.ActiveViewId : ElementId.InvalidElementId).Harvest(null, null))
                .Select(g => g.Name).OrderBy(n => n, StringComparer.Ordinal).ToList();

        [Fact]
        public void SelectedLevels_MatchByTrimmedNameOrByElevationInHostCoordinates()
        {
            var doc = Models.Tower();
            List<string> Pick(string name, double elevation) => HarvestNames(doc, new ExportOptions
            {
                Scope = ModelExportScope.SelectedLevels,
                SelectedLevels = new List<ExportLevelSelection> { new ExportLevelSelection { Name = name, HostElevationFeet = elevation } }
            });
            // The padded name matches after trimming, and elevation 100 matches nothing, so only
            // the slab's level is picked.
            Assert.Equal(new[] { "Slab" }, Pick(" 2f ", 100));
            // A name that matches nothing still picks a level through its host elevation of 12.3
            // ft.
            Assert.Equal(new[] { "Slab" }, Pick("x", 12.3));
            // The link's level (-1 ft) sits at -0.5 ft once the link's +0.5 ft transform applies.
            Assert.Equal(new[] { "Ground", "Wall A", "Wall B" }, Pick("x", 0));
        }

        [Fact]
        public void Active3DView_LeavesOutHostAndLinkElementsOutsideTheSectionBox()
        {
            var doc = Models.Tower();
            // The first link whose document is loaded is used as the site model.
            var site = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
                .Select(l => l.GetLinkDocument()).First(d => d != null);
            var siteLevel = new FilteredElementCollector(site).OfClass(typeof(Level)).Cast<Level>().First();
            // An extra box far outside the section box, in the link, which must not be harvested.
            Models.Box(site, "Far", siteLevel, new XYZ(100, 100, -2), new XYZ(101, 101, -1), null);
            var view = (View3D)doc.ActiveView;
            // The bounds are local to the box's transform, so the harvester must apply that
            // transform before comparing host and link elements against them.
            view.SetSectionBox(new BoundingBoxXYZ
            {
                Min = new XYZ(-5, -5, 0.1), Max = new XYZ(35, 25, 12), Transform = Transform.CreateTranslation(new XYZ(0, 0, -1))
            });
            // As ExportWindow.OnExport builds the options.
            var box = view.GetSectionBox();
            var o = new ExportOptions
            {
                Scope = ModelExportScope.Active3DView, ActiveViewId = view.Id,
                ScopeBoxTransform = box.Transform, ScopeBoxMin = box.Min, ScopeBoxMax = box.Max
            };
            // Box spans z -0.9..11 ft: the slab (12..13) is out, the linked ground (-1.5..-0.5 after the link's lift) is in.
            Assert.Equal(new[] { "Ground", "Wall A", "Wall B" }, HarvestNames(doc, o));
        }

        [Fact]
        public void MaterialFallback_FacesWithoutMaterialTakeTheElementsMaterialOrDefault()
        {
            var doc = new Document("M.rvt");
            var level = doc.Add(new Level { Name = "1F" });
            var red = doc.Add(new Material { Name = "Red", Color = new Color(200, 0, 0) });
            var blue = doc.Add(new Material { Name = "Blue", Color = new Color(0, 0, 200), Transparency = 50 });
            var layer = doc.Add(new Material { Name = "Layer", Color = new Color(0, 150, 0) });
            // The type's compound structure has one layer, and that layer's material is the one an
            // element of this type falls back to.
            var wallType = doc.Add(new HostObjAttributes
            {
                Name = "墙 200", CompoundStructure = new CompoundStructure(new[] { new CompoundStructureLayer(0.5, layer.Id) })
            });
            // A walls category with a line colour, which gives weak colour to elements in it.
            var tinted = new Category(BuiltInCategory.OST_Walls, "墙") { LineColor = new Color(90, 0, 0) };
            Element Box(string name, Category cat)
            {
                var e = Models.Box(doc, name, level, XYZ.Zero, new XYZ(1, 1, 1), null);
                e.Category = cat;
                return e;
            }
            var byParam = Box("byParam", tinted);
            byParam.Parameters.Add(new Parameter("结构材质", blue.Id));
            // Only the first face gets its own material; the other faces have none and must fall
            // back.
            byParam.Geometry.OfType<Solid>().First().Faces.Cast<Face>().First().MaterialElementId = red.Id;
            Box("byType", Models.Generic).TypeId = wallType.Id;
            Box("none", Models.Generic);
            // No material anywhere but a tinted category: the part is named after the category and
            // takes its colour.
            Box("noneTinted", tinted);

            var got = new GeometryHarvester(doc, Transform.Identity, new ExportOptions()).Harvest(null, null).ToDictionary(g => g.Name);
            // One face keeps its own red; the other five fall back to the element's blue; the weak category colour does not override either.
            var parts = got["byParam"].Parts;
            // Parts split per material: the red face gives 4 vertices and the five blue faces give
            // 20. Blue's transparency of 50 becomes alpha 0.5, while red's 0 gives 1.
            Assert.Equal(new[] { ("Red", 4, red.Id.Value, Lin(200), 0f, 1f), ("Blue", 20, blue.Id.Value, 0f, Lin(200), 0.5f) },
                parts.Select(p => (p.MaterialName, p.Vertices.Count / 3, p.SourceMaterialId, p.R, p.B, p.A)));
            var t = got["byType"].Parts.Single();
            Assert.Equal(("Layer", Lin(150)), (t.MaterialName, t.G));
            var n = got["none"].Parts.Single();
            // With no material and no category colour, the part takes the grey 0.72 fallback with
            // source material id 0.
            Assert.Equal(("默认", 0.72f, 0.72f, 0L), (n.MaterialName, n.R, n.B, n.SourceMaterialId));
            var nt = got["noneTinted"].Parts.Single();
            Assert.Equal(("墙", Lin(90), 0f), (nt.MaterialName, nt.R, nt.G));
        }

        [Fact]
        public void MirroredLinkTransform_FlipsWindingSoTrianglesAndNormalsStayOutward()
        {
            var doc = new Document("W.rvt");
            var level = doc.Add(new Level { Name = "1F" });
            var red = doc.Add(new Material { Name = "Red", Color = new Color(200, 0, 0) });
            Models.Box(doc, "box", level, new XYZ(1, 1, 0), new XYZ(3, 4, 5), red);
            // A quarter cylinder (radius 1, axis Z, height 2), triangles counter-clockwise seen from outside.
            var pts = new List<XYZ>();
            var idx = new List<int>();
            for (int i = 0; i <= 4; i++)
            {
                // Steps of π/8 for i from 0 to 4 span a quarter turn, from 0 to 90 degrees.
                double th = Math.PI / 8 * i;
                pts.Add(new XYZ(Math.Cos(th), Math.Sin(th), 0));
                pts.Add(new XYZ(Math.Cos(th), Math.Sin(th), 2));
                // Each strip between columns i and i+1 gives two triangles over its bottom and top
                // points; the last column adds no strip.
                if (i < 4) idx.AddRange(new[] { 2 * i, 2 * i + 2, 2 * i + 3, 2 * i, 2 * i + 3, 2 * i + 1 });
            }
            var cyl = new CylindricalFace(XYZ.Zero, XYZ.BasisZ, XYZ.BasisX, XYZ.BasisY, new Mesh(pts, idx), red.Id);
            doc.Add(new Element { Name = "cyl", Category = Models.Generic, LevelId = level.Id, Geometry = new GeometryElement(new Solid(new[] { cyl })) });

            // Moves 10 ft along X and flips the X axis, a reflection that reverses triangle
            // winding unless the harvester flips it back.
            var mirror = Transform.CreateTranslation(new XYZ(10, 0, 0));
            mirror.BasisX = new XYZ(-1, 0, 0);
            foreach (var xf in new[] { Transform.Identity, mirror })
            {
                var got = new GeometryHarvester(doc, xf, new ExportOptions()).Harvest(null, null).ToDictionary(g => g.Name);
                var box = got["box"].Parts.Single();
                var v = box.Vertices;
                // The average of the box's vertices lies inside it, so it serves as the inside
                // point for every triangle.
                var centre = Enumerable.Range(0, v.Count / 3).Aggregate(Vector3.Zero, (sum, i) => sum + new Vector3(v[i * 3], v[i * 3 + 1], v[i * 3 + 2])) / (v.Count / 3);
                AssertOutward(box, p => centre);
                // Harvested coordinates are in metres, so the mirrored cylinder's axis sits at 10
                // × 0.3048 = 3.048 m, and the unmirrored one at 0.
                float axisX = (float)(xf.Origin.X * 0.3048);
                var c = got["cyl"].Parts.Single();
                Assert.NotEmpty(c.Normals);
                // The cylinder's inside point is on its axis at the same height as the point
                // tested.
                AssertOutward(c, p => new Vector3(axisX, 0, p.Z));
            }
        }

        /// <summary>
        /// A triangle faces outward when its right-hand normal (b−a)×(c−a) points away from the
        /// inside point, and every vertex normal must point away too.
        /// </summary>
        private static void AssertOutward(MeshPart part, Func<Vector3, Vector3> inside)
        {
            // Vertices are stored as a flat x, y, z float list.
            Vector3 P(int i) => new Vector3(part.Vertices[i * 3], part.Vertices[i * 3 + 1], part.Vertices[i * 3 + 2]);
            for (int t = 0; t < part.Indices.Count; t += 3)
            {
                Vector3 a = P(part.Indices[t]), b = P(part.Indices[t + 1]), c = P(part.Indices[t + 2]), mid = (a + b + c) / 3;
                Assert.True(Vector3.Dot(Vector3.Cross(b - a, c - a), mid - inside(mid)) > 0, "triangle " + t / 3 + " faces inward");
            }
            for (int i = 0; i < part.Normals.Count / 3; i++)
            {
                var n = new Vector3(part.Normals[i * 3], part.Normals[i * 3 + 1], part.Normals[i * 3 + 2]);
                Assert.True(Vector3.Dot(n, P(i) - inside(P(i))) > 0, "normal " + i + " points inward");
            }
        }
    }
}
