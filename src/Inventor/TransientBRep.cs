/*
 * Exposes boolean and copy operations on SurfaceBody objects through COM; Copy accepts any
 * IDispatch entity and returns a SurfaceBody.
 */
namespace Inventor;

using System;
using System.Runtime.InteropServices;


[ComImport()]
[Guid("2BFE4397-C369-4CEF-90C9-D5C8AE90BC9F")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[TypeIdentifier()]
public interface TransientBRep
{
    /// <summary>
    /// No value is returned; BooleanType selects the operation applied to BlankBody together with
    /// ToolBody.
    /// </summary>
    [DispId(50417415)]
    [PreserveSig()]
    void DoBoolean([In(), MarshalAs(UnmanagedType.Interface)] SurfaceBody BlankBody, [In(), MarshalAs(UnmanagedType.Interface)] SurfaceBody ToolBody, [In()] BooleanTypeEnum BooleanType);

    [DispId(50417417)]
    [PreserveSig()]
    [return: MarshalAs(UnmanagedType.Interface)]
    SurfaceBody Copy([In(), MarshalAs(UnmanagedType.IDispatch)] object Entity);
}
