// Stand-in for SolidWorks: declarations of the SolidWorks API surface that the add-in calls.
using System;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>
    /// Only the members listed are declared, with parameters named by position; the SolidWorks
    /// interfaces have many more members and their own parameter names.
    /// </summary>
    public interface IModelDoc2
    {
        object ActiveView { get; }
        object AddDimension2(double p0, double p1, int p2);
        object AddHorizontalDimension2(double p0, double p1, int p2);
        object AddVerticalDimension2(double p0, double p1, int p2);
        void ClearSelection2(bool p0);
        void EditDelete();
        bool EditRebuild3();
        void EditSketch();
        void EditUndo2(int p0);
        ModelDocExtension Extension { get; }
        FeatureManager FeatureManager { get; }
        object FirstFeature();
        bool ForceRebuild3(bool p0);
        object GetActiveConfiguration();
        object GetActiveSketch2();
        object GetConfigurationNames();
        object GetFirstAnnotation2();
        object GetNext();
        string GetPathName();
        string GetTitle();
        new int GetType();
        void GraphicsRedraw2();
        DisplayDimension IAddHorizontalDimension2(double p0, double p1, int p2);
        DisplayDimension IAddVerticalDimension2(double p0, double p1, int p2);
        Gtol IInsertGtol();
        bool InsertAxis2(bool p0);
        void InsertFeatureShell(double p0, bool p1);
        object InsertNote(string p0);
        object Parameter(string p0);
        bool Save3(int p0, ref int p1, ref int p2);
        bool SaveAs4(string p0, int p1, int p2, ref int p3, ref int p4);
        bool SaveBMP(string p0, int p1, int p2);
        SelectionMgr SelectionManager { get; }
        void SetPickMode();
        void ShowNamedView2(string p0, int p1);
        void SketchAddConstraints(string p0);
        SketchManager SketchManager { get; }
        void ViewZoomTo2(double p0, double p1, int p2, double p3, double p4, int p5);
        void ViewZoomtofit2();
    }

    public interface IView
    {
        bool AutoInsertCenterMarks2(int p0, int p1, bool p2, bool p3, bool p4, int p5, int p6, bool p7, bool p8, int p9);
        object GetAnnotations();
        object GetAnnotationsByType(int p0);
        int GetDependentViewCount(bool p0, int p1);
        object GetDisplayDimensions();
        int GetDisplayMode();
        int GetDisplayMode2();
        DisplayDimension GetFirstDisplayDimension5();
        object GetNextView();
        object GetNotes();
        string GetOrientationName();
        object GetOutline();
        string GetReferencedModelName();
        int GetTableAnnotationCount();
        object GetTableAnnotations();
        object GetVisibleComponents();
        object GetVisibleEntities2(Component2 p0, int p1);
        bool ImportAnnotations(bool p0, bool p1, bool p2, bool p3, bool p4);
        TableAnnotation InsertBomTable4(bool p0, double p1, double p2, int p3, int p4, string p5, string p6, bool p7, int p8, bool p9);
        HoleTableAnnotation InsertHoleTable2(bool p0, double p1, double p2, int p3, string p4, string p5);
        WeldmentCutListAnnotation InsertWeldmentTable(bool p0, double p1, double p2, int p3, string p4, string p5);
        MathTransform ModelToViewTransform { get; }
        string Name { get; }
        object Position { get; set; }
        string ReferencedConfiguration { get; set; }
        ModelDoc2 ReferencedDocument { get; }
        bool RemoveAlignment();
        object ScaleRatio { get; set; }
        bool SetDisplayMode3(bool p0, int p1, bool p2, bool p3);
        int Type { get; }
        int UseSheetScale { get; set; }
    }

    public interface IFeature
    {
        object GetDefinition();
        int GetErrorCode2(out bool p0);
        object GetFaces();
        object GetFirstDisplayDimension();
        object GetFirstSubFeature();
        object GetNextDisplayDimension(IDisplayDimension p0);
        object GetNextFeature();
        object GetNextSubFeature();
        Feature GetOwnerFeature();
        object GetSpecificFeature2();
        string GetTypeName2();
        bool IsSuppressed();
        string Name { get; set; }
        bool Select2(bool p0, int p1);
    }

    public interface IDrawingDoc
    {
        bool ActivateSheet(string p0);
        bool ActivateView(string p0);
        int AddOrdinateDimension2(int p0, double p1, double p2, int p3);
        int AutoDimension(int p0, int p1, int p2, int p3, int p4);
        View CreateAuxiliaryViewAt2(double p0, double p1, double p2, bool p3, string p4, bool p5, bool p6);
        View CreateDetailViewAt4(double p0, double p1, int p2, int p3, double p4, int p5, string p6, int p7, bool p8, bool p9, bool p10, int p11);
        View CreateDrawViewFromModelView3(string p0, string p1, double p2, double p3, int p4);
        View CreateFlatPatternViewFromModelView3(string p0, string p1, double p2, double p3, int p4, bool p5, bool p6);
        View CreateSectionViewAt5(double p0, double p1, int p2, string p3, int p4, object p5, int p6);
        View CreateUnfoldedViewAt3(double p0, double p1, int p2, bool p3);
        object GetCurrentSheet();
        object GetFirstView();
        object GetSheetNames();
        DisplayDimension IAddHoleCallout2(double p0, double p1, double p2);
        bool InsertCenterLine();
        CenterMark InsertCenterMark2(int p0, bool p1);
        object InsertModelAnnotations3(int p0, int p1, bool p2, bool p3, bool p4, bool p5);
        bool NewSheet3(string p0, int p1, int p2, object p3, object p4, bool p5, string p6, double p7, double p8, string p9);
    }

    public interface IAnnotation
    {
        object GetAttachedEntities();
        object GetAttachedEntities2();
        object GetAttachedEntities3();
        int GetLeaderCount();
        string GetName();
        object GetNext();
        object GetPosition();
        object GetSpecificAnnotation();
        object GetTextFormat(int p0);
        new int GetType();
        bool Select3(bool p0, object p1);
        bool SetLeader3(int p0, int p1, bool p2, bool p3, bool p4, bool p5);
        bool SetPosition(double p0, double p1, int p2);
        bool SetPosition2(double p0, double p1, object p2);
        bool SetTextFormat(int p0, bool p1, ITextFormat p2);
        int Visible { get; set; }
    }

    public interface IModelDocExtension
    {
        bool AlignDimensions(int p0, double p1);
        BalloonOptions CreateBalloonOptions();
        MassProperty CreateMassProperty();
        object CreateMeasure();
        bool DeleteSelection2(int p0);
        bool FinishRecordingUndoObject2(string p0, bool p1);
        CustomPropertyManager get_CustomPropertyManager(string p0);
        object GetMassProperties2(int p0, out object p1, bool p2);
        bool GetUserPreferenceToggle(int p0, int p1);
        Note InsertBOMBalloon2(BalloonOptions p0);
        SFSymbol InsertSurfaceFinishSymbol3(int p0, int p1, double p2, double p3, double p4, int p5, int p6, string p7, string p8, string p9, string p10, string p11, string p12, string p13);
        bool SaveAs(string p0, int p1, int p2, object p3, ref int p4, ref int p5);
        bool SaveAs3(string p0, int p1, int p2, object p3, object p4, ref int p5, ref int p6);
        bool SelectByID2(string p0, string p1, object p2, object p3, object p4, bool p5, int p6, object p7, int p8);
        bool SetUserPreferenceDouble(int p0, int p1, double p2);
        bool SetUserPreferenceInteger(int p0, int p1, int p2);
        bool SetUserPreferenceToggle(int p0, int p1, bool p2);
        void StartRecordingUndoObject();
    }

    public interface IEntity
    {
        object GetComponent();
        bool Select4(bool p0, SelectData p1);
        bool SelectByMark(bool p0, int p1);
    }

    public interface IFace2
    {
        bool FaceInSurfaceSense();
        double GetArea();
        object GetBox();
        object GetEdges();
        object GetFeature();
        object GetSurface();
        object GetUVBounds();
        object Normal { get; }
    }

    public interface ISldWorks
    {
        object ActivateDoc(string p0);
        object ActivateDoc3(string p0, bool p1, int p2, ref int p3);
        object ActiveDoc { get; }
        void CloseDoc(string p0);
        TaskpaneView CreateTaskpaneView3(string p0, string p1);
        object GetAddInObject(string p0);
        CommandManager GetCommandManager(int p0);
        object GetDocuments();
        object GetFirstDocument();
        object GetImportFileData(string p0);
        object GetMathUtility();
        object GetOpenDocumentByName(string p0);
        string GetUserPreferenceStringValue(int p0);
        ModelDoc2 IGetFirstDocument2();
        ModelDoc2 LoadFile4(string p0, string p1, object p2, ref int p3);
        object NewDocument(string p0, int p1, object p2, object p3);
        ModelDoc2 OpenDoc6(string p0, int p1, int p2, string p3, ref int p4, ref int p5);
        string RevisionNumber();
        bool SetAddinCallbackInfo2(int p0, object p1, int p2);
        void SetUserPreferenceToggle(int p0, bool p1);
    }

    public interface IEdge
    {
        object Evaluate(double p0);
        Body2 GetBody();
        object GetCurve();
        object GetCurveParams2();
        object GetEndVertex();
        object GetStartVertex();
        object GetTwoAdjacentFaces2();
        Curve IGetCurve();
        Vertex IGetEndVertex();
        Vertex IGetStartVertex();
    }

    public interface IDisplayDimension
    {
        object GetAnnotation();
        object GetDimension();
        Dimension GetDimension2(int p0);
        DisplayDimension GetNext5();
        string GetText(int p0);
        Dimension IGetDimension();
        void SetText(int p0, string p1);
        bool ShowParenthesis { get; set; }
        int Type2 { get; }
    }

    public interface IComponent2
    {
        IFeature FirstFeature();
        object GetBodies3(int p0, out object p1);
        object GetBox(bool p0, bool p1);
        int GetConstrainedStatus();
        object GetCorresponding(object p0);
        object GetModelDoc2();
        string GetPathName();
        bool IsFixed();
        bool IsSuppressed();
        string Name2 { get; }
        bool Select4(bool p0, SelectData p1, bool p2);
        MathTransform Transform2 { get; set; }
    }

    public interface ITableAnnotation
    {
        int ColumnCount { get; }
        bool DeleteColumn(int p0);
        bool DeleteRow(int p0);
        string get_Text(int p0, int p1);
        Annotation GetAnnotation();
        double GetColumnWidth(int p0);
        double GetRowHeight(int p0);
        bool MoveColumn(int p0, int p1, int p2);
        int RowCount { get; }
        bool SetColumnTitle(int p0, string p1);
        string Title { get; set; }
        bool TitleVisible { get; set; }
        int TotalColumnCount { get; }
        int TotalRowCount { get; }
        int Type { get; }
    }

    public interface ICurve
    {
        object CircleParams { get; }
        double GetLength2(double p0, double p1);
        bool IsCircle();
        bool IsEllipse();
        bool IsLine();
        object LineParams { get; }
    }

    public interface IDimension
    {
        int DrivenState { get; }
        string FullName { get; }
        object GetSystemValue3(int p0, object p1);
        new int GetType();
        string Name { get; set; }
        int SetSystemValue3(double p0, int p1, object p2);
        double SystemValue { get; }
        DimensionTolerance Tolerance { get; }
        double Value { get; }
    }

    public interface ISketchPoint
    {
        bool Select4(bool p0, object p1);
        int Type { get; }
        double X { get; }
        double Y { get; }
    }

    public interface ISurface
    {
        object ConeParams { get; }
        object CylinderParams { get; }
        object Evaluate(double p0, double p1, int p2, int p3);
        object EvaluateAtPoint(double p0, double p1, double p2);
        bool IsCone();
        bool IsCylinder();
        bool IsPlane();
        bool IsSphere();
        bool IsTorus();
        object PlaneParams { get; }
    }

    public interface ISketchManager
    {
        Sketch ActiveSketch { get; }
        bool AddToDB { get; set; }
        SketchSegment CreateArc(double p0, double p1, int p2, double p3, double p4, int p5, double p6, double p7, int p8, short p9);
        SketchSegment CreateCenterLine(double p0, double p1, int p2, double p3, double p4, int p5);
        SketchSegment CreateCircle(double p0, double p1, int p2, double p3, double p4, int p5);
        SketchSegment CreateCircleByRadius(double p0, double p1, int p2, double p3);
        object CreateCornerRectangle(double p0, double p1, int p2, double p3, double p4, int p5);
        SketchSegment CreateEllipse(double p0, double p1, int p2, double p3, double p4, int p5, double p6, double p7, int p8);
        SketchSegment CreateLine(double p0, double p1, int p2, double p3, double p4, int p5);
        SketchPoint CreatePoint(double p0, double p1, int p2);
        SketchSlot CreateSketchSlot(int p0, int p1, double p2, double p3, double p4, int p5, double p6, double p7, int p8, int p9, int p10, int p11, int p12, bool p13);
        SketchSegment CreateSpline2(double[] p0, bool p1);
        void InsertSketch(bool p0);
    }

    public interface ISheet
    {
        string GetName();
        object GetProperties2();
        int GetSize(ref double p0, ref double p1);
        string GetTemplateName();
        object GetViews();
        bool SetProperties2(int p0, int p1, double p2, double p3, bool p4, double p5, double p6, bool p7);
        bool SetScale(double p0, double p1, bool p2, bool p3);
    }

    public interface IDimensionTolerance
    {
        string GetHoleFitValue();
        bool GetMaxValue2(out double p0);
        bool GetMinValue2(out double p0);
        string GetShaftFitValue();
        bool SetValues(double p0, double p1);
        int Type { get; set; }
    }

    public interface INote
    {
        object GetAnnotation();
        string GetText();
        Annotation IGetAnnotation();
        string PropertyLinkedText { get; }
        bool SetBalloon(int p0, int p1);
        bool SetBomBalloonText(int p0, string p1, int p2, string p3);
        bool SetTextJustification(int p0);
    }

    public interface ISelectionMgr
    {
        SelectData CreateSelectData();
        object GetSelectedObject6(int p0, int p1);
    }

    public interface IAssemblyDoc
    {
        Component2 AddComponent5(string p0, int p1, string p2, bool p3, string p4, double p5, double p6, double p7);
        Mate2 AddMate5(int p0, int p1, bool p2, object p3, object p4, object p5, int p6, int p7, object p8, object p9, object p10, bool p11, bool p12, int p13, out int p14);
        bool AutoExplode();
        void FixComponent();
        object GetBox(int p0);
        object GetComponents(bool p0);
        InterferenceDetectionMgr InterferenceDetectionManager { get; }
        void UnfixComponent();
        void ViewExplodeAssembly();
    }

    public interface IFeatureManager
    {
        Feature FeatureCircularPattern5(int p0, double p1, bool p2, string p3, bool p4, bool p5, bool p6, bool p7, bool p8, bool p9, int p10, int p11, string p12, bool p13);
        Feature FeatureCut4(bool p0, bool p1, bool p2, int p3, int p4, double p5, double p6, bool p7, bool p8, bool p9, bool p10, double p11, int p12, bool p13, bool p14, bool p15, bool p16, bool p17, bool p18, bool p19, bool p20, bool p21, bool p22, int p23, double p24, bool p25, bool p26);
        Feature FeatureExtrusion3(bool p0, bool p1, bool p2, int p3, int p4, double p5, double p6, bool p7, bool p8, bool p9, bool p10, double p11, int p12, bool p13, bool p14, bool p15, bool p16, bool p17, bool p18, bool p19, int p20, double p21, bool p22);
        Feature FeatureExtrusionThin2(bool p0, bool p1, bool p2, int p3, int p4, double p5, double p6, bool p7, bool p8, bool p9, bool p10, double p11, int p12, bool p13, bool p14, bool p15, bool p16, bool p17, double p18, int p19, int p20, int p21, int p22, bool p23, int p24, bool p25, bool p26, int p27, double p28, bool p29);
        object FeatureFillet3(int p0, double p1, int p2, int p3, int p4, int p5, int p6, object p7, object p8, object p9, object p10, object p11, object p12, object p13);
        Feature FeatureLinearPattern4(int p0, double p1, int p2, double p3, bool p4, bool p5, string p6, string p7, bool p8, bool p9, bool p10, bool p11, bool p12, bool p13, bool p14, bool p15, bool p16, bool p17, int p18, int p19);
        Feature FeatureRevolve2(bool p0, bool p1, bool p2, bool p3, bool p4, bool p5, int p6, int p7, double p8, int p9, bool p10, bool p11, int p12, int p13, int p14, int p15, int p16, object p17, bool p18, bool p19);
        Feature HoleWizard5(int p0, int p1, int p2, string p3, int p4, double p5, double p6, double p7, double p8, double p9, double p10, double p11, double p12, double p13, double p14, double p15, double p16, double p17, double p18, double p19, int p20, bool p21, bool p22, bool p23, bool p24, bool p25, bool p26);
        Feature InsertCosmeticThread3(int p0, string p1, string p2, double p3, int p4, double p5, string p6);
        Feature InsertCutBlend(bool p0, bool p1, bool p2, double p3, short p4, short p5, bool p6, int p7, int p8, short p9, bool p10, bool p11);
        Feature InsertCutSwept5(bool p0, bool p1, int p2, bool p3, bool p4, int p5, int p6, bool p7, int p8, int p9, int p10, int p11, bool p12, bool p13, int p14, bool p15, bool p16, bool p17, bool p18, bool p19, int p20, int p21);
        Feature InsertFeatureChamfer(int p0, int p1, double p2, double p3, int p4, int p5, int p6, int p7);
        Feature InsertHelix(bool p0, bool p1, bool p2, bool p3, int p4, double p5, double p6, double p7, double p8, double p9);
        Feature InsertMirrorFeature2(bool p0, bool p1, bool p2, bool p3, int p4);
        Feature InsertMultiFaceDraft(double p0, bool p1, bool p2, int p3, bool p4, bool p5);
        Feature InsertProtrusionBlend2(bool p0, bool p1, bool p2, double p3, short p4, short p5, double p6, double p7, bool p8, bool p9, bool p10, int p11, int p12, short p13, object p14, bool p15, bool p16, int p17);
        Feature InsertProtrusionSwept4(bool p0, bool p1, int p2, bool p3, bool p4, int p5, int p6, bool p7, double p8, int p9, int p10, int p11, object p12, bool p13, bool p14, int p15, bool p16, bool p17, int p18, int p19);
        object InsertRefPlane(int p0, double p1, int p2, object p3, int p4, object p5);
        Feature InsertRib(bool p0, bool p1, double p2, int p3, bool p4, bool p5, bool p6, double p7, bool p8);
    }

    public interface IMeasure
    {
        double Angle { get; }
        int ArcOption { get; set; }
        double Area { get; }
        bool Calculate(object p0);
        double CenterDistance { get; }
        double DeltaX { get; }
        double DeltaY { get; }
        double DeltaZ { get; }
        double Diameter { get; }
        double Distance { get; }
        bool IsIntersect { get; }
        bool IsParallel { get; }
        double Length { get; }
        double NormalDistance { get; }
        double Perimeter { get; }
        double Radius { get; }
        double TotalArea { get; }
        double TotalLength { get; }
    }

    public interface IPartDoc
    {
        object GetBodies2(int p0, bool p1);
        string GetMaterialPropertyName2(string p0, out string p1);
        object GetPartBox(bool p0);
        Feature IFeatureByName(string p0);
        void SetMaterialPropertyName2(string p0, string p1, string p2);
    }

    public interface IVertex
    {
        object GetPoint();
    }

    public interface ISelectData
    {
        int Mark { get; set; }
    }

    public interface ISketch
    {
        int GetConstrainedStatus();
        object GetSketchPoints2();
        object GetSketchRegions();
        object GetSketchSegments();
        MathTransform ModelToSketchTransform { get; }
        SketchRelationManager RelationManager { get; }
    }

    public interface IBody2
    {
        object GetBodyBox();
        object GetEdges();
        object GetFaces();
        string Name { get; }
    }

    public interface ISketchArc
    {
        object GetCenterPoint2();
        object GetEndPoint2();
        double GetRadius();
        object GetStartPoint2();
        int IsCircle();
    }

    public interface ISketchSegment
    {
        bool ConstructionGeometry { get; }
        double GetLength();
        string GetName();
        new int GetType();
        bool Select4(bool p0, SelectData p1);
    }

    public interface ICustomPropertyManager
    {
        int Add3(string p0, int p1, string p2, int p3);
        int Get5(string p0, bool p1, out string p2, out string p3, out bool p4);
        object GetNames();
        int Set2(string p0, string p1);
    }

    public interface IMassProperty
    {
        object CenterOfMass { get; }
        double Density { get; }
        double Mass { get; }
        double SurfaceArea { get; }
        double Volume { get; }
    }

    public interface IMathTransform
    {
        object ArrayData { get; }
    }

    public interface IMathUtility
    {
        object CreatePoint(double[] p0);
        MathTransform CreateTransform(double[] p0);
        object CreateVector(double[] p0);
    }

    public interface ISketchLine
    {
        object GetEndPoint2();
        object GetStartPoint2();
    }

    public interface IMate2
    {
        int Alignment { get; }
        object get_DisplayDimension2(int p0);
        int GetMateEntityCount();
        MateEntity2 MateEntity(int p0);
        int Type { get; }
    }

    public interface IHoleTable
    {
        int AddHole();
        bool CombineSameSize { get; set; }
        object GetTableAnnotations();
        string StartingValue { get; set; }
        int TagStyle { get; set; }
    }

    public interface IBalloonOptions
    {
        string LowerText { get; set; }
        int LowerTextContent { get; set; }
        bool ShowQuantity { get; set; }
        int Size { get; set; }
        int Style { get; set; }
        string UpperText { get; set; }
        int UpperTextContent { get; set; }
    }

    public interface ICommandGroup
    {
        bool Activate();
        int AddCommandItem2(string p0, int p1, string p2, string p3, int p4, string p5, string p6, int p7, int p8);
        int get_CommandID(int p0);
        bool HasMenu { get; set; }
        bool HasToolbar { get; set; }
    }

    public interface IMathPoint
    {
        object ArrayData { get; }
        object MultiplyTransform(object p0);
    }

    public interface ICommandManager
    {
        CommandTab AddCommandTab(int p0, string p1);
        CommandGroup CreateCommandGroup2(int p0, string p1, string p2, string p3, int p4, bool p5, ref int p6);
        CommandTab GetCommandTab(int p0, string p1);
        bool RemoveCommandGroup2(int p0, bool p1);
        bool RemoveCommandTab(CommandTab p0);
    }

    public interface ISilhouetteEdge
    {
        MathPoint GetEndPoint();
        MathPoint GetStartPoint();
        bool Select2(bool p0, object p1);
    }

    public interface IImportDxfDwgData
    {
        void set_AddSketchConstraints(string p0, bool p1);
        void set_ImportDimensions(string p0, bool p1);
        void set_ImportMethod(string p0, int p1);
    }

    public interface IInterferenceDetectionMgr
    {
        void Done();
        object GetInterferences();
        bool TreatCoincidenceAsInterference { get; set; }
        bool TreatSubAssembliesAsComponents { get; set; }
    }

    public interface IMathVector
    {
        object ArrayData { get; }
        object MultiplyTransform(MathTransform p0);
    }

    public interface IGtol
    {
        Annotation IGetAnnotation();
        bool SetFrameSymbols2(int p0, string p1, bool p2, string p3, bool p4, string p5, string p6, string p7, string p8);
        bool SetFrameValues2(int p0, string p1, string p2, string p3, string p4, string p5);
    }

    public interface IHoleTableAnnotation
    {
        HoleTable HoleTable { get; }
    }

    public interface ITaskpaneView
    {
        object AddControl(string p0, string p1);
        bool DeleteView();
        bool DisplayWindowFromHandlex64(long p0);
    }

    public interface IInterference
    {
        object Components { get; }
        double Volume { get; }
    }

    public interface IRefPlane
    {
        MathTransform Transform { get; }
    }

    public interface ISketchRelation
    {
        object GetEntities();
        int GetRelationType();
    }

    public interface ITextFormat
    {
        double CharHeight { get; set; }
    }

    public interface IConfiguration
    {
        string Name { get; }
    }

    public interface IBodyFolder
    {
        object GetBodies();
    }

    public interface ICommandTab
    {
        CommandTabBox AddCommandTabBox();
    }

    public interface ICommandTabBox
    {
        bool AddCommands(int[] p0, int[] p1);
    }

    public interface IDatumOrigin
    {
        HoleTable Table { get; }
    }

    public interface IMateEntity2
    {
        Component2 ReferenceComponent { get; }
    }

    public interface IModelView
    {
        int DisplayMode { get; set; }
    }

    public interface ISketchRegion
    {
        bool Select2(bool p0, SelectData p1);
    }

    public interface ISketchRelationManager
    {
        object GetRelations(int p0);
    }

    /// <summary>
    /// This interface and the five empty ones after it declare no members in this stub, while their
    /// SolidWorks counterparts have their own properties and methods.
    /// </summary>
    public interface ICenterMark
    {
    }

    public interface IDatumTag
    {
    }

    public interface ISFSymbol
    {
    }

    public interface ISketchSlot
    {
    }

    public interface IWeldSymbol
    {
    }

    public interface IWeldmentCutListAnnotation
    {
    }

    public interface IWizardHoleFeatureData2
    {
        int Type { get; }
        int EndCondition { get; }
    }

    public interface IExtrudeFeatureData2
    {
        int GetEndCondition(bool p0);
    }

    public interface ILinearPatternFeatureData
    {
        int D1TotalInstances { get; }
        int D2TotalInstances { get; }
    }

    public interface ICircularPatternFeatureData
    {
        int TotalInstances { get; }
    }

    public interface IChamferFeatureData2
    {
        double GetEdgeChamferDistance(int p0);
    }

    public interface ModelDoc2 : IModelDoc2 { }
    public interface View : IView { }
    public interface Feature : IFeature { }
    public interface DrawingDoc : IDrawingDoc, DDrawingDocEvents_Event { }
    public interface Annotation : IAnnotation { }
    public interface ModelDocExtension : IModelDocExtension { }
    public interface Entity : IEntity { }
    public interface Face2 : IFace2 { }
    public interface SldWorks : ISldWorks { }
    public interface Edge : IEdge { }
    public interface DisplayDimension : IDisplayDimension { }
    public interface Component2 : IComponent2 { }
    public interface TableAnnotation : ITableAnnotation { }
    public interface Curve : ICurve { }
    public interface Dimension : IDimension { }
    public interface SketchPoint : ISketchPoint { }
    public interface Surface : ISurface { }
    public interface SketchManager : ISketchManager { }
    public interface Sheet : ISheet { }
    public interface DimensionTolerance : IDimensionTolerance { }
    public interface Note : INote { }
    public interface SelectionMgr : ISelectionMgr { }
    public interface AssemblyDoc : IAssemblyDoc { }
    public interface FeatureManager : IFeatureManager { }
    public interface Measure : IMeasure { }
    public interface PartDoc : IPartDoc { }
    public interface Vertex : IVertex { }
    public interface SelectData : ISelectData { }
    public interface Sketch : ISketch { }
    public interface Body2 : IBody2 { }
    public interface SketchArc : ISketchArc { }
    public interface SketchSegment : ISketchSegment { }
    public interface CustomPropertyManager : ICustomPropertyManager { }
    public interface MassProperty : IMassProperty { }
    public interface MathTransform : IMathTransform { }
    public interface MathUtility : IMathUtility { }
    public interface SketchLine : ISketchLine { }
    public interface Mate2 : IMate2 { }
    public interface HoleTable : IHoleTable { }
    public interface BalloonOptions : IBalloonOptions { }
    public interface CommandGroup : ICommandGroup { }
    public interface MathPoint : IMathPoint { }
    public interface CommandManager : ICommandManager { }
    public interface SilhouetteEdge : ISilhouetteEdge { }
    public interface ImportDxfDwgData : IImportDxfDwgData { }
    public interface InterferenceDetectionMgr : IInterferenceDetectionMgr { }
    public interface MathVector : IMathVector { }
    public interface Gtol : IGtol { }
    public interface HoleTableAnnotation : IHoleTableAnnotation { }
    public interface TaskpaneView : ITaskpaneView { }
    public interface Interference : IInterference { }
    public interface RefPlane : IRefPlane { }
    public interface SketchRelation : ISketchRelation { }
    public interface TextFormat : ITextFormat { }
    public interface Configuration : IConfiguration { }
    public interface BodyFolder : IBodyFolder { }
    public interface CommandTab : ICommandTab { }
    public interface CommandTabBox : ICommandTabBox { }
    public interface DatumOrigin : IDatumOrigin { }
    public interface MateEntity2 : IMateEntity2 { }
    public interface ModelView : IModelView { }
    public interface SketchRegion : ISketchRegion { }
    public interface SketchRelationManager : ISketchRelationManager { }
    public interface CenterMark : ICenterMark { }
    public interface DatumTag : IDatumTag { }
    public interface SFSymbol : ISFSymbol { }
    public interface SketchSlot : ISketchSlot { }
    public interface WeldSymbol : IWeldSymbol { }
    public interface WeldmentCutListAnnotation : IWeldmentCutListAnnotation { }

    public delegate int DDrawingDocEvents_FileSaveNotifyEventHandler(string FileName);
    public delegate int DDrawingDocEvents_DestroyNotify2EventHandler(int DestroyType);
    public delegate int DDrawingDocEvents_AddItemNotifyEventHandler(int EntityType, string itemName);
    public delegate int DDrawingDocEvents_DeleteItemNotifyEventHandler(int EntityType, string itemName);

    /// <summary>
    /// Only four drawing events are declared here; the SolidWorks drawing events interface raises
    /// many more.
    /// </summary>
    public interface DDrawingDocEvents_Event
    {
        event DDrawingDocEvents_FileSaveNotifyEventHandler FileSaveNotify;
        event DDrawingDocEvents_DestroyNotify2EventHandler DestroyNotify2;
        event DDrawingDocEvents_AddItemNotifyEventHandler AddItemNotify;
        event DDrawingDocEvents_DeleteItemNotifyEventHandler DeleteItemNotify;
    }
}
