/*
 * Gives COM access to a unit vector's coordinates and to its conversion into a general Vector.
 */
namespace Inventor;

using System;
using System.Reflection;
using System.Runtime.InteropServices;


[ComImport()]
[DefaultMemberAttribute("GetUnitVectorData")]
[Guid("CB69F176-558E-11D3-B793-0060B0F159EF")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[TypeIdentifier()]
public interface UnitVector
{
    /// <summary>
    /// Coords is an in/out SAFEARRAY of doubles passed by ref, so the callee can fill or replace
    /// the caller's array; DispId 0 makes this the default member.
    /// </summary>
    [DispId(0)]
    [PreserveSig()]
    void GetUnitVectorData([In(), Out(), MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_R8)] ref double[] Coords);

    [DispId(67111741)]
    [PreserveSig()]
    [return: MarshalAs(UnmanagedType.Interface)]
    Vector AsVector();
}
