/*
 * COM dual interface for the enumerable collection of highlight sets. Add returns a HighlightSet,
 * which callers then fill through AddItem and can color through Color.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Inventor {
    [Guid("DD60CA37-AB7B-491F-AD9E-C9DF3B4B5BBB")]
    [DefaultMember("Item")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface HighlightSets :
        IEnumerable {

        [DispId(50366721)]
        [return: MarshalAs(UnmanagedType.Interface)]
        HighlightSet Add();
    }
}
