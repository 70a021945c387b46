/*
 * COM dual interface for an indexed color set, where Add stores one color at an integer index as
 * red, green and blue bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace Inventor {
    [Guid("E54B3528-EB27-4A1A-8403-48A9846C93BB")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface GraphicsColorSet {

        [DispId(50360835)]
        void Add([In] int Index, [In] byte Red, [In] byte Green, [In] byte Blue);
    }
}
