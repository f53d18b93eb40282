// Stand-in for SolidWorks: assembly documents. Components are parts placed with a transform; their
// faces and planes are seen in assembly coordinates. A mate moves the free component (translation
// only) so its faces or axes meet, takes away the freedoms it fixes, and is recorded with a status
// (over-defined when the component had none left); a rebuild puts a component nudged along a fixed
// freedom back. Interference comes from overlapping component boxes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.StandIn
{
    public partial class ComponentData
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public double[] Transform { get; set; } = { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };
        public bool Fixed { get; set; }
        public bool Suppressed { get; set; }
        public double[] Solved { get; set; }          // the transform the mates last left it at
    }

    public partial class MateData
    {
        public string Name { get; set; }
        public int Type { get; set; }
        public int Alignment { get; set; }
        public double Value { get; set; }
        public List<string> Components { get; set; } = new List<string>();
        public string Moves { get; set; }                                   // the component the mate holds
        public List<double[]> HeldMoves { get; set; } = new List<double[]>();   // translations it fixes
        public List<double[]> HeldTurns { get; set; } = new List<double[]>();   // rotation axes it fixes
        public int Error { get; set; }                                      // swFeatureError_e
    }

    public partial class AssemblyDocument : ModelDocBase, AssemblyDoc
    {
        public AssemblyDocument(SldWorksApp app, string title, DocumentData data) : base(app, title, data)
        {
            data.Type = "assembly";
        }

        public override int DocumentType => (int)swDocumentTypes_e.swDocASSEMBLY;

        public ComponentImpl Wrap(ComponentData data) => data == null ? null : new ComponentImpl(this, data);

        public ModelDocBase Part(ComponentData c)
        {
            var doc = App.Find(c.Path);
            if (doc != null) return doc;
            int errors = 0;
            return App.Files.Open(c.Path, ref errors);
        }

        protected override object FindByName(string name, string type, double x, double y, double z)
        {
            string bare = name.Split('@')[0];
            return Wrap(Data.Components.FirstOrDefault(c => string.Equals(c.Name, bare, StringComparison.OrdinalIgnoreCase)));
        }

        public Component2 AddComponent5(string path, int configOption, string configuration, bool useConfigForPartReferences, string newConfiguration, double x, double y, double z)
        {
            if (string.IsNullOrEmpty(path) || (App.Find(path) == null && !File.Exists(path))) return null;
            string baseName = Path.GetFileNameWithoutExtension(path);
            int n = 1;
            while (Data.Components.Any(c => c.Name == baseName + "-" + n)) n++;
            Remember();
            var data = new ComponentData { Name = baseName + "-" + n, Path = path, Fixed = Data.Components.Count == 0 };
            data.Transform[9] = x; data.Transform[10] = y; data.Transform[11] = z;
            Data.Components.Add(data);
            return Wrap(data);
        }

        /// <summary>
        /// Every call adds a mate. forPositioningOnly, flip, lockRotation, the limits, the gear
        /// ratio and the width option are ignored. In SolidWorks, forPositioningOnly only moves the
        /// component and adds no mate.
        /// </summary>
        public Mate2 AddMate5(int type, int alignment, bool flip, object distance, object distanceUpper, object distanceLower, int gearNumerator, int gearDenominator, object angle, object angleUpper, object angleLower, bool forPositioningOnly, bool lockRotation, int widthOption, out int error)
        {
            var picked = Selected().Select(o => new { Entity = o, Component = ComponentOf(o) }).ToList();
            var components = picked.Select(p => p.Component).Where(c => c != null).Distinct().ToList();
            if (picked.Count < 2 || components.Count < 2)
            {
                error = (int)swAddMateError_e.swAddMateError_IncorrectSelections;
                return null;
            }
            var a = Reference(picked[0].Entity);
            var b = Reference(picked[1].Entity);
            if (type != (int)swMateType_e.swMateLOCK && (a == null || b == null))
            {
                error = (int)swAddMateError_e.swAddMateError_IncorrectSelections;
                return null;
            }
            double value = type == (int)swMateType_e.swMateANGLE ? Convert.ToDouble(angle ?? 0.0) : Convert.ToDouble(distance ?? 0.0);
            var mate = new MateData
            {
                Name = "Mate" + (Data.Mates.Count + 1),
                Type = type,
                Alignment = alignment,
                Value = value,
                Components = components,
            };

            // The free component follows; with both free, the second one moves.
            var movingData = Data.Components.FirstOrDefault(c => c.Name == picked[1].Component && !c.Fixed)
                ?? Data.Components.FirstOrDefault(c => c.Name == picked[0].Component && !c.Fixed);
            bool movesSecond = movingData != null && movingData.Name == picked[1].Component;
            var fixedRef = movesSecond ? a : b;
            var movingRef = movesSecond ? b : a;
            if (!Hold(mate, type, fixedRef, movingRef))
            {
                error = (int)swAddMateError_e.swAddMateError_IncorrectSelections;
                return null;
            }

            Remember();
            error = (int)swAddMateError_e.swAddMateError_NoError;
            if (movingData == null)
            {
                mate.Error = Satisfied(type, fixedRef, movingRef, value) ? 0 : (int)swFeatureError_e.swFeatureErrorMateOverDefined;
            }
            else
            {
                mate.Moves = movingData.Name;
                var held = Data.Mates.Where(m => m.Moves == movingData.Name && m.Error == 0).ToList();
                // A move along a direction an earlier mate already holds would break that mate.
                double[] shift = Shift(type, fixedRef, movingRef, value);
                double[] conflict = Orthonormal(held.SelectMany(m => m.HeldMoves)).Aggregate(new double[3], (c, e) => Vec.Add(c, Vec.Mul(e, Vec.Dot(shift, e))));
                if (Holds(held) || Vec.Len(conflict) > 1e-7)
                    mate.Error = (int)swFeatureError_e.swFeatureErrorMateOverDefined;
                else
                    Move(movingData, shift);
            }
            if (mate.Error != 0) error = (int)swAddMateError_e.swAddMateError_OverDefinedAssembly;
            Data.Mates.Add(mate);
            ClearSelection2(true);
            return new MateImpl(this, mate);
        }

        // A mate reference in assembly coordinates: a plane, an axis (cylinder) or a point.
        private class Ref
        {
            public string Kind;
            public double[] Point, Direction;
            public double Radius;
        }

        private static Ref Reference(object entity)
        {
            if (entity is FaceImpl f)
                return new Ref { Kind = f.Kind == "plane" ? "plane" : "axis", Point = f.Origin, Direction = Vec.Unit(f.Axis), Radius = f.Radius };
            if (entity is FeatureImpl feature && feature.Component != null)
            {
                var t = new MathTransformImpl(feature.Component.Data.Transform);
                if (feature.Data.Type == "RefPlane" && feature.Data.Plane != null)
                    return new Ref { Kind = "plane", Point = t.ApplyPoint(feature.Data.Plane.Origin), Direction = Vec.Unit(t.ApplyVector(feature.Data.Plane.Normal)) };
                if (feature.Data.Type == "RefAxis")
                    return new Ref { Kind = "axis", Point = t.ApplyPoint(PartDocument.Vector(feature.Data.Params["origin"])), Direction = Vec.Unit(t.ApplyVector(PartDocument.Vector(feature.Data.Params["direction"]))) };
                if (feature.Data.Type == "OriginProfileFeature")
                    return new Ref { Kind = "point", Point = t.ApplyPoint(new double[3]), Direction = new double[] { 0, 0, 1 } };
            }
            return null;
        }

        // The freedoms of the moving component a mate takes away; false for references it cannot join.
        private static bool Hold(MateData mate, int type, Ref fixedRef, Ref moving)
        {
            double[] n = fixedRef?.Direction;
            switch ((swMateType_e)type)
            {
                case swMateType_e.swMateLOCK:
                    mate.HeldMoves.AddRange(Basis());
                    mate.HeldTurns.AddRange(Basis());
                    return true;
                case swMateType_e.swMateCOINCIDENT:
                case swMateType_e.swMateDISTANCE:
                    if (fixedRef.Kind == "plane" || moving.Kind == "plane")
                    {
                        var normal = fixedRef.Kind == "plane" ? n : moving.Direction;
                        mate.HeldMoves.Add(normal);
                        if (fixedRef.Kind == "plane" && moving.Kind == "plane") mate.HeldTurns.AddRange(Across(normal));
                        return true;
                    }
                    if (fixedRef.Kind == "axis" && moving.Kind == "axis") { mate.HeldMoves.AddRange(Across(n)); mate.HeldTurns.AddRange(Across(n)); return true; }
                    mate.HeldMoves.AddRange(Basis());
                    return true;
                case swMateType_e.swMateCONCENTRIC:
                    if (fixedRef.Kind == "plane" || moving.Kind == "plane") return false;
                    mate.HeldMoves.AddRange(Across(n));
                    if (fixedRef.Kind == "axis" && moving.Kind == "axis") mate.HeldTurns.AddRange(Across(n));
                    return true;
                case swMateType_e.swMatePARALLEL:
                    mate.HeldTurns.AddRange(Across(n));
                    return true;
                case swMateType_e.swMatePERPENDICULAR:
                case swMateType_e.swMateANGLE:
                    mate.HeldTurns.Add(Vec.Unit(Vec.Cross(n, moving.Direction)) is var k && Vec.Len(k) > 0.5 ? k : Across(n)[0]);
                    return true;
                default:
                    mate.HeldMoves.Add(n);
                    return true;
            }
        }

        private static double[][] Basis() => new[] { new double[] { 1, 0, 0 }, new double[] { 0, 1, 0 }, new double[] { 0, 0, 1 } };

        // Two unit directions square to n.
        private static double[][] Across(double[] n)
        {
            double[] x = Vec.Unit(Vec.Cross(Math.Abs(n[0]) < 0.9 ? new double[] { 1, 0, 0 } : new double[] { 0, 1, 0 }, n));
            return new[] { x, Vec.Cross(n, x) };
        }

        public static bool Holds(IEnumerable<MateData> mates) =>
            Rank(mates.SelectMany(m => m.HeldMoves)) == 3 && Rank(mates.SelectMany(m => m.HeldTurns)) == 3;

        private static int Rank(IEnumerable<double[]> directions) => Orthonormal(directions).Count;

        private static List<double[]> Orthonormal(IEnumerable<double[]> directions)
        {
            var basis = new List<double[]>();
            foreach (var d in directions)
            {
                var r = basis.Aggregate(d, (v, e) => Vec.Sub(v, Vec.Mul(e, Vec.Dot(v, e))));
                if (Vec.Len(r) > 1e-6) basis.Add(Vec.Unit(r));
            }
            return basis;
        }

        // How far the moving component has to go for the mate to hold (translations only).
        private static double[] Shift(int type, Ref fixedRef, Ref moving, double value)
        {
            if (fixedRef == null || moving == null) return new double[3];
            double[] d = Vec.Sub(fixedRef.Point, moving.Point);
            if (fixedRef.Kind == "plane" || moving.Kind == "plane")
            {
                double[] n = fixedRef.Kind == "plane" ? fixedRef.Direction : moving.Direction;
                if ((type == (int)swMateType_e.swMateCOINCIDENT || type == (int)swMateType_e.swMateDISTANCE)
                    && (fixedRef.Kind != "plane" || moving.Kind != "plane" || Math.Abs(Vec.Dot(fixedRef.Direction, moving.Direction)) > 0.999))
                {
                    double gap = Vec.Dot(d, n);
                    double keep = type == (int)swMateType_e.swMateDISTANCE ? (gap > 0 ? -value : value) : 0;
                    return Vec.Mul(n, gap + keep);
                }
                return new double[3];
            }
            if ((type == (int)swMateType_e.swMateCONCENTRIC || type == (int)swMateType_e.swMateCOINCIDENT)
                && Math.Abs(Vec.Dot(fixedRef.Direction, moving.Direction)) > 0.999)
                return Vec.Sub(d, Vec.Mul(fixedRef.Direction, Vec.Dot(d, fixedRef.Direction)));
            return new double[3];
        }

        private static bool Satisfied(int type, Ref fixedRef, Ref moving, double value) =>
            type == (int)swMateType_e.swMateLOCK || Vec.Len(Shift(type, fixedRef, moving, value)) < 1e-7;

        private static void Move(ComponentData component, double[] shift)
        {
            for (int i = 0; i < 3; i++) component.Transform[9 + i] += shift[i];
            component.Solved = (double[])component.Transform.Clone();
        }

        /// <summary>Puts components back along the freedoms their mates fix: a translation along a
        /// held direction is undone, and so is a rotation about a held axis.</summary>
        public override bool EditRebuild3()
        {
            foreach (var c in Data.Components)
            {
                var mates = Data.Mates.Where(m => m.Moves == c.Name && m.Error == 0).ToList();
                if (c.Solved != null && mates.Count > 0 && !c.Fixed)
                {
                    var now = c.Transform;
                    var held = Orthonormal(mates.SelectMany(m => m.HeldMoves));
                    double[] moved = { now[9] - c.Solved[9], now[10] - c.Solved[10], now[11] - c.Solved[11] };
                    foreach (var e in held) moved = Vec.Sub(moved, Vec.Mul(e, Vec.Dot(moved, e)));
                    var restored = (double[])now.Clone();
                    for (int i = 0; i < 3; i++) restored[9 + i] = c.Solved[9 + i] + moved[i];

                    // The axis the rotation block turned about, from R_now * R_solved^T.
                    double[] axis = TurnAxis(now, c.Solved);
                    var turns = mates.SelectMany(m => m.HeldTurns).ToList();
                    if (axis != null && turns.Count > 0 && (Rank(turns) == 3 || Rank(turns.Concat(new[] { axis })) == Rank(turns)))
                        Array.Copy(c.Solved, restored, 9);
                    c.Transform = restored;
                }
                c.Solved = (double[])c.Transform.Clone();
            }
            return true;
        }

        private static double[] TurnAxis(double[] now, double[] solved)
        {
            // Rows of SolidWorks' rotation block are the images of the unit axes.
            var m = new double[3, 3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    m[i, j] = Enumerable.Range(0, 3).Sum(k => now[i * 3 + k] * solved[j * 3 + k]);
            double[] axis = { m[1, 2] - m[2, 1], m[2, 0] - m[0, 2], m[0, 1] - m[1, 0] };
            double trace = m[0, 0] + m[1, 1] + m[2, 2];
            if (Vec.Len(axis) < 1e-9) return trace > 2.999 ? null : new double[] { 1, 0, 0 };
            return Vec.Unit(axis);
        }

        /// <summary>
        /// Only selected mates are removed. Other selected items, such as components, stay, unlike
        /// SolidWorks, which deletes whatever is selected.
        /// </summary>
        public override bool DeleteSelection2(int options)
        {
            var names = Selected().OfType<MateImpl>().Select(m => m.Data.Name).ToList();
            if (names.Count == 0) return false;
            Remember();
            Data.Mates.RemoveAll(m => names.Contains(m.Name));
            ClearSelection2(true);
            return true;
        }

        /// <summary>The assembly's tree: origin, its three planes, then the Mates folder.</summary>
        public override object FirstFeature() => new AssemblyFeatureImpl(this, 0);

        public override object CreateMeasure() => new MeasureImpl(this);

        private string ComponentOf(object selected)
        {
            if (selected is ComponentImpl c) return c.Data.Name;
            return ((selected as Entity)?.GetComponent() as ComponentImpl)?.Data.Name;
        }

        public object GetComponents(bool topLevelOnly) => Data.Components.Select(c => (object)Wrap(c)).ToArray();

        public object GetBox(int options)
        {
            var boxes = Data.Components.Where(c => !c.Suppressed).Select(c => Wrap(c).WorldBox()).Where(b => b != null).ToList();
            if (boxes.Count == 0) return new double[6];
            return new[] { boxes.Min(b => b[0]), boxes.Min(b => b[1]), boxes.Min(b => b[2]), boxes.Max(b => b[3]), boxes.Max(b => b[4]), boxes.Max(b => b[5]) };
        }

        public void FixComponent() => SetFixed(true);
        public void UnfixComponent() => SetFixed(false);

        private void SetFixed(bool value)
        {
            foreach (var c in Selected().OfType<ComponentImpl>()) c.Data.Fixed = value;
        }

        /// <summary>
        /// No exploded view is made; this only reports whether there are two or more components.
        /// SolidWorks builds an exploded view here.
        /// </summary>
        public bool AutoExplode() => Data.Components.Count > 1;
        /// <summary>
        /// This does nothing here. In SolidWorks it switches the assembly between exploded and
        /// collapsed.
        /// </summary>
        public void ViewExplodeAssembly() { }
        public InterferenceDetectionMgr InterferenceDetectionManager => new InterferenceDetectionMgrImpl(this);
    }

    public partial class ComponentImpl : Component2, Entity
    {
        private readonly AssemblyDocument _assembly;

        public ComponentImpl(AssemblyDocument assembly, ComponentData data)
        {
            _assembly = assembly;
            Data = data;
        }

        public ComponentData Data { get; }
        public string Name2 => Data.Name;
        public bool IsFixed() => Data.Fixed;
        public bool IsSuppressed() => Data.Suppressed;
        public string GetPathName() => Data.Path;
        public object GetModelDoc2() => _assembly.Part(Data);

        public AssemblyDocument Assembly => _assembly;

        public IFeature FirstFeature()
        {
            var first = (_assembly.Part(Data) as ModelDocBase)?.FirstFeature() as FeatureImpl;
            if (first != null) first.Component = this;
            return first;
        }

        /// <summary>The part's body as the assembly sees it: its faces moved by the transform.</summary>
        public object GetBodies3(int type, out object bodyInfo)
        {
            bodyInfo = null;
            var body = _assembly.Part(Data)?.Body;
            if (body == null || body.IsEmpty) return null;
            var placed = new BodyGeometry { Document = _assembly, Volume = body.Volume };
            var t = new MathTransformImpl(Data.Transform);
            var edges = new Dictionary<EdgeImpl, EdgeImpl>();
            foreach (var f in body.Faces) placed.Faces.Add(f.Placed(placed, this, t, edges));
            foreach (var p in placed.Faces.SelectMany(f => f.Extent)) placed.Grow(p);
            return new object[] { new BodyImpl(placed) };
        }

        public double[] WorldBox()
        {
            var body = _assembly.Part(Data)?.Body;
            if (body == null || body.IsEmpty) return null;
            var t = new MathTransformImpl(Data.Transform);
            var corners = Enumerable.Range(0, 8).Select(i => t.ApplyPoint(new[]
            {
                (i & 1) == 0 ? body.Min[0] : body.Max[0], (i & 2) == 0 ? body.Min[1] : body.Max[1], (i & 4) == 0 ? body.Min[2] : body.Max[2],
            })).ToList();
            return new[] { corners.Min(p => p[0]), corners.Min(p => p[1]), corners.Min(p => p[2]), corners.Max(p => p[0]), corners.Max(p => p[1]), corners.Max(p => p[2]) };
        }

        public object GetBox(bool includeRefGeometry, bool tight) => WorldBox();

        /// <summary>Fully constrained when its mates hold all three translations and rotations,
        /// over-constrained when one of them could not be satisfied.</summary>
        public int GetConstrainedStatus()
        {
            if (Data.Fixed) return (int)swConstrainedStatus_e.swFullyConstrained;
            var mates = _assembly.Data.Mates.Where(m => m.Moves == Data.Name || (m.Moves == null && m.Components.Contains(Data.Name))).ToList();
            if (mates.Any(m => m.Error != 0)) return (int)swConstrainedStatus_e.swOverConstrained;
            bool full = AssemblyDocument.Holds(mates);
            return full ? (int)swConstrainedStatus_e.swFullyConstrained : (int)swConstrainedStatus_e.swUnderConstrained;
        }

        /// <summary>The assembly's view of a part entity: a face placed by the component, or the
        /// part's feature seen through the component.</summary>
        public object GetCorresponding(object entity)
        {
            if (entity is FaceImpl f)
            {
                var placed = new BodyGeometry { Document = _assembly };
                return f.Placed(placed, this, new MathTransformImpl(Data.Transform));
            }
            if (entity is FeatureImpl feature)
                return new FeatureImpl((PartDocument)_assembly.Part(Data), feature.Data) { Component = this };
            return entity;
        }

        public MathTransform Transform2
        {
            get => new MathTransformImpl(Data.Transform);
            set { if (value is MathTransformImpl t) Data.Transform = (double[])t.Data.Clone(); }
        }

        public bool Select4(bool append, SelectData data, bool showPopup) => _assembly.Select(this, append, data?.Mark ?? 0);
        public bool Select4(bool append, SelectData data) => _assembly.Select(this, append, data?.Mark ?? 0);
        public object GetComponent() => this;
        public bool SelectByMark(bool append, int mark) => _assembly.Select(this, append, mark);
    }

    public partial class MateImpl : Mate2, Feature
    {
        private readonly AssemblyDocument _assembly;

        public MateImpl(AssemblyDocument assembly, MateData data)
        {
            _assembly = assembly;
            Data = data;
        }

        public MateData Data { get; }
        public int Type => Data.Type;
        public int Alignment => Data.Alignment;
        public int GetMateEntityCount() => Data.Components.Count;
        public MateEntity2 MateEntity(int index) => index < Data.Components.Count ? new MateEntityImpl(_assembly, Data.Components[index]) : null;

        public string Name { get => Data.Name; set => Data.Name = value; }

        public string GetTypeName2()
        {
            switch ((swMateType_e)Data.Type)
            {
                case swMateType_e.swMateCONCENTRIC: return "MateConcentric";
                case swMateType_e.swMateDISTANCE: return "MateDistanceDim";
                case swMateType_e.swMateANGLE: return "MatePlanarAngleDim";
                case swMateType_e.swMatePARALLEL: return "MateParallel";
                case swMateType_e.swMatePERPENDICULAR: return "MatePerpendicular";
                case swMateType_e.swMateTANGENT: return "MateTangent";
                case swMateType_e.swMateLOCK: return "MateLock";
                default: return "MateCoincident";
            }
        }

        public int GetErrorCode2(out bool isWarning) { isWarning = false; return Data.Error; }
        public object get_DisplayDimension2(int index) =>
            index == 0 && (Data.Type == (int)swMateType_e.swMateDISTANCE || Data.Type == (int)swMateType_e.swMateANGLE) ? new MateDimensionImpl(Data) : null;
        public object GetFaces() => null;
        public object GetFirstDisplayDimension() => get_DisplayDimension2(0);
        public object GetFirstSubFeature() => null;
        public object GetNextDisplayDimension(IDisplayDimension current) => null;
        public object GetNextFeature() => null;

        public object GetNextSubFeature()
        {
            int i = _assembly.Data.Mates.IndexOf(Data);
            return i >= 0 && i + 1 < _assembly.Data.Mates.Count ? new MateImpl(_assembly, _assembly.Data.Mates[i + 1]) : null;
        }

        public Feature GetOwnerFeature() => null;
        public object GetSpecificFeature2() => this;
        public object GetDefinition() => null;
        /// <summary>
        /// Mates here are never suppressed, whereas SolidWorks mates can be.
        /// </summary>
        public bool IsSuppressed() => false;
        public bool Select2(bool append, int mark) => _assembly.Select(this, append, mark);
    }

    public partial class MateEntityImpl : MateEntity2
    {
        private readonly AssemblyDocument _assembly;
        private readonly string _component;
        public MateEntityImpl(AssemblyDocument assembly, string component) { _assembly = assembly; _component = component; }
        public Component2 ReferenceComponent => _assembly.Wrap(_assembly.Data.Components.FirstOrDefault(c => c.Name == _component));
    }

    public partial class InterferenceDetectionMgrImpl : InterferenceDetectionMgr
    {
        private readonly AssemblyDocument _assembly;
        public InterferenceDetectionMgrImpl(AssemblyDocument assembly) { _assembly = assembly; }

        public bool TreatCoincidenceAsInterference { get; set; }
        public bool TreatSubAssembliesAsComponents { get; set; }
        /// <summary>
        /// This does nothing here. In SolidWorks it closes the interference detection tool.
        /// </summary>
        public void Done() { }

        // Pairs of components whose boxes overlap, with the volume of the overlap.
        public object GetInterferences()
        {
            var parts = _assembly.Data.Components.Where(c => !c.Suppressed).Select(c => _assembly.Wrap(c)).ToList();
            var found = new List<object>();
            for (int i = 0; i < parts.Count; i++)
                for (int j = i + 1; j < parts.Count; j++)
                {
                    double[] a = parts[i].WorldBox(), b = parts[j].WorldBox();
                    if (a == null || b == null) continue;
                    double volume = 1;
                    for (int k = 0; k < 3; k++)
                    {
                        double overlap = Math.Min(a[k + 3], b[k + 3]) - Math.Max(a[k], b[k]);
                        volume *= overlap > 1e-9 || (TreatCoincidenceAsInterference && overlap >= 0) ? Math.Max(overlap, 0) : -1;
                        if (volume < 0) break;
                    }
                    if (volume > 0 || (volume == 0 && TreatCoincidenceAsInterference))
                        found.Add(new InterferenceImpl(new object[] { parts[i], parts[j] }, volume));
                }
            return found.ToArray();
        }
    }

    public partial class InterferenceImpl : Interference
    {
        public InterferenceImpl(object components, double volume) { Components = components; Volume = volume; }
        public object Components { get; }
        public double Volume { get; }
    }

    /// <summary>An entry of the assembly's own tree: the origin, the three planes, the Mates folder.</summary>
    public partial class AssemblyFeatureImpl : Feature, Entity
    {
        private static readonly string[] Names = { "Origin", "Front Plane", "Top Plane", "Right Plane", "Mates" };
        private static readonly string[] Types = { "OriginProfileFeature", "RefPlane", "RefPlane", "RefPlane", "MateGroup" };
        private readonly AssemblyDocument _assembly;
        private readonly int _index;

        public AssemblyFeatureImpl(AssemblyDocument assembly, int index) { _assembly = assembly; _index = index; }

        /// <summary>
        /// Renaming is ignored, unlike SolidWorks, where these features can be renamed.
        /// </summary>
        public string Name { get => Names[_index]; set { } }
        public string GetTypeName2() => Types[_index];
        public object GetNextFeature() => _index + 1 < Names.Length ? new AssemblyFeatureImpl(_assembly, _index + 1) : null;
        public object GetFirstSubFeature() => _index == 4 && _assembly.Data.Mates.Count > 0 ? new MateImpl(_assembly, _assembly.Data.Mates[0]) : null;
        public object GetNextSubFeature() => null;
        public int GetErrorCode2(out bool isWarning) { isWarning = false; return 0; }
        public object GetFaces() => null;
        public object GetFirstDisplayDimension() => null;
        public object GetNextDisplayDimension(IDisplayDimension current) => null;
        public Feature GetOwnerFeature() => null;
        public object GetSpecificFeature2() => _index >= 1 && _index <= 3 ? new RefPlaneImpl(PlaneData.Standard(Names[_index])) : null;
        public object GetDefinition() => null;
        public bool IsSuppressed() => false;
        public bool Select2(bool append, int mark) => _assembly.Select(this, append, mark);
        public object GetComponent() => null;
        public bool Select4(bool append, SelectData data) => _assembly.Select(this, append, data?.Mark ?? 0);
        public bool SelectByMark(bool append, int mark) => _assembly.Select(this, append, mark);
    }

    /// <summary>The distance or angle of a mate, as its dimension.</summary>
    public partial class MateDimensionImpl : Dimension, DisplayDimension
    {
        private readonly MateData _mate;
        public MateDimensionImpl(MateData mate) { _mate = mate; }

        public int DrivenState => 0;
        public string FullName => "D1@" + _mate.Name;
        public object GetSystemValue3(int options, object configurations) => new[] { _mate.Value };
        int IDimension.GetType() => _mate.Type == (int)swMateType_e.swMateANGLE
            ? (int)swDimensionParamType_e.swDimensionParamTypeDoubleAngular : (int)swDimensionParamType_e.swDimensionParamTypeDoubleLinear;
        public string Name { get => "D1"; set { } }
        /// <summary>
        /// The configuration arguments are ignored, and only the stored number changes. No
        /// component moves, and a later EditRebuild3 keeps the old position. In SolidWorks, a
        /// rebuild after this moves the component to the new distance or angle.
        /// </summary>
        public int SetSystemValue3(double value, int configuration, object configurations) { _mate.Value = value; return (int)swSetValueReturnStatus_e.swSetValue_Successful; }
        public double SystemValue => _mate.Value;
        /// <summary>
        /// There is no tolerance object here, whereas SolidWorks gives every dimension a
        /// DimensionTolerance.
        /// </summary>
        public DimensionTolerance Tolerance => null;
        /// <summary>
        /// This is always millimetres or degrees, converted from the stored metres or radians. In
        /// SolidWorks, Value follows the document's units.
        /// </summary>
        public double Value => _mate.Type == (int)swMateType_e.swMateANGLE ? _mate.Value * 180 / Math.PI : _mate.Value * 1000;

        /// <summary>
        /// There is no annotation here, whereas SolidWorks returns the dimension's Annotation.
        /// </summary>
        public object GetAnnotation() => null;
        public object GetDimension() => this;
        public Dimension GetDimension2(int index) => this;
        public Dimension IGetDimension() => this;
        public DisplayDimension GetNext5() => null;
        public string GetText(int part) => Value.ToString("0.##");
        /// <summary>
        /// The text is dropped, and GetText keeps printing only the value. In SolidWorks, the text
        /// is stored in the given part around the value.
        /// </summary>
        public void SetText(int part, string text) { }
        public bool ShowParenthesis { get; set; }
        public int Type2 => 0;
    }
}
