/*
 * COM dual interface for the enumerable collection of graphics data sets. It reports a Count, is
 * indexed by integer, and creates coordinate and color sets, each under a data set id that the
 * caller chooses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Inventor {
    [Guid("400A64D5-7150-42F6-943E-F190518265CA")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface GraphicsDataSets :
        IEnumerable {

        [DispId(2130706438)]
        int Count { get; }

        /// <summary>
        /// DispId 0 makes this indexer the default member for late-bound callers.
        /// </summary>
        [DispId(0)]
        GraphicsDataSet this[[In] int Index] { [return: MarshalAs(UnmanagedType.Interface)] get; }


        [DispId(50359811)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GraphicsCoordinateSet CreateCoordinateSet([In] int DataSetId);


        [DispId(50359813)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GraphicsColorSet CreateColorSet([In] int DataSetId);
    }
}
