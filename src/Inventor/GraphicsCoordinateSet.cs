/*
 * COM dual interface for an indexed coordinate set, where Add stores a Point at an integer index
 * and passes it across COM as an interface pointer.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Inventor {
    [Guid("956DA506-F82D-4924-A000-C1A66CDB3B49")]
    [DefaultMember("Coordinate")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface GraphicsCoordinateSet {

        [DispId(50360321)]
        void Add([In] int Index, [In, MarshalAs(UnmanagedType.Interface)] Point Coordinate);
    }
}
