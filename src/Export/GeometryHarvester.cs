using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitLiteShare.Util;

namespace RevitLiteShare.Export
{
	public sealed class GeometryHarvester
	{
		private readonly Document _doc;

		private readonly ExportOptions _opts;

		private readonly Transform _unitTransform;

		private readonly ElementId _activeViewId;

		private ColorResolver _colorsLazy;

		private ResolvedColor _pendingOverride;

		private bool _overrideUsed;

		private Element _pendingElement;

		private bool _fallbackMaterialResolved;

		private ElementId _fallbackMaterialId = ElementId.InvalidElementId;

		private double _surfaceLiftFt;

		private static readonly PropertyInfo MeshNormalDistribution = typeof(Mesh).GetProperty("DistributionOfNormals");

		private static readonly MethodInfo MeshGetNormals = typeof(Mesh).GetMethod("GetNormals", Type.EmptyTypes);

		private Func<bool> _isCancelled;

		private readonly Dictionary<ElementId, ColorInfo> _materialCache = new Dictionary<ElementId, ColorInfo>();

		private readonly Dictionary<ElementId, LevelInfo> _levelCache = new Dictionary<ElementId, LevelInfo>();

		private ColorResolver Colors
		{
			get
			{
				// The resolver is created only on first use.
				object obj = _colorsLazy;
				if (obj == null)
				{
					ColorResolver colorResolver = new ColorResolver(_doc);
					_colorsLazy = colorResolver;
					obj = colorResolver;
				}
				return (ColorResolver)obj;
			}
		}

		public int RecoveredSiteSubRegions { get; private set; }

		public int MissingSiteSubRegions { get; private set; }

		public int SkippedImportedCad { get; private set; }

		public Dictionary<string, int> NoGeometryByCategory { get; } = new Dictionary<string, int>();


		private void NoteNoGeometry(Element e)
		{
			// Elements with no category share one bucket.
			string key = e.Category?.Name ?? "(无类别)";
			NoGeometryByCategory.TryGetValue(key, out var value);
			NoGeometryByCategory[key] = value + 1;
		}

		public int ColoredByOverride { get; private set; }

		public int ColoredByFallback { get; private set; }

		public GeometryHarvester(Document doc, Transform unitTransform, ExportOptions opts, ElementId activeViewId = null)
		{
			_doc = doc ?? throw new ArgumentNullException("doc");
			_opts = opts ?? new ExportOptions();
			_unitTransform = unitTransform ?? Transform.Identity;
			_activeViewId = activeViewId ?? ElementId.InvalidElementId;
		}

		public List<ElementGeometry> Harvest(Action<int, int> onProgress = null, Func<bool> isCancelled = null)
		{
			List<Element> list = CollectCandidates();
			List<ElementGeometry> list2 = new List<ElementGeometry>(list.Count);
			_isCancelled = isCancelled;
			Options options = new Options
			{
				ComputeReferences = false,
				IncludeNonVisibleObjects = false,
				DetailLevel = _opts.DetailLevel
			};
			for (int i = 0; i < list.Count; i++)
			{
				if (isCancelled != null && isCancelled())
				{
					break;
				}
				Element element = list[i];
				try
				{
					ElementGeometry elementGeometry = HarvestElement(element, options);
					// Elements that yield no mesh parts are left out of the result.
					if (elementGeometry != null && elementGeometry.Parts.Count > 0)
					{
						list2.Add(elementGeometry);
					}
				}
				catch (Exception ex)
				{
					NoteNoGeometry(element);
					// One failing element stops the whole export. It is counted as having no
					// geometry before the exception propagates.
					throw new InvalidOperationException($"构件 {element.Id}（{SafeName(element)}）几何提取失败，已停止本模型导出：{ex.Message}", ex);
				}
				// Progress is reported every 16 elements and always for the last one, so callers
				// see the final count.
				if (onProgress != null && (i % 16 == 0 || i == list.Count - 1))
				{
					onProgress(i + 1, list.Count);
				}
			}
			_isCancelled = null;
			return list2;
		}

		public List<XYZ> CollectCenters(Func<bool> isCancelled = null)
		{
			List<XYZ> list = new List<XYZ>();
			foreach (Element candidate in CollectCandidates())
			{
				if (isCancelled != null && isCancelled())
				{
					break;
				}
				XYZ xYZ = CenterOf(candidate);
				if (xYZ != null)
				{
					list.Add(xYZ);
				}
			}
			return list;
		}

		private XYZ CenterOf(Element e)
		{
			BoundingBoxXYZ boundingBoxXYZ;
			try
			{
				boundingBoxXYZ = e.get_BoundingBox(null);
			}
			catch
			{
				return null;
			}
			if (boundingBoxXYZ == null)
			{
				return null;
			}
			double num = double.MaxValue;
			double num2 = double.MaxValue;
			double num3 = double.MaxValue;
			double num4 = double.MinValue;
			double num5 = double.MinValue;
			double num6 = double.MinValue;
			bool result = false;
			foreach (XYZ item in Corners(boundingBoxXYZ))
			{
				// Each corner goes through the box's own transform, then the unit transform, so a
				// rotated box still gets correct axis-aligned extents. Corners with a NaN
				// coordinate are skipped; if all are skipped there is no centre.
				XYZ val = _unitTransform.OfPoint((boundingBoxXYZ.Transform != null) ? boundingBoxXYZ.Transform.OfPoint(item) : item);
				if (!double.IsNaN(val.X) && !double.IsNaN(val.Y) && !double.IsNaN(val.Z))
				{
					if (val.X < num)
					{
						num = val.X;
					}
					if (val.Y < num2)
					{
						num2 = val.Y;
					}
					if (val.Z < num3)
					{
						num3 = val.Z;
					}
					if (val.X > num4)
					{
						num4 = val.X;
					}
					if (val.Y > num5)
					{
						num5 = val.Y;
					}
					if (val.Z > num6)
					{
						num6 = val.Z;
					}
					result = true;
				}
			}
			if (!result)
			{
				return null;
			}
			return new XYZ((num + num4) / 2.0, (num2 + num5) / 2.0, (num3 + num6) / 2.0);
		}

		private static IEnumerable<XYZ> Corners(BoundingBoxXYZ bb)
		{
			XYZ lo = bb.Min;
			XYZ hi = bb.Max;
			yield return new XYZ(lo.X, lo.Y, lo.Z);
			yield return new XYZ(hi.X, lo.Y, lo.Z);
			yield return new XYZ(lo.X, hi.Y, lo.Z);
			yield return new XYZ(hi.X, hi.Y, lo.Z);
			yield return new XYZ(lo.X, lo.Y, hi.Z);
			yield return new XYZ(hi.X, lo.Y, hi.Z);
			yield return new XYZ(lo.X, hi.Y, hi.Z);
			yield return new XYZ(hi.X, hi.Y, hi.Z);
		}

		private List<Element> CollectCandidates()
		{
			List<Element> candidates = Enumerable.ToList(from e in ((_opts.Scope == ModelExportScope.Active3DView && IsValidElementId(_activeViewId)) ? new FilteredElementCollector(_doc, _activeViewId) : new FilteredElementCollector(_doc)).WhereElementIsNotElementType().WhereElementIsViewIndependent()
				where KeepCandidate(e)
				select e);
			// Sub-regions and subdivisions are appended before the scope filter so they pass the
			// same level or box test as everything else.
			AddHostedSiteSubRegions(candidates);
			AddToposolidSubdivisions(candidates);
			return Enumerable.ToList(from e in candidates
				where IsInsideExportScope(e)
				select e);
			bool KeepCandidate(Element e)
			{
				if (_opts.SkipImportedCad && e is ImportInstance)
				{
					// Counted every time candidates are collected, including by CollectCenters.
					SkippedImportedCad++;
					return false;
				}
				Category category = e.Category;
				return category != null && category.CategoryType == CategoryType.Model && GetCategoryIdValue(category) is not (-2000160L or -2003200L or -2003600L or -2001352L or -2001271L or -2001272L);
			}
		}

		private bool IsInsideExportScope(Element e)
		{
			if (_opts.Scope == ModelExportScope.SelectedLevels)
			{
				return IsOnSelectedLevel(e);
			}
			if (_opts.Scope == ModelExportScope.Active3DView)
			{
				return IntersectsScopeBox(e);
			}
			return true;
		}

		private bool IsOnSelectedLevel(Element e)
		{
			List<ExportLevelSelection> selectedLevels = _opts.SelectedLevels;
			// An empty level selection lets no element through.
			if (selectedLevels == null || selectedLevels.Count == 0)
			{
				return false;
			}
			LevelInfo levelInfo = ResolveLevel(e);
			if (string.IsNullOrWhiteSpace(levelInfo.Name))
			{
				return false;
			}
			// The level elevation is compared in unit-transformed space. A selection matches by
			// trimmed name, ignoring case, or by elevation within 0.5, e.g. 10.2 matches a
			// selection at 10.0.
			double num = _unitTransform.OfPoint(new XYZ(0.0, 0.0, levelInfo.ElevationFt)).Z;
			foreach (ExportLevelSelection item in selectedLevels)
			{
				if (item == null)
				{
					continue;
				}
				if (!string.IsNullOrWhiteSpace(item.Name) && string.Equals(item.Name!.Trim(), levelInfo.Name.Trim(), StringComparison.CurrentCultureIgnoreCase))
				{
					return true;
				}
				if (Math.Abs(item.HostElevationFeet - num) <= 0.5)
				{
					return true;
				}
			}
			return false;
		}

		private bool IntersectsScopeBox(Element e)
		{
			Transform scopeBoxTransform = _opts.ScopeBoxTransform;
			XYZ scopeBoxMin = _opts.ScopeBoxMin;
			XYZ scopeBoxMax = _opts.ScopeBoxMax;
			if (scopeBoxTransform == null || scopeBoxMin == null || scopeBoxMax == null)
			{
				// Missing box data, a missing bounding box or any failure keeps the element, so
				// scope filtering only ever removes elements it can test.
				return true;
			}
			BoundingBoxXYZ boundingBoxXYZ;
			try
			{
				boundingBoxXYZ = e.get_BoundingBox(null);
			}
			catch
			{
				return true;
			}
			if (boundingBoxXYZ == null)
			{
				return true;
			}
			try
			{
				Transform inverse = scopeBoxTransform.Inverse;
				double num = double.MaxValue;
				double num2 = double.MaxValue;
				double num3 = double.MaxValue;
				double num4 = double.MinValue;
				double num5 = double.MinValue;
				double num6 = double.MinValue;
				foreach (XYZ item in Corners(boundingBoxXYZ))
				{
					XYZ val = ((boundingBoxXYZ.Transform != null) ? boundingBoxXYZ.Transform.OfPoint(item) : item);
					XYZ val2 = _unitTransform.OfPoint(val);
					// Corners are taken into the scope box's local frame, and the overlap test
					// uses inclusive bounds, so an element just touching the box counts.
					XYZ val3 = inverse.OfPoint(val2);
					if (val3.X < num)
					{
						num = val3.X;
					}
					if (val3.Y < num2)
					{
						num2 = val3.Y;
					}
					if (val3.Z < num3)
					{
						num3 = val3.Z;
					}
					if (val3.X > num4)
					{
						num4 = val3.X;
					}
					if (val3.Y > num5)
					{
						num5 = val3.Y;
					}
					if (val3.Z > num6)
					{
						num6 = val3.Z;
					}
				}
				return num4 >= scopeBoxMin.X && num <= scopeBoxMax.X && num5 >= scopeBoxMin.Y && num2 <= scopeBoxMax.Y && num6 >= scopeBoxMin.Z && num3 <= scopeBoxMax.Z;
			}
			catch
			{
				return true;
			}
		}

		private void AddHostedSiteSubRegions(List<Element> candidates)
		{
			// With a view-based collector, sub-regions are not added from outside the view.
			if (_opts.Scope == ModelExportScope.Active3DView && IsValidElementId(_activeViewId))
			{
				return;
			}
			// Ids already collected are seeded so a sub-region is never added twice.
			HashSet<long> added = new HashSet<long>(Enumerable.Select(candidates, (Element e) => GetElementIdValue(e.Id)));
			try
			{
				List<TopographySurface> list = Enumerable.ToList(Enumerable.Cast<TopographySurface>(new FilteredElementCollector(_doc).OfClass(typeof(TopographySurface))));
				foreach (TopographySurface item in list)
				{
					bool isSiteSubRegion;
					try
					{
						isSiteSubRegion = item.IsSiteSubRegion;
					}
					catch
					{
						continue;
					}
					// Only host surfaces are scanned; a sub-region has no hosted sub-regions of
					// its own.
					if (isSiteSubRegion)
					{
						continue;
					}
					ICollection<ElementId> collection;
					try
					{
						collection = item.GetHostedSubRegionIds();
					}
					catch
					{
						continue;
					}
					if (collection == null)
					{
						continue;
					}
					foreach (ElementId item2 in collection)
					{
						if (IsValidElementId(item2) && added.Add(GetElementIdValue(item2)) && _doc.GetElement(item2) is TopographySurface item3)
						{
							candidates.Add(item3);
						}
					}
				}
			}
			catch
			{
			}
		}

		private void AddToposolidSubdivisions(List<Element> candidates)
		{
			if (_opts.Scope == ModelExportScope.Active3DView && IsValidElementId(_activeViewId))
			{
				return;
			}
			HashSet<long> added = new HashSet<long>(Enumerable.Select(candidates, (Element e) => GetElementIdValue(e.Id)));
			try
			{
				List<Toposolid> list = Enumerable.ToList(Enumerable.Cast<Toposolid>(new FilteredElementCollector(_doc).OfClass(typeof(Toposolid))));
				foreach (Toposolid item in list)
				{
					// Only top-level toposolids are scanned; subdivisions have a host id.
					if (IsValidElementId(item.HostTopoId))
					{
						continue;
					}
					ICollection<ElementId> collection;
					try
					{
						collection = item.GetSubDivisionIds();
					}
					catch
					{
						continue;
					}
					if (collection == null)
					{
						continue;
					}
					foreach (ElementId item2 in collection)
					{
						if (IsValidElementId(item2) && added.Add(GetElementIdValue(item2)) && _doc.GetElement(item2) is Toposolid item3)
						{
							candidates.Add(item3);
						}
					}
				}
			}
			catch
			{
			}
		}

		private ElementGeometry HarvestElement(Element e, Options geoOpts)
		{
			_pendingElement = e;
			_fallbackMaterialId = ElementId.InvalidElementId;
			_fallbackMaterialResolved = false;
			bool flag = IsLegacySiteSubRegion(e);
			// 0.016404… ft is 5 mm (×0.3048). It lifts a legacy sub-region above the host surface
			// it coincides with.
			_surfaceLiftFt = ((!flag) ? 0.0 : 0.016404199475065617);
			GeometryElement val;
			if (flag)
			{
				Options options = new Options
				{
					ComputeReferences = false,
					IncludeNonVisibleObjects = true,
					DetailLevel = geoOpts.DetailLevel
				};
				val = e.get_Geometry(options);
				if ((object)val == null)
				{
					val = e.get_Geometry(geoOpts);
				}
			}
			else
			{
				val = GetGeometryWithMechanicalFallback(e, geoOpts);
			}
			if ((object)val == null)
			{
				if (flag)
				{
					ElementGeometry elementGeometry = HarvestLegacySiteSubRegionFromHost((TopographySurface)e, geoOpts);
					if (elementGeometry != null)
					{
						RecoveredSiteSubRegions++;
						return elementGeometry;
					}
					MissingSiteSubRegions++;
				}
				NoteNoGeometry(e);
				return null;
			}
			_pendingOverride = Colors.Resolve(e);
			Dictionary<long, MeshPart> byMaterial = new Dictionary<long, MeshPart>();
			double val2 = StandardMepTessellationLod(e);
			// The larger of the user LOD and the category minimum wins; pipe and insulation get at
			// least 0.7 when rendering by default.
			double num = Math.Max(_opts.TessellationLod, val2);
			if (_opts.RenderByDefault)
			{
				string renderCategory = GetRenderCategory(e.Category);
				if (renderCategory == "pipe" || renderCategory == "insulation")
				{
					num = Math.Max(num, 0.7);
				}
			}
			// Reset here because GetOrCreatePart sets it whenever an override colours a part; it
			// decides which counter below is bumped, once per element.
			_overrideUsed = false;
			CollectGeometry(val, Transform.Identity, byMaterial, num);
			// A cancelled collection can leave parts half-filled; returning null discards them.
			if (_isCancelled != null && _isCancelled())
			{
				return null;
			}
			if (byMaterial.Count == 0)
			{
				if (flag)
				{
					ElementGeometry elementGeometry2 = HarvestLegacySiteSubRegionFromHost((TopographySurface)e, geoOpts);
					if (elementGeometry2 != null)
					{
						RecoveredSiteSubRegions++;
						return elementGeometry2;
					}
					MissingSiteSubRegions++;
				}
				NoteNoGeometry(e);
				return null;
			}
			if (_overrideUsed)
			{
				if (_pendingOverride.Strength == ColorStrength.Strong)
				{
					ColoredByOverride++;
				}
				else
				{
					ColoredByFallback++;
				}
			}
			LevelInfo levelInfo = ResolveLevel(e);
			ElementGeometry elementGeometry3 = new ElementGeometry
			{
				Guid = IfcGuid.FromElement(e),
				Name = SafeName(e),
				Category = e.Category?.Name,
				RenderCategory = GetRenderCategory(e.Category),
				LevelName = levelInfo.Name,
				LevelElevationM = levelInfo.ElevationM
			};
			elementGeometry3.Parts.AddRange(byMaterial.Values);
			if (elementGeometry3.RenderCategory == "fixture")
			{
				ReadFixtureAppearance(e, elementGeometry3);
			}
			if (_opts.IncludeProperties)
			{
				elementGeometry3.Properties = PropertyExtractor.Extract(e, _doc);
			}
			return elementGeometry3;
		}

		private double StandardMepTessellationLod(Element e)
		{
			if (_opts.Level != LightweightLevel.Medium || e?.Category == null)
			{
				return 0.0;
			}
			BuiltInCategory val;
			try
			{
				val = (BuiltInCategory)GetCategoryIdValue(e.Category);
			}
			catch
			{
				return 0.0;
			}
			return (long)val switch
			{
				-2008132L or -2008124L or -2008123L or -2008122L or -2008050L or -2008044L or -2008020L or -2008000L => 0.65, 
				-2008128L or -2008049L or -2008010L => 0.55, 
				-2008099L or -2008055L or -2008016L => 0.4, 
				_ => 0.0, 
			};
		}

		private static string GetRenderCategory(Category? category)
		{
			if (category == null)
			{
				return null;
			}
			BuiltInCategory val = (BuiltInCategory)GetCategoryIdValue(category);
			return (long)val switch
			{
				-2008132L or -2008128L or -2008050L or -2008049L or -2008044L => "pipe", 
				-2008124L or -2008123L or -2008122L => "insulation", 
				-2001120L => "fixture", 
				_ => null, 
			};
		}

		private void ReadFixtureAppearance(Element element, ElementGeometry result)
		{
			try
			{
				ElementType val = _doc.GetElement(element.GetTypeId()) as ElementType;
				string text = ((val != null) ? val.FamilyName : null) + " " + ((val != null) ? SafeName(val) : "") + " " + SafeName(element);
				result.RenderLampShape = RenderHints.LampShape(text);
				// The instance parameter is tried before the type. Values outside 2200–7500 K or
				// 20–100000 lm fall through; with no kelvin value, the name text is used.
				result.RenderKelvin = ReadFixtureNumber(element, val, (BuiltInParameter)(-1150107), 2200.0, 7500.0, kelvin: true) ?? RenderHints.KelvinFromName(text);
				result.RenderLumens = ReadFixtureNumber(element, val, (BuiltInParameter)(-1010503), 20.0, 100000.0, kelvin: false);
			}
			catch
			{
			}
		}

		private static int? ReadFixtureNumber(Element instance, ElementType type, BuiltInParameter id, double min, double max, bool kelvin)
		{
			foreach (Element item in new Element[2] { instance, type })
			{
				Parameter val2 = ((item != null) ? item.get_Parameter(id) : null);
				if (val2 == null || !val2.HasValue)
				{
					continue;
				}
				// Integer storage is accepted only for kelvin.
				if (val2.StorageType == StorageType.Integer && kelvin)
				{
					int num = val2.AsInteger();
					if ((double)num >= min && (double)num <= max)
					{
						return num;
					}
				}
				else
				{
					if (val2.StorageType != StorageType.Double)
					{
						continue;
					}
					try
					{
						double val3 = UnitUtils.ConvertFromInternalUnits(val2.AsDouble(), (!kelvin) ? UnitTypeId.Lumens : UnitTypeId.Kelvin);
						if (val3 >= min && val3 <= max)
						{
							return (int)Math.Round(val3);
						}
					}
					catch (ArgumentException)
					{
					}
				}
			}
			return null;
		}

		private static bool IsMechanicalEquipment(Element? e)
		{
			if (e?.Category == null)
			{
				return false;
			}
			try
			{
				return GetCategoryIdValue(e.Category) == -2001140;
			}
			catch
			{
				return false;
			}
		}

		private GeometryElement GetGeometryWithMechanicalFallback(Element e, Options primary)
		{
			GeometryElement val = null;
			try
			{
				val = e.get_Geometry(primary);
			}
			catch
			{
				if (!IsMechanicalEquipment(e))
				{
					throw;
				}
			}
			// Only mechanical equipment without usable geometry is retried at Medium, then Coarse
			// detail. Other categories return the primary result and rethrow its failure.
			if (!IsMechanicalEquipment(e) || HasRenderableGeometry(val))
			{
				return val;
			}
			ViewDetailLevel[] array = new ViewDetailLevel[2] { ViewDetailLevel.Medium, ViewDetailLevel.Coarse };
			foreach (ViewDetailLevel viewDetailLevel in array)
			{
				try
				{
					GeometryElement val2 = e.get_Geometry(new Options
					{
						ComputeReferences = false,
						IncludeNonVisibleObjects = false,
						DetailLevel = viewDetailLevel
					});
					if (HasRenderableGeometry(val2))
					{
						return val2;
					}
				}
				catch
				{
				}
			}
			return val;
		}

		private static bool HasRenderableGeometry(GeometryElement geo)
		{
			if ((object)geo == null)
			{
				return false;
			}
			foreach (GeometryObject current in geo)
			{
				if (current is Solid val)
				{
					if (val.Faces.Size > 0)
					{
						return true;
					}
				}
				else if (current is Mesh val2)
				{
					if (val2.NumTriangles > 0)
					{
						return true;
					}
				}
				else if (current is GeometryInstance val3)
				{
					try
					{
						if (HasRenderableGeometry(val3.GetInstanceGeometry()))
						{
							return true;
						}
					}
					catch
					{
					}
				}
			}
			return false;
		}

		private void CollectGeometry(GeometryElement geo, Transform xf, Dictionary<long, MeshPart> byMaterial, double lod)
		{
			foreach (GeometryObject current in geo)
			{
				if (current is Solid val)
				{
					if (val.Faces.Size != 0)
					{
						AppendSolid(val, xf, byMaterial, lod);
					}
					continue;
				}
				if (current is Mesh val2)
				{
					AppendMesh(val2, val2.MaterialElementId, xf, byMaterial, TextureProjection.XY);
					continue;
				}
				if (current is GeometryInstance val3)
				{
					try
					{
						GeometryElement instanceGeometry = val3.GetInstanceGeometry();
						if ((object)instanceGeometry != null)
						{
							// GetInstanceGeometry already returns geometry in the parent's
							// coordinates, so xf is passed on unchanged instead of being combined
							// with the instance transform.
							CollectGeometry(instanceGeometry, xf, byMaterial, lod);
						}
					}
					catch (Exception inner)
					{
						throw new InvalidOperationException("嵌套实例几何提取失败：" + inner.Message, inner);
					}
				}
			}
		}

		private void AppendSolid(Solid solid, Transform xf, Dictionary<long, MeshPart> byMaterial, double lod)
		{
			// Solids with any curved face or edge are raised to CurvedSolidLod; the LOD is never
			// lowered.
			if (lod < _opts.CurvedSolidLod && HasCurvedBoundary(solid))
			{
				lod = _opts.CurvedSolidLod;
			}
			foreach (Face item in solid.Faces)
			{
				if (_isCancelled != null && _isCancelled())
				{
					break;
				}
				Mesh mesh;
				try
				{
					mesh = item.Triangulate(lod);
				}
				catch (Exception inner)
				{
					// A triangulation failure is escalated and aborts the export through Harvest.
					throw new InvalidOperationException("构件表面三角化失败：" + inner.Message, inner);
				}
				if ((object)mesh != null && mesh.NumTriangles != 0)
				{
					AppendMesh(mesh, item.MaterialElementId, xf, byMaterial, TextureProjection.XY, item);
				}
			}
		}

		private static bool HasCurvedBoundary(Solid solid)
		{
			foreach (Face face in solid.Faces)
			{
				if (!(face is PlanarFace))
				{
					return true;
				}
			}
			foreach (Edge edge in solid.Edges)
			{
				using Curve val = edge.AsCurve();
				if ((object)val != null && !(val is Line))
				{
					return true;
				}
			}
			return false;
		}

		private static IList<XYZ> ReadNativeVertexNormals(Mesh mesh, int vertexCount)
		{
			// Members are looked up by name; when they do not exist the fields are null and no
			// native normals are used.
			if (MeshGetNormals == null || MeshNormalDistribution == null)
			{
				return null;
			}
			try
			{
				// Native normals are used only when stored per point and their count matches the
				// vertex count; anything else returns null so the caller falls back.
				if (!string.Equals(MeshNormalDistribution.GetValue(mesh)?.ToString(), "AtEachPoint", StringComparison.Ordinal))
				{
					return null;
				}
				IList<XYZ> obj = MeshGetNormals.Invoke(mesh, null) as IList<XYZ>;
				if (obj == null || obj.Count != vertexCount)
				{
					return null;
				}
				return obj;
			}
			catch
			{
				return null;
			}
		}

		private void AppendMesh(Mesh mesh, ElementId materialId, Transform xf, Dictionary<long, MeshPart> byMaterial, TextureProjection projection, Face projectionFace = null)
		{
			MeshPart orCreatePart = GetOrCreatePart(materialId, byMaterial);
			TextureProjection textureProjection = ((orCreatePart.Texture != null && (object)projectionFace != null) ? ProjectionFor(projectionFace, xf) : projection);
			int count = orCreatePart.Vertices.Count / 3;
			IList<XYZ> vertices = mesh.Vertices;
			int count2 = vertices.Count;
			int numTriangles = mesh.NumTriangles;
			int num = orCreatePart.Vertices.Count + count2 * 3;
			if (orCreatePart.Vertices.Capacity < num)
			{
				orCreatePart.Vertices.Capacity = Math.Max(num, Math.Max(4, orCreatePart.Vertices.Capacity * 2));
			}
			int num2 = orCreatePart.Indices.Count + numTriangles * 3;
			if (orCreatePart.Indices.Capacity < num2)
			{
				orCreatePart.Indices.Capacity = Math.Max(num2, Math.Max(4, orCreatePart.Indices.Capacity * 2));
			}
			if (orCreatePart.Texture != null)
			{
				int num3 = orCreatePart.TexCoords.Count + count2 * 2;
				if (orCreatePart.TexCoords.Capacity < num3)
				{
					orCreatePart.TexCoords.Capacity = Math.Max(num3, Math.Max(4, orCreatePart.TexCoords.Capacity * 2));
				}
			}
			XYZ offsetOrZero = _opts.OriginOffset ?? XYZ.Zero;
			Transform element;
			try
			{
				element = ((xf == null || xf.IsIdentity) ? _unitTransform : _unitTransform.Multiply(xf));
			}
			catch
			{
				element = _unitTransform;
			}
			XYZ basisX = element.BasisX;
			XYZ basisY = element.BasisY;
			XYZ basisZ = element.BasisZ;
			XYZ origin = element.Origin;
			bool flag = (object)projectionFace != null && !(projectionFace is PlanarFace);
			CylinderField cylinderField = CircularCylinder(projectionFace);
			// Native mesh normals are only read when no analytic cylinder normal exists and the
			// face is curved or unknown; planar faces get none unless the part already has
			// normals.
			IList<XYZ> list = ((cylinderField == null && (flag || (object)projectionFace == null)) ? ReadNativeVertexNormals(mesh, count2) : null);
			bool flag2 = flag || list != null;
			SurfaceNormals.Transform transform = null;
			if (flag2)
			{
				transform = new SurfaceNormals.Transform(basisX.X, basisX.Y, basisX.Z, basisY.X, basisY.Y, basisY.Z, basisZ.X, basisZ.Y, basisZ.Z);
				// When a part first receives normals after earlier meshes added none, zeros are
				// back-filled so Normals always holds three floats per vertex already in Vertices.
				while (orCreatePart.Normals.Count < count * 3)
				{
					orCreatePart.Normals.Add(0f);
				}
			}
			// Once a part carries normals, every later mesh must add one per vertex (zeros if none
			// is known) to keep the arrays aligned.
			bool flag3 = flag2 || orCreatePart.Normals.Count > 0;
			if (flag3 && orCreatePart.Normals.Capacity < num)
			{
				orCreatePart.Normals.Capacity = Math.Max(num, Math.Max(4, orCreatePart.Normals.Capacity * 2));
			}
			double num4 = 0.0;
			double num5 = 0.0;
			double num6 = 0.0;
			if (_surfaceLiftFt > 0.0)
			{
				// The lift is turned into a vector, not a point, so only the rotation and scale of
				// the unit transform apply, never its translation.
				XYZ val = _unitTransform.OfVector(new XYZ(0.0, 0.0, _surfaceLiftFt));
				num4 = val.X;
				num5 = val.Y;
				num6 = val.Z;
			}
			for (int i = 0; i < count2; i++)
			{
				// The cancel flag is polled every 256 vertices. Returning here can leave the part
				// partly filled, so HarvestElement discards the whole element after a cancel.
				if ((i & 0xFF) == 0 && _isCancelled != null && _isCancelled())
				{
					return;
				}
				XYZ val2 = vertices[i];
				double num7 = origin.X + basisX.X * val2.X + basisY.X * val2.Y + basisZ.X * val2.Z + num4;
				double num8 = origin.Y + basisX.Y * val2.X + basisY.Y * val2.Y + basisZ.Y * val2.Z + num5;
				double num9 = origin.Z + basisX.Z * val2.X + basisY.Z * val2.Y + basisZ.Z * val2.Z + num6;
				if (orCreatePart.Texture != null)
				{
					// Texture coordinates use the position before the origin offset is subtracted,
					// so textures stay fixed to the model rather than to the export origin.
					AppendTextureCoordinate(orCreatePart, new XYZ(num7, num8, num9), textureProjection);
				}
				// The origin offset is in feet and subtracted first; the result is converted to
				// metres, e.g. 10 ft past the offset gives 3.048.
				orCreatePart.Vertices.Add((float)((num7 - offsetOrZero.X) * 0.3048));
				orCreatePart.Vertices.Add((float)((num8 - offsetOrZero.Y) * 0.3048));
				orCreatePart.Vertices.Add((float)((num9 - offsetOrZero.Z) * 0.3048));
				if (!flag3)
				{
					continue;
				}
				double num10 = 0.0;
				double num11 = 0.0;
				double num12 = 0.0;
				if (cylinderField != null)
				{
					SurfaceNormals.Cylinder(val2.X, val2.Y, val2.Z, cylinderField.Origin.X, cylinderField.Origin.Y, cylinderField.Origin.Z, cylinderField.Axis.X, cylinderField.Axis.Y, cylinderField.Axis.Z, cylinderField.Sign, out num10, out num11, out num12);
				}
				else if (flag2)
				{
					XYZ val3 = ((list != null) ? list[i] : null);
					if (!UsableNormal(val3) && flag)
					{
						val3 = ProjectedFaceNormal(projectionFace, val2);
					}
					if (UsableNormal(val3))
					{
						num10 = val3.X;
						num11 = val3.Y;
						num12 = val3.Z;
					}
				}
				// An all-zero normal marks "no normal" and is written as is; only real normals go
				// through the basis rotation.
				if (num10 * num10 + num11 * num11 + num12 * num12 > 1E-20)
				{
					transform.Apply(ref num10, ref num11, ref num12);
				}
				orCreatePart.Normals.Add((float)num10);
				orCreatePart.Normals.Add((float)num11);
				orCreatePart.Normals.Add((float)num12);
			}
			// A mirroring transform (negative determinant of the basis) would turn triangles
			// inside out, so indices 1 and 2 are swapped to keep the original winding after
			// transformation.
			bool flag4 = basisX.CrossProduct(basisY).DotProduct(basisZ) < 0.0;
			for (int j = 0; j < numTriangles; j++)
			{
				MeshTriangle triangle = mesh.get_Triangle(j);
				orCreatePart.Indices.Add(count + (int)triangle.get_Index(0));
				if (flag4)
				{
					orCreatePart.Indices.Add(count + (int)triangle.get_Index(2));
					orCreatePart.Indices.Add(count + (int)triangle.get_Index(1));
				}
				else
				{
					orCreatePart.Indices.Add(count + (int)triangle.get_Index(1));
					orCreatePart.Indices.Add(count + (int)triangle.get_Index(2));
				}
			}
		}

		private static bool UsableNormal(XYZ? n)
		{
			if (n == null)
			{
				return false;
			}
			double num = n!.X * n!.X + n.Y * n.Y + n.Z * n.Z;
			if (num > 1E-20)
			{
				return !double.IsInfinity(num);
			}
			return false;
		}

		private static XYZ ProjectedFaceNormal(Face? face, XYZ point)
		{
			try
			{
				using IntersectionResult intersectionResult = face!.Project(point);
				return (intersectionResult?.UVPoint != null) ? face!.ComputeNormal(intersectionResult!.UVPoint) : null;
			}
			catch
			{
				return null;
			}
		}

		private static CylinderField CircularCylinder(Face? face)
		{
			CylindricalFace val = face as CylindricalFace;
			if (val == null)
			{
				return null;
			}
			try
			{
				XYZ val2 = val.get_Radius(0);
				XYZ val3 = val.get_Radius(1);
				double length = val2.GetLength();
				XYZ val4 = val.Axis.Normalize();
				if (length < 1E-09)
				{
					return null;
				}
				// Accepted only as a circular cylinder: both radius vectors equal in length,
				// orthogonal and perpendicular to the axis, each within a relative 1e-7. For a 2
				// ft radius the lengths may differ by at most 2e-7 ft.
				if (Math.Abs(length - val3.GetLength()) > length * 1E-07)
				{
					return null;
				}
				if (Math.Abs(val2.DotProduct(val3)) > length * length * 1E-07)
				{
					return null;
				}
				if (Math.Abs(val2.DotProduct(val4)) > length * 1E-07)
				{
					return null;
				}
				BoundingBoxUV boundingBox = val.GetBoundingBox();
				UV val5 = new UV((boundingBox.Min.U + boundingBox.Max.U) * 0.5, (boundingBox.Min.V + boundingBox.Max.V) * 0.5);
				XYZ val6 = val.Evaluate(val5);
				XYZ val7 = val.ComputeNormal(val5);
				// The radial vector at the UV midpoint, compared with the face normal, gives +1
				// when the normal points away from the axis and -1 when it points toward it.
				XYZ val8 = val6 - val.Origin;
				val8 -= val4 * val8.DotProduct(val4);
				return new CylinderField
				{
					Origin = val.Origin,
					Axis = val4,
					Sign = ((val8.DotProduct(val7) >= 0.0) ? 1 : (-1))
				};
			}
			catch
			{
				return null;
			}
		}

		private MeshPart GetOrCreatePart(ElementId materialId, Dictionary<long, MeshPart> byMaterial)
		{
			if (!IsValidElementId(materialId) && !_fallbackMaterialResolved)
			{
				_fallbackMaterialId = ResolveElementMaterial(_pendingElement);
				_fallbackMaterialResolved = true;
			}
			// Faces without a material fall back to the element's material, resolved once per
			// element; if that is invalid too, they share the part keyed -1.
			ElementId val = (IsValidElementId(materialId) ? materialId : _fallbackMaterialId);
			long elementIdValue = GetElementIdValue(val);
			if (byMaterial.TryGetValue(elementIdValue, out var value))
			{
				return value;
			}
			ColorInfo colorInfo = ResolveColor(val);
			ResolvedColor pendingOverride = _pendingOverride;
			// A strong override always wins; a weak one only when the material has no colour of
			// its own. Alpha and texture always come from the material.
			bool flag = pendingOverride.Strength == ColorStrength.Strong || (pendingOverride.Strength == ColorStrength.Weak && !colorInfo.HasColor);
			if (flag)
			{
				_overrideUsed = true;
			}
			MeshPart part = ((!flag) ? new MeshPart
			{
				R = colorInfo.R,
				G = colorInfo.G,
				B = colorInfo.B,
				A = colorInfo.A,
				MaterialName = colorInfo.Name,
				AppearanceMaterialName = colorInfo.Name,
				Texture = colorInfo.Texture
			} : new MeshPart
			{
				R = pendingOverride.R,
				G = pendingOverride.G,
				B = pendingOverride.B,
				A = colorInfo.A,
				MaterialName = pendingOverride.Name ?? colorInfo.Name,
				AppearanceMaterialName = colorInfo.Name,
				Texture = colorInfo.Texture
			});
			// Only a positive id that resolved to an actual Material is recorded as the source
			// material.
			if (elementIdValue > 0 && colorInfo.HasSourceMaterial)
			{
				part.SourceMaterialId = elementIdValue;
			}
			byMaterial[elementIdValue] = part;
			return part;
		}

		private static bool IsValidElementId(ElementId? id)
		{
			if (id != null)
			{
				return id != ElementId.InvalidElementId;
			}
			return false;
		}

		private bool IsLegacySiteSubRegion(Element e)
		{
			try
			{
				TopographySurface val = e as TopographySurface;
				return val != null && val.IsSiteSubRegion;
			}
			catch
			{
				return false;
			}
		}

		private ElementGeometry HarvestLegacySiteSubRegionFromHost(TopographySurface subRegion, Options geoOpts)
		{
			try
			{
				SiteSubRegion val = subRegion?.AsSiteSubRegion();
				if (val == null || !val.IsValidObject)
				{
					return null;
				}
				TopographySurface val2 = _doc.GetElement(val.HostId) as TopographySurface;
				if (val2 == null)
				{
					return null;
				}
				List<List<XYZ>> list = TessellateBoundary(val.GetBoundary());
				if (list.Count == 0)
				{
					return null;
				}
				Options options = new Options
				{
					ComputeReferences = false,
					IncludeNonVisibleObjects = true,
					DetailLevel = geoOpts.DetailLevel
				};
				GeometryElement val3 = ((Element)val2).get_Geometry(options) ?? ((Element)val2).get_Geometry(geoOpts);
				if ((object)val3 == null)
				{
					return null;
				}
				_pendingElement = subRegion;
				_pendingOverride = Colors.Resolve(subRegion);
				_overrideUsed = false;
				// Marked resolved before GetOrCreatePart could run, so the sub-region's own
				// material is not replaced by a later lazy lookup.
				_fallbackMaterialResolved = true;
				_fallbackMaterialId = ResolveElementMaterial(subRegion);
				ElementId fallbackMaterialId = _fallbackMaterialId;
				MeshPart meshPart = CreateMaterialPart(fallbackMaterialId);
				List<XYZ[]> list2 = new List<XYZ[]>();
				CollectTerrainTriangles(val3, list2, _opts.TessellationLod);
				foreach (XYZ[] item in list2)
				{
					// A host triangle belongs to the region when its centroid lies inside the
					// boundary loops, so triangles straddling the edge are kept or dropped whole.
					XYZ val4 = new XYZ((item[0].X + item[1].X + item[2].X) / 3.0, (item[0].Y + item[1].Y + item[2].Y) / 3.0, (item[0].Z + item[1].Z + item[2].Z) / 3.0);
					if (PointInRegion(val4, list))
					{
						AppendTerrainTriangle(meshPart, item);
					}
				}
				// If the region is smaller than the host triangles no centroid falls inside; any
				// triangle overlapping the boundary is taken instead.
				if (meshPart.Indices.Count == 0)
				{
					foreach (XYZ[] item2 in list2)
					{
						if (TriangleTouchesRegion(item2, list))
						{
							AppendTerrainTriangle(meshPart, item2);
						}
					}
				}
				if (meshPart.Indices.Count == 0)
				{
					return null;
				}
				if (_overrideUsed)
				{
					if (_pendingOverride.Strength == ColorStrength.Strong)
					{
						ColoredByOverride++;
					}
					else
					{
						ColoredByFallback++;
					}
				}
				LevelInfo levelInfo = ResolveLevel(subRegion);
				ElementGeometry elementGeometry = new ElementGeometry
				{
					Guid = IfcGuid.FromElement(subRegion),
					Name = SafeName(subRegion),
					Category = ((Element)subRegion).Category?.Name,
					LevelName = levelInfo.Name,
					LevelElevationM = levelInfo.ElevationM
				};
				elementGeometry.Parts.Add(meshPart);
				if (_opts.IncludeProperties)
				{
					elementGeometry.Properties = PropertyExtractor.Extract(subRegion, _doc);
				}
				return elementGeometry;
			}
			catch
			{
				return null;
			}
		}

		private MeshPart CreateMaterialPart(ElementId materialId)
		{
			ColorInfo colorInfo = ResolveColor(materialId);
			ResolvedColor pendingOverride = _pendingOverride;
			bool flag = pendingOverride.Strength == ColorStrength.Strong || (pendingOverride.Strength == ColorStrength.Weak && !colorInfo.HasColor);
			if (flag)
			{
				_overrideUsed = true;
			}
			MeshPart meshPart = ((!flag) ? new MeshPart
			{
				R = colorInfo.R,
				G = colorInfo.G,
				B = colorInfo.B,
				A = colorInfo.A,
				MaterialName = colorInfo.Name,
				AppearanceMaterialName = colorInfo.Name,
				Texture = colorInfo.Texture
			} : new MeshPart
			{
				R = pendingOverride.R,
				G = pendingOverride.G,
				B = pendingOverride.B,
				A = colorInfo.A,
				MaterialName = pendingOverride.Name ?? colorInfo.Name,
				AppearanceMaterialName = colorInfo.Name,
				Texture = colorInfo.Texture
			});
			if (colorInfo.HasSourceMaterial)
			{
				// Clamped so an invalid id never yields a negative source id.
				meshPart.SourceMaterialId = Math.Max(0L, GetElementIdValue(materialId));
			}
			return meshPart;
		}

		private void CollectTerrainTriangles(GeometryElement geo, List<XYZ[]> output, double lod)
		{
			foreach (GeometryObject current in geo)
			{
				if (current is Mesh mesh)
				{
					AppendMeshTriangles(mesh, output);
					continue;
				}
				if (current is Solid val)
				{
					foreach (Face current2 in val.Faces)
					{
						Mesh val2;
						try
						{
							// Unlike AppendSolid, a face that fails to triangulate here is
							// skipped.
							val2 = current2.Triangulate(lod);
						}
						catch
						{
							continue;
						}
						if ((object)val2 != null)
						{
							AppendMeshTriangles(val2, output);
						}
					}
					continue;
				}
				if (current is GeometryInstance val3)
				{
					GeometryElement instanceGeometry = val3.GetInstanceGeometry();
					if ((object)instanceGeometry != null)
					{
						CollectTerrainTriangles(instanceGeometry, output, lod);
					}
				}
			}
		}

		private static void AppendMeshTriangles(Mesh mesh, List<XYZ[]> output)
		{
			for (int i = 0; i < mesh.NumTriangles; i++)
			{
				MeshTriangle val;
				try
				{
					val = mesh.get_Triangle(i);
				}
				catch
				{
					continue;
				}
				XYZ val2 = val.get_Vertex(0);
				XYZ val3 = val.get_Vertex(1);
				XYZ val4 = val.get_Vertex(2);
				// The Z of the cross product is twice the triangle's signed XY area; near-vertical
				// or degenerate triangles are dropped because the XY containment tests cannot
				// place them.
				if (!(Math.Abs((val3 - val2).CrossProduct(val4 - val2).Z) < 1E-10))
				{
					output.Add(new XYZ[3] { val2, val3, val4 });
				}
			}
		}

		private void AppendTerrainTriangle(MeshPart part, XYZ[] tri)
		{
			int count = part.Vertices.Count / 3;
			XYZ offsetOrZero = _opts.OriginOffset ?? XYZ.Zero;
			for (int i = 0; i < 3; i++)
			{
				XYZ val = tri[i];
				// The lift is added in model space before the unit transform. Each triangle gets
				// three new vertices, with no sharing and no normals.
				if (_surfaceLiftFt > 0.0)
				{
					val = new XYZ(val.X, val.Y, val.Z + _surfaceLiftFt);
				}
				XYZ val2 = _unitTransform.OfPoint(val);
				if (part.Texture != null)
				{
					AppendTextureCoordinate(part, val2, TextureProjection.XY);
				}
				part.Vertices.Add((float)((val2.X - offsetOrZero.X) * 0.3048));
				part.Vertices.Add((float)((val2.Y - offsetOrZero.Y) * 0.3048));
				part.Vertices.Add((float)((val2.Z - offsetOrZero.Z) * 0.3048));
			}
			part.Indices.Add(count);
			part.Indices.Add(count + 1);
			part.Indices.Add(count + 2);
		}

		private static List<List<XYZ>> TessellateBoundary(IList<CurveLoop> curveLoops)
		{
			List<List<XYZ>> list = new List<List<XYZ>>();
			if (curveLoops == null)
			{
				return list;
			}
			foreach (CurveLoop curveLoop in curveLoops)
			{
				List<XYZ> list2 = new List<XYZ>();
				foreach (Curve item in curveLoop)
				{
					IList<XYZ> list3;
					try
					{
						list3 = item.Tessellate();
					}
					catch
					{
						continue;
					}
					foreach (XYZ item2 in list3)
					{
						// Consecutive points equal in XY are merged, and a closing duplicate is
						// removed below. Loops with fewer than three points are dropped.
						if (list2.Count == 0 || !SameXY(list2[list2.Count - 1], item2))
						{
							list2.Add(item2);
						}
					}
				}
				if (list2.Count <= 2)
				{
					continue;
				}
				if (SameXY(list2[0], list2[list2.Count - 1]))
				{
					list2.RemoveAt(list2.Count - 1);
				}
				if (list2.Count > 2)
				{
					list.Add(list2);
				}
			}
			return list;
		}

		private static bool SameXY(XYZ a, XYZ b)
		{
			// Z is ignored; points within 1e-8 ft in X and Y are the same.
			return Math.Abs(a.X - b.X) < 1E-08 && Math.Abs(a.Y - b.Y) < 1E-08;
		}

		private static bool PointInRegion(XYZ p, List<List<XYZ>> loops)
		{
			bool flag = false;
			// Even-odd across all loops: a point inside an outer loop and also inside a hole
			// toggles twice and counts as outside.
			foreach (List<XYZ> loop in loops)
			{
				if (PointInPolygon(p, loop))
				{
					flag = !flag;
				}
			}
			return flag;
		}

		private static bool PointInPolygon(XYZ p, List<XYZ> polygon)
		{
			bool result = false;
			int i = 0;
			int index = polygon.Count - 1;
			for (; i < polygon.Count; i++)
			{
				XYZ val = polygon[i];
				XYZ val2 = polygon[index];
				// The half-open test on Y means the division only runs when the two Y values
				// differ, so a horizontal edge never divides by zero.
				if (val.Y > p.Y != val2.Y > p.Y && p.X < (val2.X - val.X) * (p.Y - val.Y) / (val2.Y - val.Y) + val.X)
				{
					result = !result;
				}
				index = i;
			}
			return result;
		}

		private static bool TriangleTouchesRegion(XYZ[] tri, List<List<XYZ>> loops)
		{
			if (PointInRegion(tri[0], loops) || PointInRegion(tri[1], loops) || PointInRegion(tri[2], loops))
			{
				return true;
			}
			foreach (List<XYZ> loop in loops)
			{
				foreach (XYZ item in loop)
				{
					if (PointInTriangleXY(item, tri[0], tri[1], tri[2]))
					{
						return true;
					}
				}
			}
			return false;
		}

		private static bool PointInTriangleXY(XYZ p, XYZ a, XYZ b, XYZ c)
		{
			double num = SignXY(p, a, b);
			double num2 = SignXY(p, b, c);
			double num3 = SignXY(p, c, a);
			// A point on an edge counts as inside, and either triangle orientation works.
			bool flag = num < 0.0 || num2 < 0.0 || num3 < 0.0;
			bool flag2 = num > 0.0 || num2 > 0.0 || num3 > 0.0;
			return !(flag && flag2);
		}

		private static double SignXY(XYZ p1, XYZ p2, XYZ p3)
		{
			return (p1.X - p3.X) * (p2.Y - p3.Y) - (p2.X - p3.X) * (p1.Y - p3.Y);
		}

		private ElementId ResolveElementMaterial(Element? e)
		{
			if (e == null)
			{
				return ElementId.InvalidElementId;
			}
			ElementId val;
			try
			{
				// Sources in order: the subdivision parameter for hosted toposolids, the material
				// parameter, any parameter that references a Material, the element's materials,
				// the type's materials, then the first compound layer with a material. A failing
				// step just moves on.
				Toposolid val2 = e as Toposolid;
				if (val2 != null && IsValidElementId(val2.HostTopoId))
				{
					ElementId val3 = e.get_Parameter((BuiltInParameter)(-1155267))?.AsElementId();
					if (IsValidElementId(val3))
					{
						return val3;
					}
				}
			}
			catch
			{
			}
			try
			{
				ElementId val4 = e.get_Parameter((BuiltInParameter)(-1002107))?.AsElementId();
				if (IsValidElementId(val4))
				{
					return val4;
				}
			}
			catch
			{
			}
			try
			{
				foreach (Parameter item in e.Parameters)
				{
					if (item != null && item.StorageType == StorageType.ElementId && item.HasValue)
					{
						ElementId val5 = item.AsElementId();
						if (IsValidElementId(val5) && _doc.GetElement(val5) is Material)
						{
							return val5;
						}
					}
				}
			}
			catch
			{
			}
			try
			{
				ICollection<ElementId> materialIds = e.GetMaterialIds(false);
				val = ((materialIds == null) ? null : Enumerable.FirstOrDefault(materialIds, IsValidElementId));
				if (IsValidElementId(val))
				{
					return val;
				}
			}
			catch
			{
			}
			try
			{
				Element val6 = _doc.GetElement(e.GetTypeId());
				ICollection<ElementId> typeMaterialIds = val6?.GetMaterialIds(false);
				val = ((typeMaterialIds == null) ? null : Enumerable.FirstOrDefault(typeMaterialIds, IsValidElementId));
				if (IsValidElementId(val))
				{
					return val;
				}
				IList<CompoundStructureLayer> obj = (val6 as HostObjAttributes)?.GetCompoundStructure()?.GetLayers();
				CompoundStructureLayer val7;
				if (obj == null)
				{
					val7 = null;
				}
				else
				{
					val7 = Enumerable.FirstOrDefault(obj, (CompoundStructureLayer x) => IsValidElementId(x.MaterialId));
				}
				CompoundStructureLayer val8 = val7;
				if (val8 != null && IsValidElementId(val8.MaterialId))
				{
					return val8.MaterialId;
				}
			}
			catch
			{
			}
			return ElementId.InvalidElementId;
		}

		private TextureProjection ProjectionFor(Face face, Transform localTransform = null)
		{
			try
			{
				BoundingBoxUV boundingBox = face.GetBoundingBox();
				UV val = new UV((boundingBox.Min.U + boundingBox.Max.U) * 0.5, (boundingBox.Min.V + boundingBox.Max.V) * 0.5);
				return ProjectionFor(face.ComputeNormal(val), localTransform);
			}
			catch
			{
				return TextureProjection.XY;
			}
		}

		private TextureProjection ProjectionFor(XYZ normal, Transform localTransform = null)
		{
			try
			{
				XYZ val = normal;
				if (localTransform != null && !localTransform.IsIdentity)
				{
					val = localTransform.OfVector(val);
				}
				val = _unitTransform.OfVector(val);
				double num = Math.Abs(val.X);
				double num2 = Math.Abs(val.Y);
				double num3 = Math.Abs(val.Z);
				// The dominant axis of the normal picks the plane, with ties going to XY, then XZ.
				// For example (0.6, 0.8, 0) gives XZ.
				if (num3 >= num && num3 >= num2)
				{
					return TextureProjection.XY;
				}
				if (num2 >= num)
				{
					return TextureProjection.XZ;
				}
				return TextureProjection.YZ;
			}
			catch
			{
				return TextureProjection.XY;
			}
		}

		private static void AppendTextureCoordinate(MeshPart part, XYZ p, TextureProjection projection)
		{
			MaterialTexture texture = part.Texture;
			double num = p.X * 0.3048;
			double num2 = p.Y * 0.3048;
			double num3 = p.Z * 0.3048;
			double num4;
			double num5;
			switch (projection)
			{
			case TextureProjection.XZ:
				num4 = num;
				num5 = num3;
				break;
			case TextureProjection.YZ:
				num4 = num2;
				num5 = num3;
				break;
			default:
				num4 = num;
				num5 = num2;
				break;
			}
			// Coordinates in metres are divided by the texture scale, floored at 1 mm, then offset
			// and rotated. For example 10 ft = 3.048 m at a 2 m scale gives 1.524 plus the offset.
			num4 = num4 / Math.Max(0.001, texture.ScaleXM) + texture.OffsetX;
			num5 = num5 / Math.Max(0.001, texture.ScaleYM) + texture.OffsetY;
			if (Math.Abs(texture.AngleRadians) > 1E-08)
			{
				double num6 = Math.Cos(texture.AngleRadians);
				double num7 = Math.Sin(texture.AngleRadians);
				double num8 = num4 * num6 - num5 * num7;
				double num9 = num4 * num7 + num5 * num6;
				num4 = num8;
				num5 = num9;
			}
			part.TexCoords.Add((float)num4);
			// V is negated.
			part.TexCoords.Add((float)(0.0 - num5));
		}

		private static ColorInfo DefaultColor()
		{
			return new ColorInfo
			{
				R = 0.72f,
				G = 0.72f,
				B = 0.72f,
				A = 1f,
				Name = "默认",
				HasColor = false
			};
		}

		private ColorInfo ResolveColor(ElementId materialId)
		{
			if (materialId == null || materialId == ElementId.InvalidElementId)
			{
				return DefaultColor();
			}
			if (_materialCache.TryGetValue(materialId, out var value))
			{
				return value;
			}
			ColorInfo result = DefaultColor();
			if (_doc.GetElement(materialId) is Material val)
			{
				result.HasSourceMaterial = true;
				Color color = val.Color;
				if (color != null && color.IsValid)
				{
					result.R = ColorResolver.SrgbToLinear(color.Red / 255f);
					result.G = ColorResolver.SrgbToLinear(color.Green / 255f);
					result.B = ColorResolver.SrgbToLinear(color.Blue / 255f);
					result.HasColor = true;
				}
				// Transparency 0–100 maps to alpha 1–0, floored at 0.08: 50 gives 0.5 and 100
				// gives 0.08. Appearance opacity can only lower it further.
				result.A = Math.Max(0.08f, Math.Min(1f, 1f - (float)val.Transparency / 100f));
				result.Name = ((Element)val).Name;
				MaterialAppearanceInfo materialAppearanceInfo = MaterialAppearanceReader.Read(_doc, val);
				if (materialAppearanceInfo != null)
				{
					if (materialAppearanceInfo.HasColor)
					{
						result.R = materialAppearanceInfo.R;
						result.G = materialAppearanceInfo.G;
						result.B = materialAppearanceInfo.B;
						result.HasColor = true;
					}
					if (materialAppearanceInfo.Opacity.HasValue)
					{
						result.A = Math.Max(0.08f, Math.Min(result.A, materialAppearanceInfo.Opacity.Value));
					}
					result.Texture = materialAppearanceInfo.Texture;
				}
			}
			// Cached per id, including ids that are not materials, which keep the default.
			_materialCache[materialId] = result;
			return result;
		}

		private LevelInfo ResolveLevel(Element e)
		{
			ElementId val = e.LevelId;
			if (val == null || val == ElementId.InvalidElementId)
			{
				// When LevelId is unset, level-like parameters are tried in order.
				val = GetParamElementId(e, (BuiltInParameter)(-1001352)) ?? GetParamElementId(e, (BuiltInParameter)(-1002062)) ?? GetParamElementId(e, (BuiltInParameter)(-1001383)) ?? ElementId.InvalidElementId;
			}
			if (val == ElementId.InvalidElementId)
			{
				return new LevelInfo
				{
					Name = null
				};
			}
			if (_levelCache.TryGetValue(val, out var value))
			{
				return value;
			}
			LevelInfo result = new LevelInfo
			{
				Name = null
			};
			if (_doc.GetElement(val) is Level val2)
			{
				result.Name = ((Element)val2).Name;
				result.ElevationFt = val2.Elevation;
				result.ElevationM = val2.Elevation * 0.3048;
			}
			// Ids that are not levels are cached too, with a null name.
			_levelCache[val] = result;
			return result;
		}

		private static ElementId GetParamElementId(Element e, BuiltInParameter bip)
		{
			try
			{
				Parameter val = e.get_Parameter(bip);
				if (val != null && val.StorageType == StorageType.ElementId)
				{
					ElementId val2 = val.AsElementId();
					if (val2 != ElementId.InvalidElementId)
					{
						return val2;
					}
				}
			}
			catch
			{
			}
			return null;
		}

		private static string SafeName(Element e)
		{
			try
			{
				return e.Name;
			}
			catch
			{
				return null;
			}
		}

		internal static long GetElementIdValue(ElementId? id)
		{
			if (id != null)
			{
				return id.Value;
			}
			// A null id maps to -1, the same value as an invalid id.
			return -1L;
		}

		internal static long GetCategoryIdValue(Autodesk.Revit.DB.Category c)
		{
			return GetElementIdValue(c.Id);
		}

		private sealed class CylinderField
		{
			public XYZ Origin;

			public XYZ Axis;

			/// <summary>
			/// +1 when the face normal points away from the axis, -1 when it points toward it.
			/// </summary>
			public double Sign;
		}

		private struct ColorInfo
		{
			public float R;

			public float G;

			public float B;

			public float A;

			public string Name;

			public bool HasColor;

			public bool HasSourceMaterial;

			public MaterialTexture Texture;
		}

		private struct LevelInfo
		{
			public string Name;

			public double ElevationFt;

			public double ElevationM;
		}

		private enum TextureProjection
		{
			XY,
			XZ,
			YZ
		}
	}
}
