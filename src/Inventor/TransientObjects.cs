/*
 * Factory for object collections and colors, exposed over COM.
 */
namespace Inventor;

using System;
using System.Runtime.InteropServices;


[ComImport()]
[Guid("6BA435D7-BBD6-11D4-8DE6-0010B541CAA8")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[TypeIdentifier()]
public interface TransientObjects
{
    /// <summary>
    /// ObjectsEnumerator is optional and marshaled as a VARIANT, so callers may omit it.
    /// </summary>
    [DispId(50350340)]
    [PreserveSig()]
    [return: MarshalAs(UnmanagedType.Interface)]
    ObjectCollection CreateObjectCollection([In(), Optional(), MarshalAs(UnmanagedType.Struct)] object ObjectsEnumerator);

    /// <summary>
    /// Has no DispId or PreserveSig, unlike the other member; Opacity defaults to 1 when omitted.
    /// </summary>
    Color CreateColor(byte Red, byte Green, byte Blue, double Opacity = 1);
}
