// Stand-in for SolidWorks: the swconst enumerations that the add-in names.
namespace SolidWorks.Interop.swconst
{
    public enum swAddComponentConfigOptions_e
    {
        swAddComponentConfigOptions_CurrentSelectedConfig = 1,
    }

    public enum swAddMateError_e
    {
        swAddMateError_NoError = 0,
        swAddMateError_IncorrectSelections = 4,
        swAddMateError_OverDefinedAssembly = 5,
    }

    public enum swAnnotationType_e
    {
        swBlock = 1,
        swCThread = 2,
        swCenterLine = 3,
        swCenterMarkSym = 4,
        swDatumOrigin = 5,
        swDatumTag = 6,
        swDatumTargetSym = 7,
        swDisplayDimension = 8,
        swDowelSym = 9,
        swGTol = 10,
        swLeader = 11,
        swNote = 12,
        swSFSymbol = 13,
        swWeldSymbol = 14,
        swTableAnnotation = 15,
    }

    public enum swBOMConfigurationAnchorType_e
    {
        swBOMConfigurationAnchor_TopRight = 1,
    }

    public enum swBalloonFit_e
    {
        swBF_Tight = 1,
    }

    public enum swBalloonStyle_e
    {
        swBS_Circular = 1,
    }

    public enum swBalloonTextContent_e
    {
        swBalloonTextCustom = 1,
    }

    public enum swBodyType_e
    {
        swSolidBody = 1,
    }

    public enum swBomType_e
    {
        swBomType_PartsOnly = 1,
    }

    public enum swCommandItemType_e
    {
        swMenuItem = 1,
        swToolbarItem = 2,
    }

    public enum swCommandTabButtonTextDisplayStyle_e
    {
        swCommandTabButton_TextBelow = 1,
    }

    public enum swConstrainedStatus_e
    {
        swFullyConstrained = 1,
        swInvalidSolution = 2,
        swNoSolution = 3,
        swOverConstrained = 4,
        swUnderConstrained = 5,
    }

    public enum swConstraintType_e
    {
        swConstraintType_HORIZONTAL = 4,
        swConstraintType_VERTICAL = 5,
        swConstraintType_TANGENT = 6,
        swConstraintType_PARALLEL = 7,
        swConstraintType_PERPENDICULAR = 8,
        swConstraintType_COINCIDENT = 9,
        swConstraintType_CONCENTRIC = 10,
        swConstraintType_SYMMETRIC = 11,
        swConstraintType_ATMIDDLE = 12,
        swConstraintType_ATINTERSECT = 13,
        swConstraintType_SAMELENGTH = 14,
        swConstraintType_FIXED = 17,
        swConstraintType_COLINEAR = 27,
        swConstraintType_CORADIAL = 28,
    }

    public enum swCosmeticEndConditions_e
    {
        swCosmeticEndConditionBlind = 0,
        swCosmeticEndConditionThrough = 1,
        swCosmeticEndConditionUpToNext = 2,
    }

    /// <summary>
    /// The SolidWorks enumeration has members. This stub declares none, so only an integer cast can
    /// produce a value.
    /// </summary>
    public enum swCreateOrdDimError_e
    {
    }

    public enum swCustomInfoType_e
    {
        swCustomInfoText = 1,
    }

    public enum swCustomPropertyAddOption_e
    {
        swCustomPropertyOnlyIfNew = 1,
        swCustomPropertyReplaceValue = 2,
    }

    public enum swDeleteSelectionOptions_e
    {
        swDelete_Absorbed = 1,
        swDelete_Children = 2,
    }

    public enum swDetCircleShowType_e
    {
        swDetCircleCIRCLE = 1,
    }

    public enum swDimensionDrivenState_e
    {
        swDimensionDriven = 1,
    }

    public enum swDimensionDrivenStates_e
    {
        swDimensionDriven = 1,
    }

    public enum swDimensionParamType_e
    {
        swDimensionParamTypeUnknown = 0,
        swDimensionParamTypeDoubleLinear = 1,
        swDimensionParamTypeDoubleAngular = 2,
        swDimensionParamTypeInteger = 3,
    }

    public enum swDimensionTextParts_e
    {
        swDimensionTextAll = 1,
        swDimensionTextPrefix = 2,
        swDimensionTextAboveAll = 3,
        swDimensionTextCalculatedValue = 4,
        swDimensionTextSufix = 5,
        swDimensionTextSuffix = 6,
        swDimensionTextBelowAll = 7,
    }

    public enum swDimensionType_e
    {
        swOrdinateDimension = 1,
        swLinearDimension = 2,
        swAngularDimension = 3,
        swArcLengthDimension = 4,
        swRadialDimension = 5,
        swDiameterDimension = 6,
        swHorOrdinateDimension = 7,
        swVertOrdinateDimension = 8,
    }

    public enum swDisplayMode_e
    {
        swHIDDEN = 1,
        swHIDDEN_GREYED = 2,
        swSHADED_EDGES = 3,
        swWIREFRAME = 4,
    }

    /// <summary>
    /// SolidWorks numbers these differently: part 1, assembly 2 and drawing 3, with 0 for no
    /// document. Here assembly is 1 and part is 3, so an integer type code taken from the real API
    /// maps to the wrong member in this stub.
    /// </summary>
    public enum swDocumentTypes_e
    {
        swDocASSEMBLY = 1,
        swDocDRAWING = 2,
        swDocPART = 3,
    }

    public enum swDwgPaperSizes_e
    {
        swDwgPaperA0size = 1,
        swDwgPaperA1size = 2,
        swDwgPaperA2size = 3,
        swDwgPaperA3size = 4,
        swDwgPaperA4size = 5,
        swDwgPaperAsize = 6,
        swDwgPaperBsize = 7,
        swDwgPaperCsize = 8,
        swDwgPaperDsize = 9,
    }

    public enum swDwgTemplates_e
    {
        swDwgTemplateCustom = 1,
        swDwgTemplateNone = 0,
    }

    /// <summary>
    /// In SolidWorks, blind is 0 and the other end conditions take other numbers. Here blind is 1
    /// and mid plane is 2, so raw integers do not match between the stub and the real enumeration.
    /// </summary>
    public enum swEndConditions_e
    {
        swEndCondBlind = 1,
        swEndCondMidPlane = 2,
        swEndCondThroughAll = 3,
        swEndCondUpToNext = 4,
    }

    public enum swFeatureError_e
    {
        swFeatureErrorNone = 0,
        swFeatureErrorProfileNotClosed = 1,
        swFeatureErrorNoIntersection = 2,
        swFeatureErrorMateOverDefined = 3,
    }

    public enum swGeoCharacteristic_e
    {
        swGeoAngularity = 1,
        swGeoCircularRunout = 2,
        swGeoCircularity = 3,
        swGeoConcentricity = 4,
        swGeoCylindricity = 5,
        swGeoFlatness = 6,
        swGeoParallelism = 7,
        swGeoPerpendicularity = 8,
        swGeoPosition = 9,
        swGeoProfileLine = 10,
        swGeoProfileSurface = 11,
        swGeoStraightness = 12,
        swGeoSymmetry = 13,
        swGeoTotalRunout = 14,
    }

    public enum swImportModelItemsSource_e
    {
        swImportModelItemsFromEntireModel = 1,
    }

    public enum swInConfigurationOpts_e
    {
        swThisConfiguration = 1,
    }

    public enum swInsertAnnotation_e
    {
        swInsertDimensionsMarkedForDrawing = 1,
    }

    public enum swLeaderStyle_e
    {
        swSTRAIGHT = 1,
    }

    public enum swLineWeights_e
    {
        swLW_CUSTOM = 1,
        swLW_THIN = 2,
    }

    public enum swMateAlign_e
    {
        swMateALIGN_ALIGNED = 1,
        swMateALIGN_ANTI_ALIGNED = 2,
        swMateALIGN_CLOSEST = 3,
        swMateAlignALIGNED = 4,
        swMateAlignANTI_ALIGNED = 5,
    }

    /// <summary>
    /// SolidWorks starts this enumeration at coincident 0 and gives angle and distance higher
    /// codes. This stub numbers alphabetically from angle 1, so mate type integers read from
    /// SolidWorks give other members here.
    /// </summary>
    public enum swMateType_e
    {
        swMateANGLE = 1,
        swMateCOINCIDENT = 2,
        swMateCONCENTRIC = 3,
        swMateDISTANCE = 4,
        swMateLOCK = 5,
        swMatePARALLEL = 6,
        swMatePERPENDICULAR = 7,
        swMateTANGENT = 8,
        swMateWIDTH = 9,
    }

    public enum swNumberingType_e
    {
        swNumberingType_Detailed = 1,
    }

    public enum swOpenDocOptions_e
    {
        swOpenDocOptions_Silent = 1,
    }

    public enum swRebuildOnActivation_e
    {
        swDontRebuildActiveDoc = 1,
    }

    public enum swRefPlaneReferenceConstraints_e
    {
        swRefPlaneReferenceConstraint_Angle = 1,
        swRefPlaneReferenceConstraint_Coincident = 2,
        swRefPlaneReferenceConstraint_Distance = 4,
        swRefPlaneReferenceConstraint_OptionFlip = 8,
    }

    public enum swSaveAsOptions_e
    {
        swSaveAsOptions_Silent = 1,
    }

    public enum swSaveAsVersion_e
    {
        swSaveAsCurrentVersion = 1,
    }

    public enum swSelectOption_e
    {
        swSelectOptionDefault = 1,
    }

    public enum swSetValueInConfiguration_e
    {
        swSetValue_InAllConfigurations = 1,
    }

    public enum swSetValueReturnStatus_e
    {
        swSetValue_Successful = 0,
        swSetValue_InvalidValue = 2,
        swSetValue_DrivenDimension = 3,
    }

    public enum swSketchSegments_e
    {
        swSketchARC = 1,
        swSketchELLIPSE = 2,
        swSketchLINE = 3,
        swSketchPARABOLA = 4,
        swSketchSPLINE = 5,
        swSketchTEXT = 6,
    }

    public enum swSketchSlotCreationType_e
    {
        swSketchSlotCreationType_line = 1,
    }

    public enum swSketchSlotLengthType_e
    {
        swSketchSlotLengthType_CenterCenter = 1,
    }

    /// <summary>
    /// In SolidWorks, isometric is 7, after the six orthographic views starting with front at 1.
    /// This stub defines only isometric, as 1.
    /// </summary>
    public enum swStandardViews_e
    {
        swIsometricView = 1,
    }

    public enum swStartConditions_e
    {
        swStartOffset = 1,
        swStartSketchPlane = 2,
    }

    public enum swTableAnnotationType_e
    {
        swTableAnnotation_HoleChart = 1,
        swTableAnnotation_BillOfMaterials = 2,
    }

    public enum swTextJustification_e
    {
        swTextJustificationCenter = 1,
    }

    public enum swTolType_e
    {
        swTolBILAT = 1,
        swTolFIT = 2,
        swTolLIMIT = 3,
        swTolMETRIC = 4,
        swTolNONE = 5,
        swTolSYMMETRIC = 6,
    }

    public enum swTwistControlType_e
    {
        swTwistControlFollowPath = 1,
        swTwistControlKeepNormalConstant = 2,
    }

    public enum swUserPreferenceDoubleValue_e
    {
        swLineFontVisibleEdgesThicknessCustom = 1,
        swLineFontSectionLineThicknessCustom = 2,
        swLineFontDetailCircleThicknessCustom = 3,
        swLineFontDetailBorderThicknessCustom = 4,
        swLineFontHiddenEdgesThicknessCustom = 5,
        swLineFontDimensionsThicknessCustom = 6,
        swLineFontConstructionCurvesThicknessCustom = 7,
        swLineFontCrosshatchThicknessCustom = 8,
        swLineFontTangentEdgesThicknessCustom = 9,
        swLineFontCosmeticThreadThicknessCustom = 10,
        swLineFontViewArrowThicknessCustom = 11,
    }

    public enum swUserPreferenceIntegerValue_e
    {
        swLineFontVisibleEdgesThickness = 1,
        swLineFontSectionLineThickness = 2,
        swLineFontDetailCircleThickness = 3,
        swLineFontDetailBorderThickness = 4,
        swLineFontHiddenEdgesThickness = 5,
        swLineFontDimensionsThickness = 6,
        swLineFontConstructionCurvesThickness = 7,
        swLineFontCrosshatchThickness = 8,
        swLineFontTangentEdgesThickness = 9,
        swLineFontCosmeticThreadThickness = 10,
        swLineFontViewArrowThickness = 11,
        swDetailingHoleTableBorderLineWeight = 12,
        swDetailingHoleTableGridLineWeight = 13,
        swDetailingGeneralTableBorderLineWeight = 14,
        swDetailingGeneralTableGridLineWeight = 15,
        swDetailingTitleBlockTableBorderLineWeight = 16,
        swDetailingTitleBlockTableGridLineWeight = 17,
    }

    /// <summary>
    /// Empty in this stub, unlike the SolidWorks enumeration, which lists many preference options.
    /// Any value here has to come from an integer cast.
    /// </summary>
    public enum swUserPreferenceOption_e
    {
    }

    public enum swUserPreferenceStringValue_e
    {
        swDefaultTemplateAssembly = 1,
        swDefaultTemplatePart = 8,
    }

    public enum swUserPreferenceToggle_e
    {
        swInputDimValOnCreate = 1,
        swDisplayLineWeight = 2,
        swPrintLineWeight = 3,
    }

    public enum swViewDisplayMode_e
    {
        swViewDisplayMode_ShadedWithEdges = 1,
    }

    public enum swViewEntityType_e
    {
        swViewEntityType_Edge = 1,
        swViewEntityType_Face = 2,
        swViewEntityType_SilhouetteEdge = 3,
        swViewEntityType_Vertex = 4,
    }

    public enum swHelixDefinedBy_e
    {
        swHelixDefinedByPitchAndRevolution = 1,
    }

    public enum swWzdGeneralHoleTypes_e
    {
        swWzdCounterBore = 0,
        swWzdCounterSink = 1,
        swWzdHole = 2,
        swWzdTap = 4,
    }

    public enum swWzdHoleStandards_e
    {
        swStandardAnsiInch = 0,
        swStandardAnsiMetric = 1,
        swStandardDIN = 3,
        swStandardJIS = 4,
        swStandardISO = 8,
    }
}
