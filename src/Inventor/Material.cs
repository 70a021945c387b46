/*
 * COM dual interface for a material that exposes only Name, which both accessors marshal as a COM
 * BSTR string.
 */
using System;
using System.Runtime.InteropServices;

namespace Inventor {
    [Guid("57CFD4EC-1776-48D3-B5C4-7B6E015D0541")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface Material {

        [DispId(50362381)]
        string Name {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;

            [DispId(50362381)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }
}
