/*
 * COM dual interface for a single graphics data set, which exposes only Delete.
 */
using System;
using System.Runtime.InteropServices;

namespace Inventor {
    [Guid("D4BF045D-8DFB-44B5-9FFC-FE6ACADF2B23")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface GraphicsDataSet {

        [DispId(50360067)]
        void Delete();
    }
}
