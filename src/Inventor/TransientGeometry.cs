/*
 * Creates Vector objects through COM; omitted coordinates default to 0, so CreateVector() passes
 * (0, 0, 0) and CreateVector(1) passes (1, 0, 0).
 */
namespace Inventor;

using System;
using System.Runtime.InteropServices;


[ComImport()]
[Guid("97ECB3AE-6C6E-4D8A-A91E-564314494EB8")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[TypeIdentifier()]
public interface TransientGeometry
{
    [DispId(67126919)]
    [PreserveSig()]
    [return: MarshalAs(UnmanagedType.Interface)]
    Vector CreateVector([In()] double XCoord = 0, [In()] double YCoord = 0, [In()] double ZCoord = 0);
}
