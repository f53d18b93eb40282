/*
 * Builds a ModelData record from an open SolidWorks part or assembly in two passes that callers
 * run separately. ExtractQuick walks the feature tree, lists an assembly's components as features,
 * and fills in the box, counts, material, mass, cut lists, configurations and properties; it also
 * builds a text signature that is hashed with SHA-256 into ModelHash. ExtractBRepEnrichment runs
 * later on the same model and data and replaces four lists with analysed cylindrical, conical and
 * planar faces and circular edges. Both passes gather solid bodies as PlacedBody values, so
 * component geometry is carried into assembly coordinates by one shared transform. Geometry is
 * read in metres and stored in millimetres through the small vector helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DrariLia.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Core
{
    /// <summary>
    /// Reads the model the drawing is made from into ModelData: features, box,
    /// faces and edges, material, mass, properties and its hash.
    /// Lengths are in mm, areas in mm², mass in kg; positions are model coordinates
    /// (assembly coordinates for the faces of an assembly's components).
    /// </summary>
    public class FeatureExtractor
    {
        // Tree entries every document carries; they say nothing about the part.
        private static readonly HashSet<string> PlumbingTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "OriginProfileFeature", "MateGroup", "DetailCabinet", "SolidBodyFolder", "SurfaceBodyFolder",
            "MaterialFolder", "HistoryFolder", "SensorFolder", "DocsFolder", "CommentsFolder",
            "FavoriteFolder", "SelectionSetFolder", "EqnFolder", "CutListFolder",
        };

        /// <summary>
        /// The running SolidWorks application; it is stored here but not read by any method below.
        /// </summary>
        private readonly ISldWorks _swApp;

        public FeatureExtractor(ISldWorks swApp)
        {
            _swApp = swApp;
        }

        /// <summary>
        /// The cheap pass: identity, feature tree, box, counts, material, mass,
        /// properties, configurations and the model hash. Faces are only counted.
        /// </summary>
        public ModelData ExtractQuick(IModelDoc2 model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            bool isAssembly = model.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY;
            var data = new ModelData
            {
                ModelName = System.IO.Path.GetFileNameWithoutExtension(model.GetTitle() ?? ""),
                FilePath = model.GetPathName(),
                DocType = isAssembly ? "assembly" : "part",
            };

            // The hash text starts with the document kind, so a part and an assembly with
            // otherwise identical content hash differently.
            var hash = new StringBuilder(data.DocType).Append('\n');
            var cutLists = new List<IFeature>();
            // Walks only the top level of the tree; nested cut-list folders are reached through
            // CollectCutLists when a solid-body folder is met.
            for (var feature = model.FirstFeature() as IFeature; feature != null; feature = feature.GetNextFeature() as IFeature)
            {
                string type = feature.GetTypeName2() ?? "";
                // Cut-list and body folders are checked before the plumbing filter below, because
                // both names are in PlumbingTypes and would otherwise be skipped.
                if (type == "CutListFolder") cutLists.Add(feature);
                if (type == "SolidBodyFolder") CollectCutLists(feature, cutLists);
                if (type == "WeldMemberFeat" || type == "WeldmentFeature") data.IsWeldment = true;
                if (type == "SheetMetal") data.IsSheetMetal = true;
                if (PlumbingTypes.Contains(type)) continue;

                // The Id counts features already added, so the first kept feature gets F1 and the
                // third gets F3, whatever plumbing entries sit between them.
                data.Features.Add(Definition(feature.GetDefinition(), type, new FeatureData
                {
                    Id = "F" + (data.Features.Count + 1),
                    Name = feature.Name,
                    Type = type,
                    Suppressed = feature.IsSuppressed(),
                }));
                // Only the type and suppression state go into the hash, not the feature name, so
                // renaming a feature leaves ModelHash unchanged.
                hash.Append(type).Append(feature.IsSuppressed() ? " suppressed" : "").Append('\n');
            }

            var bodies = new List<PlacedBody>();
            if (isAssembly)
            {
                // Adds the components after the features of the assembly's own tree, so their C
                // ids follow the F ids in data.Features; the hash builder is passed so component
                // lines land before the face lines.
                ReadComponents((IAssemblyDoc)model, data, bodies, hash);
                data.BoundingBox = Box(((IAssemblyDoc)model).GetBox(0) as double[]);
            }
            else
            {
                var part = (IPartDoc)model;
                foreach (var body in (part.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[]) ?? new object[0])
                {
                    bodies.Add(new PlacedBody { Body = (IBody2)body });
                }
                // Material and mass are read here only for parts; for assemblies ReadComponents
                // sums them from the component documents.
                data.BoundingBox = Box(part.GetPartBox(true) as double[]);
                data.Material = part.GetMaterialPropertyName2("", out _) ?? "";
                data.Mass = MassOf(model);
            }

            // In an assembly, bodies of suppressed components were never collected, so they add
            // nothing to the body, face or edge counts.
            data.BodyCount = bodies.Count;
            foreach (var placed in bodies)
            {
                var faces = (placed.Body.GetFaces() as object[]) ?? new object[0];
                data.FaceCount += faces.Length;
                // Edges are only counted here; their geometry is read in the B-Rep pass.
                data.EdgeCount += ((placed.Body.GetEdges() as object[]) ?? new object[0]).Length;
                // Sorted, so the hash does not depend on the order faces come back in.
                foreach (var line in faces.Select(f => FaceSignature((IFace2)f, placed)).OrderBy(s => s, StringComparer.Ordinal))
                {
                    hash.Append(line).Append('\n');
                }
            }
            // The hash is built from document kind, feature types, component lines and face
            // signatures, in that order; changing that order or any format string changes every
            // stored hash.
            data.ModelHash = Sha256(hash.ToString());

            foreach (var cutList in cutLists)
            {
                // Empty folders return null and are dropped, so CutListItems can be shorter than
                // the number of folders found.
                var item = CutListItem(cutList);
                if (item != null) data.CutListItems.Add(item);
            }

            // Configuration names come back as an object array and are turned into strings; a null
            // result gives an empty list.
            data.Configurations = ((model.GetConfigurationNames() as object[]) ?? new object[0]).Select(c => c.ToString()).ToList();
            data.ActiveConfiguration = (model.GetActiveConfiguration() as IConfiguration)?.Name;
            // File-level properties are read first and the active configuration's second, so a
            // configuration value overwrites a file value that has the same name.
            ReadProperties(model, "", data.CustomProperties);
            if (!string.IsNullOrEmpty(data.ActiveConfiguration))
            {
                ReadProperties(model, data.ActiveConfiguration, data.CustomProperties);
            }
            return data;
        }

        /// <summary>
        /// The B-Rep pass: cylindrical, conical and planar faces and circular edges,
        /// filled into the data in place.
        /// </summary>
        public void ExtractBRepEnrichment(IModelDoc2 model, ModelData data)
        {
            // Expects data from an earlier ExtractQuick on the same model, because the lists below
            // are added to that object in place.
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (data == null) throw new ArgumentNullException(nameof(data));

            var bodies = new List<PlacedBody>();
            if (model.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                // Passes null for data and hash, so components are only turned into placed bodies;
                // features, mass and material stay as the quick pass left them.
                ReadComponents((IAssemblyDoc)model, null, bodies, null);
            }
            else
            {
                foreach (var body in ((model as IPartDoc)?.GetBodies2((int)swBodyType_e.swSolidBody, true) as object[]) ?? new object[0])
                {
                    bodies.Add(new PlacedBody { Body = (IBody2)body });
                }
            }

            // The lists are replaced rather than cleared, so running this pass twice does not
            // double the entries.
            data.CylindricalFaces = new List<CylindricalFaceData>();
            data.ConicalFaces = new List<ConicalFaceData>();
            data.PlanarFaces = new List<PlanarFaceData>();
            data.CircularEdges = new List<CircularEdgeData>();
            foreach (var placed in bodies)
            {
                foreach (IFace2 face in (placed.Body.GetFaces() as object[]) ?? new object[0])
                {
                    var surface = face.GetSurface() as ISurface;
                    if (surface == null) continue;
                    // The parent name carries the component prefix, so in an assembly a face of
                    // component Bracket-1 built by Boss-Extrude1 reads Bracket-1/Boss-Extrude1; in
                    // a part the prefix is empty.
                    string parent = placed.Prefix + ((face.GetFeature() as IFeature)?.Name ?? "");
                    if (surface.IsCylinder())
                    {
                        // The index is the list's length plus one, so numbering runs across all
                        // bodies: a second body's first cylinder after five earlier ones gets 6.
                        data.CylindricalFaces.Add(Cylinder(face, (double[])surface.CylinderParams, placed, parent, data.CylindricalFaces.Count + 1));
                    }
                    else if (surface.IsCone())
                    {
                        data.ConicalFaces.Add(Cone(face, (double[])surface.ConeParams, placed, parent, data.ConicalFaces.Count + 1));
                    }
                    else if (surface.IsPlane())
                    {
                        data.PlanarFaces.Add(Plane(face, (double[])surface.PlaneParams, placed, parent, data.PlanarFaces.Count + 1));
                    }
                }

                foreach (IEdge edge in (placed.Body.GetEdges() as object[]) ?? new object[0])
                {
                    var curve = edge.GetCurve() as ICurve;
                    // Lines, splines and other curves are skipped; only circles and arcs become
                    // CircularEdgeData.
                    if (curve == null || !curve.IsCircle()) continue;
                    data.CircularEdges.Add(CircularEdge(edge, (double[])curve.CircleParams, placed, data.CircularEdges.Count + 1));
                }
            }
        }

        // ---- assemblies

        /// <summary>
        /// Components of an assembly: listed as features (with data), their bodies placed
        /// in assembly space, their material, mass and definition added to the hash.
        /// </summary>
        private static void ReadComponents(IAssemblyDoc assembly, ModelData data, List<PlacedBody> bodies, StringBuilder hash)
        {
            // Material names collected across components, without duplicates and in first-seen
            // order.
            var materials = new List<string>();
            foreach (IComponent2 component in (assembly.GetComponents(true) as object[]) ?? new object[0])
            {
                // The component's placement as a 16-value array; it stays null when Transform2 is
                // missing, and PlacedBody then leaves positions unchanged.
                double[] transform = component.Transform2?.ArrayData as double[];
                bool suppressed = component.IsSuppressed();
                if (data != null)
                {
                    // When data is not null, hash must not be null either, since it is appended to
                    // just below.
                    data.Features.Add(new FeatureData
                    {
                        Id = "C" + (data.Features.Count(f => f.Type == "Component") + 1),
                        Name = component.Name2,
                        Type = "Component",
                        Suppressed = suppressed,
                        Position = transform == null ? null : new Point3D(Mm(transform[9]), Mm(transform[10]), Mm(transform[11])),
                        Parameters = { ["path"] = component.GetPathName() },
                    });
                    // Each component line holds its file name, suppression and all transform
                    // values to six decimals, so moving a component changes the hash.
                    hash.Append("component ").Append(System.IO.Path.GetFileName(component.GetPathName() ?? ""))
                        .Append(suppressed ? " suppressed " : " ")
                        .Append(string.Join(" ", (transform ?? new double[0]).Select(v => v.ToString("F6", CultureInfo.InvariantCulture))))
                        .Append('\n');
                }
                // Suppressed components are still listed and hashed above, but they add no bodies,
                // mass or material.
                if (suppressed) continue;

                foreach (var body in (component.GetBodies3((int)swBodyType_e.swSolidBody, out _) as object[]) ?? new object[0])
                {
                    bodies.Add(new PlacedBody { Body = (IBody2)body, Transform = transform, Prefix = component.Name2 + "/" });
                }
                var partDoc = component.GetModelDoc2() as IModelDoc2;
                if (data != null && partDoc != null)
                {
                    // Mass is added once per component instance, so three instances of one part
                    // add its mass three times; a component whose document comes back null adds
                    // nothing.
                    data.Mass += MassOf(partDoc);
                    string material = (partDoc as IPartDoc)?.GetMaterialPropertyName2("", out _);
                    if (!string.IsNullOrEmpty(material) && !materials.Contains(material)) materials.Add(material);
                }
            }
            // With no materials found this gives an empty string; two different materials give a
            // value such as Steel, Aluminium.
            if (data != null) data.Material = string.Join(", ", materials);
        }

        // ---- pieces of the quick pass

        private static double MassOf(IModelDoc2 model)
        {
            // A null mass-property object gives 0 rather than an error.
            return model.Extension.CreateMassProperty()?.Mass ?? 0;
        }

        /// <summary>
        /// What a feature's definition adds: a hole's or a cut's kind, a pattern's
        /// instance count, a chamfer's distance (mm).
        /// </summary>
        private static FeatureData Definition(object definition, string type, FeatureData feature)
        {
            // A null definition, or one of any other kind, matches no case and leaves the feature
            // as it was built.
            switch (definition)
            {
                case IWizardHoleFeatureData2 hole:
                    // Counterbore, countersink and tapped holes are named by hole type; other
                    // wizard holes fall back to their end condition, which can be null.
                    feature.SubType = hole.Type == (int)swWzdGeneralHoleTypes_e.swWzdCounterBore ? "counterbore"
                        : hole.Type == (int)swWzdGeneralHoleTypes_e.swWzdCounterSink ? "countersink"
                        : hole.Type == (int)swWzdGeneralHoleTypes_e.swWzdTap ? "threaded"
                        : EndCondition(hole.EndCondition);
                    break;
                // The type check keeps boss extrusions, which share this definition interface,
                // from getting a subtype.
                case IExtrudeFeatureData2 cut when type == "Cut":
                    feature.SubType = EndCondition(cut.GetEndCondition(true));
                    break;
                case ILinearPatternFeatureData linear:
                    // Instances in the two directions are multiplied: 3 in the first and 2 in the
                    // second give 6.
                    feature.InstanceCount = linear.D1TotalInstances * linear.D2TotalInstances;
                    break;
                case ICircularPatternFeatureData circular:
                    feature.InstanceCount = circular.TotalInstances;
                    break;
                case IChamferFeatureData2 chamfer:
                    // Only the first edge distance is read and is converted from metres to mm.
                    feature.Parameters["distance"] = Mm(chamfer.GetEdgeChamferDistance(0));
                    break;
            }
            return feature;
        }

        /// <summary>
        /// Maps the two end conditions that are named here and gives null for every other value.
        /// </summary>
        private static string EndCondition(int endCondition) =>
            endCondition == (int)swEndConditions_e.swEndCondThroughAll ? "through_all"
            : endCondition == (int)swEndConditions_e.swEndCondBlind ? "blind" : null;

        private static BoundingBoxData Box(double[] box)
        {
            // Returns null for a missing or short array, so BoundingBox can be null.
            if (box == null || box.Length < 6) return null;
            // Min and max are taken per axis, so corner order does not matter: [0.1, 0, 0, 0,
            // 0.05, 0.02] gives min (0, 0, 0) and max (100, 50, 20) mm, so Width is 100.
            var min = new Point3D(Mm(Math.Min(box[0], box[3])), Mm(Math.Min(box[1], box[4])), Mm(Math.Min(box[2], box[5])));
            var max = new Point3D(Mm(Math.Max(box[0], box[3])), Mm(Math.Max(box[1], box[4])), Mm(Math.Max(box[2], box[5])));
            return new BoundingBoxData
            {
                Min = min,
                Max = max,
                Width = max.X - min.X,
                Height = max.Y - min.Y,
                Depth = max.Z - min.Z,
            };
        }

        private static void ReadProperties(IModelDoc2 model, string configuration, Dictionary<string, string> into)
        {
            // An empty configuration name selects the file-level properties; a null manager gives
            // no names.
            var manager = model.Extension.get_CustomPropertyManager(configuration);
            foreach (var name in (manager?.GetNames() as object[]) ?? new object[0])
            {
                manager.Get5(name.ToString(), false, out string value, out string resolved, out _);
                // The resolved value is preferred over the raw text, with an empty string when
                // both are null.
                into[name.ToString()] = resolved ?? value ?? "";
            }
        }

        /// <summary>Cut-list folders anywhere below a folder in the tree.</summary>
        private static void CollectCutLists(IFeature parent, List<IFeature> into)
        {
            // Recurses through every level below parent, so cut-list folders nested inside other
            // sub-features are found too.
            for (var sub = parent.GetFirstSubFeature() as IFeature; sub != null; sub = sub.GetNextSubFeature() as IFeature)
            {
                if (sub.GetTypeName2() == "CutListFolder") into.Add(sub);
                CollectCutLists(sub, into);
            }
        }

        /// <summary>A weldment's cut-list folder: its name, how many bodies it holds and their joint box.</summary>
        private static CutListItemData CutListItem(IFeature feature)
        {
            var folderBodies = ((feature.GetSpecificFeature2() as IBodyFolder)?.GetBodies() as object[]) ?? new object[0];
            // An empty folder returns null, so the caller leaves it out.
            if (folderBodies.Length == 0) return null;
            // Bodies without a usable box are still counted in Quantity but do not widen the joint
            // box.
            var boxes = folderBodies.Select(b => ((IBody2)b).GetBodyBox() as double[]).Where(b => b != null && b.Length >= 6).ToList();
            var item = new CutListItemData { Name = feature.Name, Quantity = folderBodies.Length };
            if (boxes.Count > 0)
            {
                // The joint box is the per-axis minimum and maximum over all body boxes, passed to
                // Box in the same six-value layout.
                item.BoundingBox = Box(new[]
                {
                    boxes.Min(b => Math.Min(b[0], b[3])), boxes.Min(b => Math.Min(b[1], b[4])), boxes.Min(b => Math.Min(b[2], b[5])),
                    boxes.Max(b => Math.Max(b[0], b[3])), boxes.Max(b => Math.Max(b[1], b[4])), boxes.Max(b => Math.Max(b[2], b[5])),
                });
                // The three sizes are sorted largest first, so a box 20 by 100 by 50 mm reads 100
                // x 50 x 20.
                var sizes = new[] { item.BoundingBox.Width, item.BoundingBox.Height, item.BoundingBox.Depth }.OrderByDescending(v => v);
                item.BoundingSize = string.Join(" x ", sizes.Select(v => v.ToString("0.##", CultureInfo.InvariantCulture)));
            }
            return item;
        }

        /// <summary>
        /// What one face contributes to the model hash: its surface kind, placed
        /// parameters (to the micrometre) and area.
        /// </summary>
        private static string FaceSignature(IFace2 face, PlacedBody placed)
        {
            var surface = face.GetSurface() as ISurface;
            double[] values = new double[0];
            string kind = "other";
            // Plane parameters are a normal at 0 to 2 and a point at 3 to 5; cylinder and cone
            // parameters are a point at 0 to 2 and an axis at 3 to 5, with the radius at 6 and for
            // cones a further value at 7.
            if (surface != null && surface.IsPlane())
            {
                var p = (double[])surface.PlaneParams;
                kind = "plane";
                values = placed.Vector(p, 0).Concat(placed.Point(p, 3)).ToArray();
            }
            else if (surface != null && surface.IsCylinder())
            {
                var c = (double[])surface.CylinderParams;
                kind = "cylinder";
                values = placed.Point(c, 0).Concat(placed.Vector(c, 3)).Concat(new[] { c[6] }).ToArray();
            }
            else if (surface != null && surface.IsCone())
            {
                var c = (double[])surface.ConeParams;
                kind = "cone";
                values = placed.Point(c, 0).Concat(placed.Vector(c, 3)).Concat(new[] { c[6], c[7] }).ToArray();
            }
            // Every value is multiplied by 1000 and printed to three decimals; the area is first
            // multiplied by 1000, so m² become mm²: 0.0004 m² prints as 400.000.
            return kind + (face.FaceInSurfaceSense() ? " " : " reversed ")
                + string.Join(" ", values.Concat(new[] { face.GetArea() * 1000 }).Select(v => (v * 1000).ToString("F3", CultureInfo.InvariantCulture)));
        }

        private static string Sha256(string text)
        {
            // The digest is written as lowercase hexadecimal, 64 characters long.
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        // ---- pieces of the B-Rep pass

        private static CylindricalFaceData Cylinder(IFace2 face, double[] c, PlacedBody placed, string parent, int index)
        {
            // Axis origin and direction are brought into model space before the axial range is
            // measured, so all positions share one frame.
            double[] origin = placed.Point(c, 0);
            double[] axis = Unit(placed.Vector(c, 3));
            // The surface radius is in metres: 0.005 gives a diameter of 10 mm.
            double diameter = Mm(2 * c[6]);
            // From and to are the positions along the axis, in metres, where the face starts and
            // ends.
            AxialRange(face, origin, axis, placed, out double from, out double to, out double sweep);
            // With edge centres at 0.01 and 0.03 m along the axis, Length is 20 mm and AxisOrigin
            // moves 10 mm along the axis from the surface origin.
            return new CylindricalFaceData
            {
                Diameter = diameter,
                Length = Mm(to - from),
                SweptAngleDeg = sweep,
                AxisOrigin = ToPoint(Add(origin, Scale(axis, from))),
                AxisDirection = new Vector3D(axis[0], axis[1], axis[2]),
                // A cylinder's surface normal points away from its axis; a face that runs
                // against its surface faces the axis, so the material is around it: a hole.
                IsInternal = !face.FaceInSurfaceSense(),
                ParentFeatureName = parent,
                EntityId = "cyl_dia" + diameter.ToString("0.###", CultureInfo.InvariantCulture) + "_" + index,
            };
        }

        private static ConicalFaceData Cone(IFace2 face, double[] c, PlacedBody placed, string parent, int index)
        {
            double[] origin = placed.Point(c, 0);
            double[] axis = Unit(placed.Vector(c, 3));
            AxialRange(face, origin, axis, placed, out double from, out double to, out _);
            // The diameters come from the face's circular edges, not from the surface, so a
            // truncated cone reports its real end sizes.
            var radii = ((face.GetEdges() as object[]) ?? new object[0])
                .Select(e => ((IEdge)e).GetCurve() as ICurve)
                .Where(curve => curve != null && curve.IsCircle())
                .Select(curve => ((double[])curve.CircleParams)[6])
                .ToList();
            // With no circular edges, the surface radius stands in for both ends, so MaxDiameter
            // equals MinDiameter.
            if (radii.Count == 0) radii.Add(c[6]);
            return new ConicalFaceData
            {
                MaxDiameter = Mm(2 * radii.Max()),
                MinDiameter = Mm(2 * radii.Min()),
                IncludedAngleDeg = 2 * c[7] * 180 / Math.PI,
                Depth = Mm(to - from),
                AxisOrigin = ToPoint(Add(origin, Scale(axis, from))),
                AxisDirection = new Vector3D(axis[0], axis[1], axis[2]),
                IsInternal = !face.FaceInSurfaceSense(),
                ParentFeatureName = parent,
                EntityId = "cone_dia" + Mm(2 * radii.Max()).ToString("0.###", CultureInfo.InvariantCulture) + "_" + index,
            };
        }

        private static PlanarFaceData Plane(IFace2 face, double[] p, PlacedBody placed, string parent, int index)
        {
            double[] normal = Unit(placed.Vector(p, 0));
            // Flipping the normal for a reversed face makes it match the face's own orientation
            // rather than the surface's.
            if (!face.FaceInSurfaceSense()) normal = Scale(normal, -1);
            double[] origin = placed.Point(p, 3);
            return new PlanarFaceData
            {
                Normal = new Vector3D(normal[0], normal[1], normal[2]),
                Origin = ToPoint(origin),
                DistanceFromOrigin = Math.Abs(Mm(Dot(origin, normal))),
                Area = face.GetArea() * 1e6,
                ParentFeatureName = parent,
                EntityId = "plane_" + index,
            };
        }

        private static CircularEdgeData CircularEdge(IEdge edge, double[] c, PlacedBody placed, int index)
        {
            double[] center = placed.Point(c, 0);
            double[] axis = Unit(placed.Vector(c, 3));
            double diameter = Mm(2 * c[6]);
            var faces = ((edge.GetTwoAdjacentFaces2() as object[]) ?? new object[0]).Cast<IFace2>().ToList();
            // A cylindrical neighbour is preferred as the edge's owner, so a hole's rim is
            // credited to the feature of the hole wall rather than to the flat face next to it.
            var owner = faces.FirstOrDefault(f => (f.GetSurface() as ISurface)?.IsCylinder() == true) ?? faces.FirstOrDefault();
            string parent = (owner?.GetFeature() as IFeature)?.Name;
            return new CircularEdgeData
            {
                Diameter = diameter,
                Center = ToPoint(center),
                Normal = new Vector3D(axis[0], axis[1], axis[2]),
                SweepDeg = Sweep(edge, center, axis, placed),
                ParentFeatureName = parent == null ? null : placed.Prefix + parent,
                EntityId = "edge_dia" + diameter.ToString("0.###", CultureInfo.InvariantCulture) + "_" + index,
            };
        }

        /// <summary>
        /// How far a face of revolution reaches along its axis (metres from the axis
        /// origin), from the centres of its circular edges and the ends of its other
        /// edges; and the widest sweep of its circular edges.
        /// </summary>
        private static void AxialRange(IFace2 face, double[] origin, double[] axis, PlacedBody placed, out double from, out double to, out double sweep)
        {
            // Starting from the extreme values makes the first point found set both ends.
            from = double.MaxValue;
            to = double.MinValue;
            sweep = 0;
            foreach (IEdge edge in (face.GetEdges() as object[]) ?? new object[0])
            {
                var curve = edge.GetCurve() as ICurve;
                var points = new List<double[]>();
                if (curve != null && curve.IsCircle())
                {
                    double[] center = placed.Point((double[])curve.CircleParams, 0);
                    points.Add(center);
                    // Sweep is always above 0 and at most 360, so sweep stays 0 only when the face
                    // has no circular edge.
                    sweep = Math.Max(sweep, Sweep(edge, center, axis, placed));
                }
                else
                {
                    // Missing vertices are dropped by OfType, so an edge without them adds no
                    // points.
                    points.AddRange(new[] { edge.GetStartVertex(), edge.GetEndVertex() }
                        .OfType<IVertex>().Select(v => placed.Point((double[])v.GetPoint(), 0)));
                }
                foreach (var p in points)
                {
                    // The point's signed distance along the unit axis from the origin, in metres.
                    double t = Dot(Sub(p, origin), axis);
                    from = Math.Min(from, t);
                    to = Math.Max(to, t);
                }
            }
            // No points were found, so both ends are set to zero and the length becomes 0.
            if (from > to)
            {
                from = to = 0;
            }
            if (sweep == 0) sweep = 360;
        }

        /// <summary>Degrees a circular edge turns about its axis: 360 when it is closed.</summary>
        private static double Sweep(IEdge edge, double[] center, double[] axis, PlacedBody placed)
        {
            var start = edge.GetStartVertex() as IVertex;
            var end = edge.GetEndVertex() as IVertex;
            // An edge without both vertices is treated as a full circle.
            if (start == null || end == null) return 360;
            double[] a = Sub(placed.Point((double[])start.GetPoint(), 0), center);
            double[] b = Sub(placed.Point((double[])end.GetPoint(), 0), center);
            // Start and end within 1e-9 m of each other mean a closed circle.
            if (Math.Sqrt(Dot(Sub(a, b), Sub(a, b))) < 1e-9) return 360;
            // Atan2 of the sine along the axis and the cosine gives the signed angle from start to
            // end: a quarter turn one way gives 90, the other way -90.
            double angle = Math.Atan2(Dot(axis, Cross(a, b)), Dot(a, b)) * 180 / Math.PI;
            // Negative and zero angles are moved up by 360, so -90 becomes 270 and the result lies
            // in (0, 360].
            return angle <= 0 ? angle + 360 : angle;
        }

        // ---- small vector helpers (metres in, mm out where named)

        private static double Mm(double metres) => metres * 1000;
        /// <summary>
        /// Turns a point in metres into a Point3D in mm.
        /// </summary>
        private static Point3D ToPoint(double[] p) => new Point3D(Mm(p[0]), Mm(p[1]), Mm(p[2]));
        private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        private static double[] Add(double[] a, double[] b) => new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] };
        private static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        private static double[] Scale(double[] a, double k) => new[] { a[0] * k, a[1] * k, a[2] * k };
        private static double[] Cross(double[] a, double[] b) =>
            new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

        private static double[] Unit(double[] a)
        {
            double length = Math.Sqrt(Dot(a, a));
            // A near-zero vector is returned as it is, which avoids dividing by zero.
            return length < 1e-15 ? a : Scale(a, 1 / length);
        }

        /// <summary>
        /// A body with the placement of the component it belongs to (none in a part):
        /// SolidWorks' 16-value transform, rotation rows, translation, scale.
        /// </summary>
        private class PlacedBody
        {
            /// <summary>
            /// The solid body, as returned by the part or the component.
            /// </summary>
            public IBody2 Body;
            /// <summary>
            /// Null in a part; in an assembly the component's transform, with rotation in 0 to 8,
            /// translation in 9 to 11 and scale in 12.
            /// </summary>
            public double[] Transform;
            /// <summary>
            /// Component name plus a slash in an assembly, so parent feature names show which
            /// component they belong to.
            /// </summary>
            public string Prefix = "";

            /// <summary>
            /// Rotates three values starting at index at by the 3 by 3 block, treating them as a
            /// row vector; without a transform they are copied out unchanged.
            /// </summary>
            public double[] Vector(double[] values, int at)
            {
                double x = values[at], y = values[at + 1], z = values[at + 2];
                if (Transform == null) return new[] { x, y, z };
                double[] t = Transform;
                return new[] { x * t[0] + y * t[3] + z * t[6], x * t[1] + y * t[4] + z * t[7], x * t[2] + y * t[5] + z * t[8] };
            }

            public double[] Point(double[] values, int at)
            {
                double[] v = Vector(values, at);
                if (Transform == null) return v;
                // A zero scale counts as 1; the rotated point is then scaled and moved by the
                // translation.
                double s = Transform[12] == 0 ? 1 : Transform[12];
                return new[] { v[0] * s + Transform[9], v[1] * s + Transform[10], v[2] * s + Transform[11] };
            }
        }
    }
}
