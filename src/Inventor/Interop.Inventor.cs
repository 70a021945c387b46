/*
 * Declares COM interface shapes for the host application's object model and for the OLE picture
 * type, so managed code can call live COM objects through them. Each interface is ComImport with a
 * fixed GUID and carries TypeIdentifier, which lets the runtime treat it as equivalent to any
 * other type with the same identity, so objects received from the host cast to these declarations.
 * Calls are routed by the listed DispIds, and most properties return further interfaces, so
 * callers walk from object to object, for example from View to ViewFrame to its Top and Left.
 */
namespace Inventor
{
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// Handler shape for the host's ribbon-reset event. The two-argument TypeIdentifier gives the
    /// delegate an identity made of a scope GUID and a full type name, and the context map arrives
    /// as a COM interface pointer.
    /// </summary>
    [TypeIdentifierAttribute("D98A091D-3A0F-4C3E-B36E-61F62068D488", "Inventor.UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler")]
    public delegate void UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler([InAttribute()] [MarshalAsAttribute(UnmanagedType.Interface)] NameValueMap Context);

    /// <summary>
    /// Entry point to user-interface objects; each of its three read-only properties hands back
    /// another COM interface: events, ribbons or dockable windows.
    /// </summary>
    [ComImport()]
    [GuidAttribute("3AF77BAF-EECD-4301-823D-9B604FE5C176")]
    [TypeIdentifierAttribute()]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    public interface UserInterfaceManager
    {
        
        [DispIdAttribute(50388235)]
        [return: MarshalAsAttribute(UnmanagedType.Interface)]
        UserInterfaceEvents UserInterfaceEvents
        {
            // The accessor repeats the DispId and return marshaling of its property because
            // attributes on a property do not flow to its get method, which is what the runtime
            // actually invokes.
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispIdAttribute(50388235)]
            [return: MarshalAsAttribute(UnmanagedType.Interface)]
            get;
        }
        
        [DispIdAttribute(50388241)]
        [return: MarshalAsAttribute(UnmanagedType.Interface)]
        Ribbons Ribbons
        {
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispIdAttribute(50388241)]
            [return: MarshalAsAttribute(UnmanagedType.Interface)]
            get;
        }
        
        [DispIdAttribute(50388256)]
        [return: MarshalAsAttribute(UnmanagedType.Interface)]
        DockableWindows DockableWindows
        {
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispIdAttribute(50388256)]
            [return: MarshalAsAttribute(UnmanagedType.Interface)]
            get;
        }
    }
    
    /// <summary>
    /// Collection that exposes only enumeration. DispId -4 is the standard COM id for the
    /// new-enumerator member, and the custom marshaler wraps the returned IEnumVARIANT as an
    /// IEnumerator so foreach works over the collection.
    /// </summary>
    [ComImport()]
    [GuidAttribute("28DD48C7-8D70-11D4-8DDE-0010B541CAA8")]
    [TypeIdentifierAttribute()]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    [DefaultMemberAttribute("Item")]
    public interface WorkPoints : System.Collections.IEnumerable
    {
        
        [DispIdAttribute(-4)]
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAsAttribute(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarsha" +
            "ler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f" +
            "11d50a3a")]
        System.Collections.IEnumerator GetEnumerator();
    }
    
    /// <summary>
    /// Same enumeration-only shape as WorkPoints, under its own GUID.
    /// </summary>
    [ComImport()]
    [GuidAttribute("46785C3B-7F4A-11D4-8DDB-0010B541CAA8")]
    [TypeIdentifierAttribute()]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    [DefaultMemberAttribute("Item")]
    public interface WorkPlanes : System.Collections.IEnumerable
    {
        
        [DispIdAttribute(-4)]
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAsAttribute(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarsha" +
            "ler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f" +
            "11d50a3a")]
        System.Collections.IEnumerator GetEnumerator();
    }
    
    /// <summary>
    /// Same enumeration-only shape as WorkPoints and WorkPlanes, under its own GUID.
    /// </summary>
    [ComImport()]
    [GuidAttribute("28DD48B5-8D70-11D4-8DDE-0010B541CAA8")]
    [TypeIdentifierAttribute()]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    [DefaultMemberAttribute("Item")]
    public interface WorkAxes : System.Collections.IEnumerable
    {
        
        [DispIdAttribute(-4)]
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAsAttribute(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarsha" +
            "ler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f" +
            "11d50a3a")]
        System.Collections.IEnumerator GetEnumerator();
    }
    
    /// <summary>
    /// A single user parameter. DispId 0 makes Type the default value, matching the DefaultMember
    /// attribute, so late-bound reads of the object itself return the type.
    /// </summary>
    [ComImport()]
    [GuidAttribute("8510D6EA-9A97-4CC9-A2A8-221FFC610AB4")]
    [TypeIdentifierAttribute()]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    [DefaultMemberAttribute("Type")]
    public interface UserParameter
    {
        
        [DispIdAttribute(0)]
        ObjectTypeEnum Type
        {
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)] [DispIdAttribute(0)]
            get;
        }
        
        /// <summary>
        /// Expression is marshaled as a BSTR in both directions.
        /// </summary>
        [DispIdAttribute(50346757)]
        [return: MarshalAsAttribute(UnmanagedType.BStr)]
        string Expression
        {
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispIdAttribute(50346757)]
            [return: MarshalAsAttribute(UnmanagedType.BStr)]
            get;
            // The In attribute on the setter means the string is only passed to the COM side and
            // nothing is copied back.
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispIdAttribute(50346757)]
            [param: InAttribute()]
            [param: MarshalAsAttribute(UnmanagedType.BStr)]
            set;
        }
        
        /// <summary>
        /// Read-write flag declared as a plain bool; on COM interfaces this marshals as a
        /// VARIANT_BOOL by default.
        /// </summary>
        [DispIdAttribute(50346762)]
        bool ExposedAsProperty
        {
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispIdAttribute(50346762)]
            get;
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispIdAttribute(50346762)]
            set;
        }
        
        [DispIdAttribute(50346768)]
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void Delete();
        
        [DispIdAttribute(50346771)]
        [return: MarshalAsAttribute(UnmanagedType.Interface)]
        CustomPropertyFormat CustomPropertyFormat
        {
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispIdAttribute(50346771)]
            [return: MarshalAsAttribute(UnmanagedType.Interface)]
            get;
        }
    }
    
    /// <summary>
    /// Parameter collection offering lookup through an indexer on DispId 0 and creation through
    /// AddByExpression.
    /// </summary>
    [ComImport()]
    [GuidAttribute("2FF370FA-BB1C-4C92-BB10-06D94CC8F8F3")]
    [TypeIdentifierAttribute()]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    public interface UserParameters : System.Collections.IEnumerable
    {
        
        /// <summary>
        /// The index is an object marshaled as a VARIANT, so its runtime type, such as int or
        /// string, travels with it and the COM side decides how to resolve it.
        /// </summary>
        [DispIdAttribute(0)]
        [return: MarshalAsAttribute(UnmanagedType.Interface)]
        UserParameter this[[InAttribute()] [MarshalAsAttribute(UnmanagedType.Struct)] object Index]
        {
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispIdAttribute(0)]
            [return: MarshalAsAttribute(UnmanagedType.Interface)]
            get;
        }
        
        /// <summary>
        /// Name and Expression are sent as BSTRs and UnitsSpecifier as a VARIANT, so the caller can
        /// pass whatever unit value the host accepts. The new parameter comes back as an interface
        /// pointer.
        /// </summary>
        [DispIdAttribute(50347777)]
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAsAttribute(UnmanagedType.Interface)]
        UserParameter AddByExpression([InAttribute()] [MarshalAsAttribute(UnmanagedType.BStr)] string Name, [InAttribute()] [MarshalAsAttribute(UnmanagedType.BStr)] string Expression, [InAttribute()] [MarshalAsAttribute(UnmanagedType.Struct)] object UnitsSpecifier);
    }
    
    /// <summary>
    /// Topology vertex reduced to its object type, read through DispId 0.
    /// </summary>
    [ComImport()]
    [GuidAttribute("5DF8608F-6B16-11D3-B794-0060B0F159EF")]
    [TypeIdentifierAttribute()]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    [DefaultMemberAttribute("Type")]
    public interface Vertex
    {
        
        [DispIdAttribute(0)]
        ObjectTypeEnum Type
        {
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispIdAttribute(0)]
            get;
        }
    }

    /// <summary>
    /// Graphics view offering refresh, camera access and frame access. Type is again the DispId 0
    /// default member.
    /// </summary>
    [ComImport()]
    [GuidAttribute("70109AA3-63C1-11D2-B78B-0060B0EC020B")]
    [TypeIdentifierAttribute()]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    [DefaultMemberAttribute("Type")]
    public interface View
    {
        [DispIdAttribute(0)]
        ObjectTypeEnum Type
        {
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispIdAttribute(0)]
            get;
        }
        
        /// <summary>
        /// Update takes no arguments and returns nothing, so any redraw work it triggers happens
        /// entirely on the COM side.
        /// </summary>
        [DispIdAttribute(50332676)]
        [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void Update();
        
        /// <summary>
        /// Camera is returned as an interface pointer; state read or written through it belongs to
        /// the live host object.
        /// </summary>
        [DispIdAttribute(50332686)]
        [return: MarshalAsAttribute(UnmanagedType.Interface)]
        Camera Camera
        {
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispIdAttribute(50332686)]
            [return: MarshalAsAttribute(UnmanagedType.Interface)]
            get;
        }
        
        [DispIdAttribute(50332721)]
        [return: MarshalAsAttribute(UnmanagedType.Interface)]
        ViewFrame ViewFrame
        {
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispIdAttribute(50332721)]
            [return: MarshalAsAttribute(UnmanagedType.Interface)]
            get;
        }
    }

    /// <summary>
    /// Frame position as plain ints. Only Top and Left are declared, and both are read-only.
    /// </summary>
    [ComImport()]
    [GuidAttribute("8FF3C443-5B60-466B-A537-2B867F01A09A")]
    [TypeIdentifierAttribute()]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    public interface ViewFrame
    {
        
        [DispIdAttribute(50465031)]
        int Top
        {
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispIdAttribute(50465031)]
            get;
        }
        
        [DispIdAttribute(50465032)]
        int Left
        {
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispIdAttribute(50465032)]
            get;
        }
    }
    
    /// <summary>
    /// Virtual component definition exposing its owning document, a settable display name and its
    /// property sets.
    /// </summary>
    [ComImport()]
    [GuidAttribute("D4652AC1-D4B9-4D65-8C2B-942D74411B1C")]
    [TypeIdentifierAttribute()]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    public interface VirtualComponentDefinition
    {
        
        /// <summary>
        /// Document is marshaled as raw IDispatch and typed as object, so callers must cast it to a
        /// concrete interface before use.
        /// </summary>
        [DispIdAttribute(67113270)]
        [return: MarshalAsAttribute(UnmanagedType.IDispatch)]
        object Document
        {
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispIdAttribute(67113270)]
            [return: MarshalAsAttribute(UnmanagedType.IDispatch)]
            get;
        }
        
        /// <summary>
        /// Display name is read and written as a BSTR; the setter only passes the string in.
        /// </summary>
        [DispIdAttribute(100675073)]
        [return: MarshalAsAttribute(UnmanagedType.BStr)]
        string DisplayName
        {
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispIdAttribute(100675073)]
            [return: MarshalAsAttribute(UnmanagedType.BStr)]
            get;
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispIdAttribute(100675073)]
            [param: InAttribute()]
            [param: MarshalAsAttribute(UnmanagedType.BStr)]
            set;
        }
        
        /// <summary>
        /// Property sets come back as a COM interface pointer for further lookup.
        /// </summary>
        [DispIdAttribute(100675074)]
        [return: MarshalAsAttribute(UnmanagedType.Interface)]
        PropertySets PropertySets
        {
            [MethodImplAttribute(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [DispIdAttribute(100675074)]
            [return: MarshalAsAttribute(UnmanagedType.Interface)]
            get;
        }

    }
}

namespace stdole
{
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// OLE picture interface declared IDispatch-only, so every call goes through IDispatch::Invoke
    /// by DispId rather than through a vtable slot.
    /// </summary>
    [ComImport()]
    [GuidAttribute("7BF80981-BF32-101A-8BBB-00AA00300CAB")]
    [TypeIdentifierAttribute()]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMemberAttribute("Handle")]
    public interface IPictureDisp
    {
        /// <summary>
        /// Handle has DispId 0 and is also the DefaultMember, so a late-bound read of the picture
        /// object itself yields this value.
        /// </summary>
        [DispIdAttribute(0)]
        int Handle
        {
            // This accessor carries only InternalCall and omits PreserveSig, unlike the getters
            // declared in the Inventor namespace.
            [MethodImplAttribute(MethodImplOptions.InternalCall)]
            [DispIdAttribute(0)]
            get;
        }
    }
}
