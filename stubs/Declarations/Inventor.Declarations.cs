// Stand-in declarations for the CAD host's interop types that the first commit uses but does not declare.
// The host's own interop assembly can't be had here. These are plain interfaces, enums and delegates with only the
// members the code calls (signatures inferred from the callers); compiled once into PropertyTools.dll.
using System;
using System.Collections;
using stdole;

namespace Inventor
{
    public interface _Document : Document
    {
    }

    public interface ApplicationEvents : ApplicationEventsSink_Event
    {
    }

    public interface ApplicationEventsSink_Event
    {
        event ApplicationEventsSink_OnNewDocumentEventHandler OnNewDocument;
        event ApplicationEventsSink_OnOpenDocumentEventHandler OnOpenDocument;
        event ApplicationEventsSink_OnActivateDocumentEventHandler OnActivateDocument;
        event ApplicationEventsSink_OnReadyEventHandler OnReady;
        event ApplicationEventsSink_OnSaveDocumentEventHandler OnSaveDocument;
        event ApplicationEventsSink_OnApplicationOptionChangeEventHandler OnApplicationOptionChange;
        event ApplicationEventsSink_OnDocumentChangeEventHandler OnDocumentChange;
    }

    public delegate void ApplicationEventsSink_OnActivateDocumentEventHandler(_Document DocumentObject, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);

    public delegate void ApplicationEventsSink_OnApplicationOptionChangeEventHandler(EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);

    public delegate void ApplicationEventsSink_OnNewDocumentEventHandler(_Document DocumentObject, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);

    public delegate void ApplicationEventsSink_OnOpenDocumentEventHandler(_Document DocumentObject, string FullDocumentName, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);

    public delegate void ApplicationEventsSink_OnReadyEventHandler(EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);

    public delegate void ApplicationEventsSink_OnSaveDocumentEventHandler(_Document DocumentObject, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);

    public interface Arc3d
    {
    }

    public interface AssemblyComponentDefinition : ComponentDefinition
    {
        BOM BOM { get; }
        BOMStructureEnum BOMStructure { get; set; }
        AssemblyConstraints Constraints { get; }
        GeometryIntent CreateGeometryIntent(object Geometry, object Intent = null);
        void FindUsingRay(Point RayStartPoint, UnitVector RayDirection, double Radius, out ObjectsEnumerator FoundEntities, out ObjectsEnumerator LocationPoints, bool FindFirstOnly = false);
        AssemblyJoints Joints { get; }
        ComponentOccurrences Occurrences { get; }
        Parameters Parameters { get; }
        Box RangeBox { get; }
    }

    public interface AssemblyConstraint
    {
        object ConstraintLimits { get; }
        void Delete();
        object EntityOne { get; }
        object EntityTwo { get; }
        GeometryIntent GeometryOne { get; }
        GeometryIntent GeometryTwo { get; }
        void GetReferenceKey(ref byte[] ReferenceKey, int KeyContext = 0);
        string Name { get; set; }
        ComponentOccurrence OccurrenceOne { get; }
        ComponentOccurrence OccurrenceTwo { get; }
        AssemblyComponentDefinition Parent { get; }
        bool Suppressed { get; set; }
        ObjectTypeEnum Type { get; }
    }

    public interface AssemblyConstraints : IEnumerable
    {
        MateConstraint AddMateConstraint(object EntityOne, object EntityTwo, object Offset, InferredTypeEnum EntityOneInferenceType = InferredTypeEnum.kNoInference, InferredTypeEnum EntityTwoInferenceType = InferredTypeEnum.kNoInference, object BiasPointOne = null, object BiasPointTwo = null);
        MateConstraint AddMateConstraint2(object EntityOne, object EntityTwo, object Offset, InferredTypeEnum EntityOneInferenceType, InferredTypeEnum EntityTwoInferenceType, MateConstraintSolutionTypeEnum SolutionType, object BiasPointOne = null, object BiasPointTwo = null);
        FlushConstraint AddFlushConstraint(object EntityOne, object EntityTwo, object Offset, object BiasPointOne = null, object BiasPointTwo = null);
        AngleConstraint AddAngleConstraint(object EntityOne, object EntityTwo, object Angle, AngleConstraintSolutionTypeEnum SolutionType, object ReferenceVectorEntity = null, object BiasPointOne = null, object BiasPointTwo = null);
        InsertConstraint AddInsertConstraint2(object EntityOne, object EntityTwo, bool AxesOpposed, object Distance, object LockRotation = null, object BiasPointOne = null, object BiasPointTwo = null);
        TangentConstraint AddTangentConstraint(object EntityOne, object EntityTwo, bool InsideTangency, object Offset, object BiasPointOne = null, object BiasPointTwo = null);
        AssemblySymmetryConstraint AddSymmetryConstraint(object EntityOne, object EntityTwo, object SymmetryPlane, InferredTypeEnum EntityOneInferenceType, InferredTypeEnum EntityTwoInferenceType, bool NormalsOpposed);
    }

    public interface AssemblyJoint
    {
        AssemblyJointDefinition Definition { get; }
        void GetReferenceKey(ref byte[] ReferenceKey, int KeyContext = 0);
        bool Locked { get; set; }
        string Name { get; set; }
        ComponentOccurrence OccurrenceOne { get; }
        ComponentOccurrence OccurrenceTwo { get; }
        bool Suppressed { get; set; }
    }

    public interface AssemblyJointDefinition
    {
        object AngularPosition { get; set; }
        object AngularPositionEndLimit { get; set; }
        object AngularPositionStartLimit { get; set; }
        bool FlipAlignmentDirection { get; set; }
        bool FlipOriginDirection { get; set; }
        object Gap { get; set; }
        bool HasAngularPositionLimits { get; set; }
        bool HasLinearPositionEndLimit { get; set; }
        bool HasLinearPositionStartLimit { get; set; }
        JointTypeEnum JointType { get; }
        object LinearPosition { get; set; }
        object LinearPositionEndLimit { get; set; }
        object LinearPositionStartLimit { get; set; }
        GeometryIntent OriginOne { get; set; }
        GeometryIntent OriginTwo { get; set; }
    }

    public interface AssemblyJoints : IEnumerable
    {
        AssemblyJoint Add(AssemblyJointDefinition AssemblyJointDefinition);
        AssemblyJointDefinition CreateAssemblyJointDefinition(JointTypeEnum JointType, object OriginOne, object OriginTwo);
    }

    public interface AssemblyOptions
    {
        bool DeferUpdate { get; set; }
    }

    public interface AssemblySymmetryConstraint : AssemblyConstraint
    {
        InferredTypeEnum EntityOneInferredType { get; }
        InferredTypeEnum EntityTwoInferredType { get; }
        bool NormalsOpposed { get; }
        object SymmetryPlane { get; }
    }

    public interface Asset
    {
        string DisplayName { get; }
        string Name { get; }
    }

    public interface AssetLibraries : IEnumerable
    {
        int Count { get; }
        AssetLibrary this[object Index] { get; }
    }

    public interface AssetLibrary
    {
        string DisplayName { get; }
        AssetsEnumerator MaterialAssets { get; }
    }

    public interface AssetsEnumerator : IEnumerable
    {
        int Count { get; }
        Asset this[object Index] { get; }
    }

    public interface Balloon
    {
    }

    public interface BOM
    {
        BOMViews BOMViews { get; }
        bool PartsOnlyViewEnabled { get; set; }
        bool StructuredViewEnabled { get; set; }
    }

    public interface BOMRow
    {
        BOMRowsEnumerator ChildRows { get; }
        ComponentDefinitionsEnumerator ComponentDefinitions { get; }
        ComponentOccurrencesEnumerator ComponentOccurrences { get; }
        int ItemQuantity { get; }
        string TotalQuantity { get; }
    }

    public interface BOMRowsEnumerator : IEnumerable
    {
        int Count { get; }
        BOMRow this[int Index] { get; }
    }

    public enum BOMStructureEnum
    {
        kDefaultBOMStructure = 51969,
        kNormalBOMStructure = 51970,
        kPhantomBOMStructure = 51971,
        kReferenceBOMStructure = 51972,
        kPurchasedBOMStructure = 51973,
        kInseparableBOMStructure = 51974,
        kVariesBOMStructure = 51975,
    }

    public interface BOMView
    {
        BOMRowsEnumerator BOMRows { get; }
        BOMViewTypeEnum ViewType { get; }
    }

    public interface BOMViews : IEnumerable
    {
        int Count { get; }
        BOMView this[object Index] { get; }
    }

    public enum BOMViewTypeEnum
    {
        kPartsOnlyBOMViewType = 0,
        kStructuredBOMViewType = 1,
    }

    public enum BooleanTypeEnum
    {
        kBooleanTypeUnion = 0,
    }

    public interface Box
    {
        Point MaxPoint { get; }
        Point MinPoint { get; }
    }

    public interface ButtonDefinition : ControlDefinition, ButtonDefinitionSink_Event
    {
        void Delete();
        bool Enabled { get; set; }
        IPictureDisp LargeIcon { get; set; }
        IPictureDisp StandardIcon { get; set; }
        bool Pressed { get; set; }
    }

    public interface ButtonDefinitionSink_Event
    {
        event ButtonDefinitionSink_OnExecuteEventHandler OnExecute;
    }

    public delegate void ButtonDefinitionSink_OnExecuteEventHandler(NameValueMap Context);

    public enum ButtonDisplayEnum
    {
        kDisplayTextInLearningMode = 0,
    }

    public interface Camera
    {
        Point Eye { get; set; }
        Point Target { get; set; }
        bool Perspective { get; set; }
        Point2d ModelToViewSpace(Point ModelPoint);
        Point ViewToModelSpace(Point2d ViewPoint);
    }

    public interface Centerline
    {
    }

    public interface Centermark
    {
    }

    public interface Circle
    {
    }

    public interface ClientGraphics : IEnumerable
    {
        int Count { get; }
        GraphicsNode AddNode(int NodeId);
        GraphicsNode this[int Index] { get; }
    }

    public interface Color
    {
        byte Red { get; set; }
        byte Green { get; set; }
        byte Blue { get; set; }
    }

    public enum ColorBindingEnum
    {
        kOverallColor = 0,
    }

    public interface CommandControl
    {
        CommandControls ChildControls { get; }
        ControlDefinition ControlDefinition { get; }
        void Delete();
        string DisplayName { get; }
        ControlDefinition DisplayedControl { get; }
        string InternalName { get; }
        bool UseLargeIcon { get; set; }
    }

    public interface CommandControls : IEnumerable
    {
        int Count { get; }
        CommandControl this[object Index] { get; }
        CommandControl AddButton(ButtonDefinition ButtonDefinition, bool UseLargeIcon = false, bool ShowText = true, string TargetControlInternalName = "", bool InsertBeforeTargetControl = false);
        CommandControl AddSplitButtonMRU(ObjectCollection ButtonDefinitions, bool UseLargeIcon = false, bool ShowText = true, string TargetControlInternalName = "", bool InsertBeforeTargetControl = false);
    }

    public interface CommandManager
    {
        ControlDefinitions ControlDefinitions { get; }
        InteractionEvents CreateInteractionEvents();
        UserInputEvents UserInputEvents { get; }
        object Pick(SelectionFilterEnum SelectionFilter, string Prompt);
        void StopActiveCommand();
    }

    public enum CommandTypesEnum
    {
        kQueryOnlyCmdType = 0,
        kShapeEditCmdType = 1,
    }

    public interface ComponentDefinition
    {
        Document Document { get; }
    }

    public interface ComponentDefinitionsEnumerator : IEnumerable
    {
        int Count { get; }
        ComponentDefinition this[int Index] { get; }
    }

    public interface ComponentOccurrence
    {
        void CreateGeometryProxy(object Geometry, out object Result);
        ComponentDefinition Definition { get; }
        DocumentTypeEnum DefinitionDocumentType { get; }
        string Name { get; set; }
        ComponentOccurrence ParentOccurrence { get; }
        DocumentDescriptor ReferencedDocumentDescriptor { get; }
        void Replace(string FileName, bool ReplaceAll);
        ComponentOccurrencesEnumerator SubOccurrences { get; }
        bool Suppressed { get; }
        Matrix Transformation { get; }
        bool Visible { get; set; }
    }

    public interface ComponentOccurrences : IEnumerable
    {
        int Count { get; }
        ComponentOccurrence this[int Index] { get; }
        ComponentOccurrence AddByComponentDefinition(ComponentDefinition CompDef, Matrix Position);
    }

    public interface ComponentOccurrencesEnumerator : IEnumerable
    {
        int Count { get; }
        ComponentOccurrence this[int Index] { get; }
    }

    public interface ControlDefinition
    {
        string InternalName { get; }
        void Execute();
    }

    public interface ControlDefinitions : IEnumerable
    {
        ButtonDefinition AddButtonDefinition(string DisplayName, string InternalName, CommandTypesEnum Classification, object ClientId = null, string DescriptionText = "", string ToolTipText = "", object StandardIcon = null, object LargeIcon = null, ButtonDisplayEnum ButtonDisplay = ButtonDisplayEnum.kDisplayTextInLearningMode);
        ControlDefinition this[object Index] { get; }
    }

    public interface CustomPropertyFormat
    {
        CustomPropertyPrecisionEnum Precision { get; set; }
        CustomPropertyTypeEnum PropertyType { get; set; }
        bool ShowLeadingZeros { get; set; }
        bool ShowTrailingZeros { get; set; }
        bool ShowUnitsString { get; set; }
        void set_Units(object Units);
    }

    public enum CustomPropertyPrecisionEnum
    {
        kZeroDecimalPlacePrecision = 0,
        kOneDecimalPlacePrecision = 1,
        kTwoDecimalPlacesPrecision = 2,
        kThreeDecimalPlacesPrecision = 3,
        kFourDecimalPlacesPrecision = 4,
        kFiveDecimalPlacesPrecision = 5,
        kSixDecimalPlacesPrecision = 6,
        kSevenDecimalPlacesPrecision = 7,
        kEightDecimalPlacesPrecision = 8,
    }

    public enum CustomPropertyTypeEnum
    {
        kTextPropertyType = 0,
    }

    public interface DockableWindow
    {
        void AddChild(IntPtr HWND);
        string Caption { get; set; }
        DockingStateEnum DockingState { get; set; }
        int Height { get; set; }
        bool IsCustomized { get; }
        int Left { get; }
        void SetMinimumSize(int Height, int Width);
        string Title { get; set; }
        int Top { get; }
        bool UserClosed { get; }
        bool Visible { get; set; }
        int Width { get; set; }
    }

    public interface DockableWindows : IEnumerable
    {
        DockableWindow Add(string ClientId, string InternalName, string Title);
        DockableWindow this[object Index] { get; }
    }

    /// <summary>
    /// This stub enum declares no members, so only casts of raw integers can produce or name its
    /// values; Inventor's DockingStateEnum defines named docking states such as floating and docked
    /// to the left or right.
    /// </summary>
    public enum DockingStateEnum
    {
    }

    public interface DocumentDescriptor
    {
        string FullDocumentName { get; }
        object ReferencedDocument { get; }
        FileDescriptor ReferencedFileDescriptor { get; }
    }

    public interface Documents : IEnumerable
    {
        _Document Open(string FullDocumentName, bool OpenVisible = true);
    }

    /// <summary>
    /// The stub numbers these members from zero, with assembly ahead of part. Inventor's
    /// DocumentTypeEnum starts at a large nonzero base and places part ahead of assembly.
    /// Comparisons by member name behave alike in both, but a raw integer stored, logged or cast
    /// against this stub does not match Inventor's value for the same document type.
    /// </summary>
    public enum DocumentTypeEnum
    {
        kUnknownDocumentObject = 0,
        kAssemblyDocumentObject = 1,
        kDrawingDocumentObject = 2,
        kNoDocument = 3,
        kPartDocumentObject = 4,
        kPresentationDocumentObject = 5,
    }

    public interface DrawingCurve
    {
        object ModelGeometry { get; }
    }

    public interface DrawingCurveSegment
    {
        DrawingCurve Parent { get; }
    }

    public interface DrawingDimension
    {
    }

    public interface DrawingDocument : _Document
    {
        Sheet ActiveSheet { get; }
        Sheets Sheets { get; }
    }

    public interface DrawingNote
    {
    }

    public interface DrawingView
    {
        string Name { get; }
        DocumentDescriptor ReferencedDocumentDescriptor { get; }
    }

    public interface DrawingViews : IEnumerable
    {
    }

    public interface Edge
    {
    }

    public interface Environment
    {
    }

    public enum EnvironmentStateEnum
    {
        kActivateEnvironmentState = 0,
    }

    public enum EnvironmentTypesEnum
    {
    }

    /// <summary>
    /// The stub gives kBefore zero and kAfter one. Inventor's EventTimingEnum uses large nonzero
    /// values and also defines an abort timing, which this stub lacks. Event handlers that test the
    /// member by name work the same way; code that relies on the integer value or on a zero default
    /// does not.
    /// </summary>
    public enum EventTimingEnum
    {
        kBefore = 0,
        kAfter = 1,
    }

    public interface Face
    {
        SurfaceEvaluator Evaluator { get; }
        SurfaceBody Parent { get; }
    }

    public interface Faces : IEnumerable
    {
    }

    public interface FileDescriptor
    {
        void ReplaceReference(string FullFileName);
    }

    public interface FileDialog
    {
        bool CancelError { get; set; }
        string DialogTitle { get; set; }
        string FileName { get; set; }
        string Filter { get; set; }
        string InitialDirectory { get; set; }
        void ShowSave();
    }

    public interface FlatPattern
    {
        double Length { get; }
        double Width { get; }
    }

    public interface FlushConstraint : AssemblyConstraint
    {
        Parameter Offset { get; }
    }

    public interface GeneralOptions
    {
    }

    public interface GenericObject
    {
    }

    public interface GeometryIntent
    {
        object Geometry { get; }
        object Intent { get; }
    }

    public interface InteractionEvents : InteractionEventsSink_Event
    {
        InteractionGraphics InteractionGraphics { get; }
        MouseEvents MouseEvents { get; }
        void Start();
        void Stop();
    }

    /// <summary>
    /// This stub enum is empty, so the joint type passed to CreateAssemblyJointDefinition can only
    /// come from a cast integer. Inventor's JointTypeEnum names each joint kind, for example rigid,
    /// rotational and slider.
    /// </summary>
    public enum JointTypeEnum
    {
    }

    public interface ModelAnnotation
    {
    }

    public interface MouseEvents : MouseEventsSink_Event
    {
        bool MouseMoveEnabled { get; set; }
    }

    public interface MouseEventsSink_Event
    {
        event MouseEventsSink_OnMouseClickEventHandler OnMouseClick;
        event MouseEventsSink_OnMouseMoveEventHandler OnMouseMove;
    }

    public delegate void MouseEventsSink_OnMouseClickEventHandler(MouseButtonEnum Button, ShiftStateEnum ShiftKeys, Point ModelPosition, Point2d ViewPosition, View View);

    public delegate void MouseEventsSink_OnMouseMoveEventHandler(MouseButtonEnum Button, ShiftStateEnum ShiftKeys, Point ModelPosition, Point2d ViewPosition, View View);

    public interface NameValueMap
    {
    }

    public interface ObjectCollection : IEnumerable
    {
        int Count { get; }
        void Add(object Entity);
    }

    public interface ObjectsEnumerator : IEnumerable
    {
        int Count { get; }
        object this[int Index] { get; }
    }

    /// <summary>
    /// The stub numbers these object types consecutively from zero in alphabetical order.
    /// Inventor's ObjectTypeEnum uses large, widely spaced values that follow no such order. A
    /// switch on Type by member name picks the same branch in both, but any arithmetic, range test
    /// or stored integer built against this stub gives different results in the host.
    /// </summary>
    public enum ObjectTypeEnum
    {
        kAngleConstraintObject = 0,
        kEdgeObject = 1,
        kEdgeProxyObject = 2,
        kFaceObject = 3,
        kFaceProxyObject = 4,
        kFlushConstraintObject = 5,
        kInsertConstraintObject = 6,
        kMateConstraintObject = 7,
        kSymmetryConstraintObject = 8,
        kTangentConstraintObject = 9,
        kVertexObject = 10,
        kVertexProxyObject = 11,
        kWorkAxisObject = 12,
        kWorkAxisProxyObject = 13,
        kWorkPlaneObject = 14,
        kWorkPlaneProxyObject = 15,
        kWorkPointObject = 16,
        kWorkPointProxyObject = 17,
    }

    public interface OrientedBox
    {
        Vector DirectionOne { get; }
        Vector DirectionTwo { get; }
        Vector DirectionThree { get; }
    }

    public interface Parameter
    {
        string Expression { get; set; }
        double Value { get; set; }
    }

    public interface Parameters : IEnumerable
    {
        UserParameters UserParameters { get; }
    }

    public interface PartComponentDefinition : ComponentDefinition
    {
        void FindUsingRay(Point RayStartPoint, UnitVector RayDirection, double Radius, out ObjectsEnumerator FoundEntities, out ObjectsEnumerator LocationPoints, bool FindFirstOnly = false);
        SurfaceBodies SurfaceBodies { get; }
        WorkAxes WorkAxes { get; }
        WorkPlanes WorkPlanes { get; }
        WorkPoints WorkPoints { get; }
        Parameters Parameters { get; }
        Box RangeBox { get; }
        BOMStructureEnum BOMStructure { get; set; }
        bool IsContentMember { get; }
        Material Material { get; set; }
    }

    public interface PartDocument : _Document
    {
        PartComponentDefinition ComponentDefinition { get; }
        Asset ActiveMaterial { get; set; }
    }

    public interface PartsList
    {
    }

    public interface Point
    {
        double X { get; set; }
        double Y { get; set; }
        double Z { get; set; }
        Point Copy();
        double DistanceTo(Point Point);
        void TranslateBy(Vector Vector);
        Vector VectorTo(Point Point);
    }

    public interface Point2d
    {
        double X { get; set; }
        double Y { get; set; }
    }

    public interface Property
    {
        string Name { get; }
        object Value { get; set; }
    }

    public interface PropertySet : IEnumerable
    {
        Property Add(object PropValue, object Name = null, object PropId = null);
        Property this[object Index] { get; }
    }

    public interface PropertySets : IEnumerable
    {
        PropertySet Add(string Name, object InternalName = null);
        PropertySet this[object Index] { get; }
    }

    public interface ReferenceKeyManager
    {
        object BindKeyToObject(ref byte[] ReferenceKey, int KeyContext, out object MatchType);
        int CreateKeyContext();
    }

    public interface Ribbon
    {
        RibbonTabs RibbonTabs { get; }
    }

    public interface RibbonPanel
    {
        CommandControls CommandControls { get; }
        void Delete();
        string InternalName { get; }
    }

    public interface RibbonPanels : IEnumerable
    {
        int Count { get; }
        RibbonPanel this[object Index] { get; }
        RibbonPanel Add(string DisplayName, string InternalName, string ClientId, string TargetPanelInternalName = "", bool InsertBeforeTargetPanel = false);
    }

    public interface Ribbons : IEnumerable
    {
        Ribbon this[object Index] { get; }
    }

    public interface RibbonTab
    {
        void Delete();
        string DisplayName { get; }
        string InternalName { get; }
        RibbonPanels RibbonPanels { get; }
    }

    public interface RibbonTabs : IEnumerable
    {
        RibbonTab Add(string DisplayName, string InternalName, string ClientId, string TargetTabInternalName = "", bool InsertBeforeTargetTab = false, bool Contextual = false);
    }

    /// <summary>
    /// This stub enum has no members, unlike Inventor's, which names the device that made a
    /// selection. The selection handlers that take it can only pass it along or compare it against
    /// cast integers.
    /// </summary>
    public enum SelectionDeviceEnum
    {
    }

    public enum SelectionFilterEnum
    {
        kAssemblyOccurrenceFilter = 0,
    }

    public enum SelectionPriorityEnum
    {
        kComponentSelectionPriority = 0,
        kEdgeAndFaceSelectionPriority = 1,
        kPartSelectionPriority = 2,
    }

    public interface SelectSet : IEnumerable
    {
        int Count { get; }
        void Clear();
        object this[int Index] { get; }
        void Select(object Entity);
    }

    public interface Sheet
    {
        DrawingViews DrawingViews { get; }
    }

    public interface SheetMetalComponentDefinition : PartComponentDefinition
    {
        FlatPattern FlatPattern { get; }
        bool HasFlatPattern { get; }
        Parameter Thickness { get; }
    }

    public interface Sheets : IEnumerable
    {
    }

    /// <summary>
    /// This stub declares no members, while Inventor's ShiftStateEnum names the modifier keys held
    /// during a mouse event. Mouse click and move handlers built against it therefore cannot test
    /// for a particular key by name.
    /// </summary>
    public enum ShiftStateEnum
    {
    }

    public interface Sketch
    {
    }

    public interface Sketch3D
    {
    }

    public interface SketchEntity
    {
    }

    public interface SketchLine
    {
    }

    public interface SoftwareVersion
    {
        string DisplayVersion { get; }
        int BuildIdentifier { get; }
    }

    /// <summary>
    /// This stub enum is empty, while Inventor's SolutionNatureEnum names the kinds of solution
    /// GetParamAtPoint reports. An array of it allocated here holds only the zero default until the
    /// evaluator fills it.
    /// </summary>
    public enum SolutionNatureEnum
    {
    }

    public interface SurfaceBodies : IEnumerable
    {
        int Count { get; }
    }

    public interface SurfaceBody
    {
        Faces Faces { get; }
        void FindUsingRay(Point RayStartPoint, UnitVector RayDirection, double Radius, out ObjectsEnumerator FoundEntities, out ObjectsEnumerator LocationPoints, bool FindFirstOnly = false);
        bool IsSolid { get; }
        OrientedBox OrientedMinimumRangeBox { get; }
        object Parent { get; }
    }

    public interface SurfaceEvaluator
    {
        void GetNormalAtPoint(ref double[] Points, ref double[] Normals);
        void GetParamAtPoint(ref double[] Points, ref double[] GuessParams, ref double[] MaximumDeviations, ref double[] Params, ref SolutionNatureEnum[] SolutionNatures);
        void GetNormal(ref double[] Params, ref double[] Normals);
    }

    public enum SurfaceTypeEnum
    {
        kBSplineSurface = 0,
        kConeSurface = 1,
        kCylinderSurface = 2,
        kEllipticalCylinderSurface = 3,
        kTorusSurface = 4,
        kSphereSurface = 5,
    }

    public interface TangentConstraint : AssemblyConstraint
    {
        bool InsideTangency { get; }
        Parameter Offset { get; }
    }

    public interface Theme
    {
        string Name { get; }
    }

    public enum UnitsTypeEnum
    {
        kDefaultDisplayAngleUnits = 0,
        kDefaultDisplayAngularUnits = 1,
        kDefaultDisplayLengthUnits = 2,
        kRadianAngleUnits = 3,
        kDefaultDisplayMassUnits = 4,
        kKilogramMassUnits = 5,
        kGramMassUnits = 6,
        kLbMassMassUnits = 7,
        kSlugMassUnits = 8,
    }

    public interface UserInputEvents : UserInputEventsSink_Event
    {
    }

    public interface UserInputEventsSink
    {
    }

    public delegate void UserInputEventsSink_OnPreSelectEventHandler(ref object PreSelectEntity, out bool DoHighlight, ref ObjectCollection MorePreSelectEntities, SelectionDeviceEnum SelectionDevice, Point ModelPosition, Point2d ViewPosition, View View);

    public delegate void UserInputEventsSink_OnSelectEventHandler(ObjectsEnumerator JustSelectedEntities, ref ObjectCollection MorePreSelectEntities, SelectionDeviceEnum SelectionDevice, Point ModelPosition, Point2d ViewPosition, View View);

    public delegate void UserInputEventsSink_OnUnSelectEventHandler(ObjectsEnumerator JustSelectedEntities, SelectionDeviceEnum SelectionDevice, Point ModelPosition, Point2d ViewPosition, View View);

    public interface UserInterfaceEvents : UserInterfaceEventsSink_Event
    {
    }

    public interface Vector
    {
        double X { get; set; }
        double Y { get; set; }
        double Z { get; set; }
        UnitVector AsUnitVector();
        Vector Copy();
        void ScaleBy(double Scale);
        double Length { get; }
    }

    public interface WeldmentComponentDefinition : AssemblyComponentDefinition
    {
    }

    public interface WorkAxis
    {
    }

    public interface WorkPlane
    {
    }

    public interface WorkPoint
    {
    }
}
