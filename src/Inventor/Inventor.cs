/*
 * Declares the .NET view of the host application's COM automation interfaces and enums. Each
 * interface is ComImport with InterfaceIsIDispatch, so every member call goes through IDispatch
 * using its DispId, and the Guid plus TypeIdentifier let the runtime treat these types as
 * equivalent to the host's own definitions. Control enters through
 * ApplicationAddInServer.Activate, which receives an ApplicationAddInSite. The site's Application
 * property then leads to documents, events, options, commands and the list of add-ins. Event calls
 * run the other way, from the host into an object implementing ApplicationEventsSink. Interfaces
 * and enums hold no state; every property read is a call into the host.
 */
namespace Inventor
{
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Values cross the COM boundary as plain integers, so each must stay exactly as declared.
    /// Declaration order differs from numeric order: kUndirectedSolution (0x13302) lies between the
    /// other two, so code must not assume members are sequential by position.
    /// </summary>
    [Guid("082C501F-1830-4281-A92D-1B2E747525A5"), TypeIdentifier("D98A091D-3A0F-4C3E-B36E-61F62068D488", "Inventor.AngleConstraintSolutionTypeEnum")]
    public enum AngleConstraintSolutionTypeEnum
    {
        kDirectedSolution = 0x13301,
        kReferenceVectorSolution = 0x13303,
        kUndirectedSolution = 0x13302
    }

    /// <summary>
    /// Read-only view of an angle constraint. Angle yields a Parameter object rather than a number,
    /// so reading or changing the angle goes through that object. SolutionType reports which of the
    /// three enum cases the constraint uses.
    /// </summary>
    [TypeIdentifier]
    [Guid("9048CE40-F6A5-422D-A816-CBE5E03B28D6")]
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface AngleConstraint : AssemblyConstraint
    {
        [DispId(0x06000701)]
        Parameter Angle { [DispId(0x06000701), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Typed as object and marshaled as IDispatch, so the caller gets a late-bound reference
        /// and must cast it to a specific interface before using its members.
        /// </summary>
        [DispId(0x06000705)]
        object ReferenceVectorEntity { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x06000705)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }
        [DispId(0x06000706)]
        AngleConstraintSolutionTypeEnum SolutionType { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x06000706)] get; }
    }

    /// <summary>
    /// DefaultMember("Type"), together with DispId 0 on Type, makes Type the default value of the
    /// object, which is what a late-bound caller receives when it reads the object itself. For
    /// every member below, dispatch uses only the DispId, so these numbers must match the host
    /// exactly, while the member names could differ without breaking calls.
    /// </summary>
    [TypeIdentifier]
    [DefaultMember("Type"), Guid("70109AA0-63C1-11D2-B78B-0060B0EC020B"), ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Application
    {
        [DispId(0)]
        ObjectTypeEnum Type { [DispId(0), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] get; }
        [DispId(0x03000134)]
        SoftwareVersion SoftwareVersion { [DispId(0x03000134), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Each read is a separate call into the host and returns an interface pointer wrapped by
        /// the runtime, not a value copied into .NET.
        /// </summary>
        [DispId(0x03000112)]
        ApplicationEvents ApplicationEvents { [DispId(0x03000112), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        [DispId(0x03000125)]
        ApplicationAddIns ApplicationAddIns { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x03000125)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        [DispId(0x03000128)]
        TransactionManager TransactionManager { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x03000128)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        [DispId(0x03000137)]
        TransientGeometry TransientGeometry { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x03000137)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        [DispId(0x03000139)]
        TransientObjects TransientObjects { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x03000139)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        [DispId(0x03000154)]
        AssemblyOptions AssemblyOptions { [DispId(0x03000154), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        [DispId(0x03000155)]
        GeneralOptions GeneralOptions { [DispId(0x03000155), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        [DispId(0x0300010D)]
        TransientBRep TransientBRep { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x0300010D)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// The only member here besides StatusBarText with a setter. It takes an AssetLibrary
        /// interface pointer, so the value assigned must be a host object, such as one reached
        /// through AssetLibraries.
        /// </summary>
        [DispId(0x03000194)]
        AssetLibrary ActiveMaterialLibrary { [DispId(0x03000194), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.Interface)] get; [DispId(0x03000194), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        [DispId(0x03000195)]
        AssetLibraries AssetLibraries { [DispId(0x03000195), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// ActiveDocument and ActiveEditDocument both return the general _Document interface, so
        /// callers needing more specific document members must cast the result.
        /// </summary>
        [DispId(0x03000101)]
        _Document ActiveDocument { [DispId(0x03000101), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        [DispId(0x0300017B)]
        _Document ActiveEditDocument { [DispId(0x0300017B), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        [DispId(0x03000106)]
        View ActiveView { [DispId(0x03000106), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        Documents Documents { get; }
        /// <summary>
        /// The main window handle comes back as a 32-bit int, so callers wrap it before passing it
        /// to APIs that take IntPtr.
        /// </summary>
        [DispId(0x0300012A)]
        int MainFrameHWND { [DispId(0x0300012A), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] get; }
        [DispId(0x0300012D)]
        CommandManager CommandManager { [DispId(0x0300012D), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Read-write string, marshaled as BSTR in both directions; assigning a value replaces the
        /// host's status-bar text.
        /// </summary>
        [DispId(0x0300013A)]
        string StatusBarText { [DispId(0x0300013A), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x0300013A), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// The dialog is delivered through an out parameter rather than a return value, so callers
        /// declare a FileDialog variable and pass it with out.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x0300014D)]
        void CreateFileDialog([MarshalAs(UnmanagedType.Interface)] out FileDialog Dialog);
        [DispId(0x03000156)]
        UserInterfaceManager UserInterfaceManager { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x03000156)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        [DispId(0x03000209)]
        ThemeManager ThemeManager { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x03000209)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    /// <summary>
    /// Describes one add-in as returned by ApplicationAddIns. It has only getters, so nothing
    /// through this interface changes the add-in's state.
    /// </summary>
    [TypeIdentifier]
    [Guid("A0481EEB-2031-11D3-B78D-0060B0F159EF"), ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ApplicationAddIn
    {
        [DispId(0x03001101)]
        string ClassIdString { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x03001101)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(0x03001109)]
        string DisplayName { [DispId(0x03001109), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(0x03001104)]
        bool Activated { [DispId(0x03001104), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] get; }
        /// <summary>
        /// Hands out the add-in's own automation object as late-bound IDispatch; callers cast it to
        /// whatever interface that add-in exposes.
        /// </summary>
        [DispId(0x03001105)]
        object Automation { [DispId(0x03001105), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }
    }

    /// <summary>
    /// Passed into ApplicationAddInServer.Activate; its Application property is the route from an
    /// add-in into the rest of the object model.
    /// </summary>
    [TypeIdentifier]
    [DefaultMember("Type"), Guid("E3571299-DB40-11D2-B783-0060B0F159EF"), ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ApplicationAddInSite
    {
        [DispId(0)]
        ObjectTypeEnum Type { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0)] get; }
        [DispId(0x03001401)]
        Application Application { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x03001401)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    /// <summary>
    /// Contract the host calls on an add-in: Activate receives the site and a FirstTime flag,
    /// Deactivate takes no arguments, ExecuteCommand passes an integer command id, and Automation
    /// exposes an object to late-bound callers.
    /// </summary>
    [TypeIdentifier]
    [Guid("E3571293-DB40-11D2-B783-0060B0F159EF"), ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ApplicationAddInServer
    {
        /// <summary>
        /// The site arrives only here, since Deactivate and ExecuteCommand take no site, so an
        /// implementer must keep the site's Application reference from this call to use it later.
        /// </summary>
        [DispId(0x03001201), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Activate([MarshalAs(UnmanagedType.Interface), In] ApplicationAddInSite AddInSiteObject, [In] bool FirstTime);
        [DispId(0x03001202), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Deactivate();
        [DispId(0x03001203), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void ExecuteCommand(int CommandID);
        [DispId(0x03001204)]
        object Automation { [DispId(0x03001204), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }
    }

    /// <summary>
    /// Deriving from IEnumerable lets callers walk the add-ins with foreach, through the
    /// GetEnumerator member declared below.
    /// </summary>
    [Guid("A0481EEA-2031-11D3-B78D-0060B0F159EF"), ComImport, TypeIdentifier, InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ApplicationAddIns : IEnumerable
    {
        /// <summary>
        /// IndexerName("ItemById") gives the indexer that name in metadata. C# callers still write
        /// addIns[clientId], and the key is a string marshaled as BSTR.
        /// </summary>
        [IndexerName("ItemById")]
        [DispId(0x03001002)]
        ApplicationAddIn this[[In, MarshalAs(UnmanagedType.BStr)] string ClientId] { [DispId(0x03001002), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// DispId -4 is the standard COM id for the enumeration member. The custom marshaler wraps
        /// the host's IEnumVARIANT as a .NET IEnumerator, and each item comes back as object, so
        /// foreach code casts items to ApplicationAddIn.
        /// </summary>
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        IEnumerator GetEnumerator();
    }

    /// <summary>
    /// Event callbacks the host invokes. Every handler gets an EventTimingEnum BeforeOrAfter value
    /// and a NameValueMap Context, and each must assign its out HandlingCode before returning, as
    /// C# requires for out parameters.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeIdentifier, Guid("CD4C47ED-C403-4F42-B3BF-0A90F3E89D81"), ComImport]
    public interface ApplicationEventsSink
    {
        [DispId(0x03000610), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void OnNewDocument([MarshalAs(UnmanagedType.Interface), In] _Document DocumentObject, [In] EventTimingEnum BeforeOrAfter, [In, MarshalAs(UnmanagedType.Interface)] NameValueMap Context, out HandlingCodeEnum HandlingCode);
        /// <summary>
        /// The only handler here that also receives the document's full name, as a BSTR string,
        /// besides the document object.
        /// </summary>
        [DispId(0x03000611), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void OnOpenDocument([In, MarshalAs(UnmanagedType.Interface)] _Document DocumentObject, [In, MarshalAs(UnmanagedType.BStr)] string FullDocumentName, [In] EventTimingEnum BeforeOrAfter, [In, MarshalAs(UnmanagedType.Interface)] NameValueMap Context, out HandlingCodeEnum HandlingCode);
        [DispId(0x03000612), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void OnSaveDocument([MarshalAs(UnmanagedType.Interface), In] _Document DocumentObject, [In] EventTimingEnum BeforeOrAfter, [In, MarshalAs(UnmanagedType.Interface)] NameValueMap Context, out HandlingCodeEnum HandlingCode);
        [DispId(0x03000614), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void OnActivateDocument([MarshalAs(UnmanagedType.Interface), In] _Document DocumentObject, [In] EventTimingEnum BeforeOrAfter, [In, MarshalAs(UnmanagedType.Interface)] NameValueMap Context, out HandlingCodeEnum HandlingCode);
        /// <summary>
        /// OnReady and OnApplicationOptionChange carry no document parameter, only the timing, the
        /// context and the handling code.
        /// </summary>
        [DispId(0x03000621), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void OnReady([In] EventTimingEnum BeforeOrAfter, [MarshalAs(UnmanagedType.Interface), In] NameValueMap Context, out HandlingCodeEnum HandlingCode);
        [DispId(0x0300062D), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void OnApplicationOptionChange([In] EventTimingEnum BeforeOrAfter, [In, MarshalAs(UnmanagedType.Interface)] NameValueMap Context, out HandlingCodeEnum HandlingCode);
    }
}
