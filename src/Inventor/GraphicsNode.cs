/*
 * COM dual interface for an enumerable graphics node. AddLineGraphics returns a LineGraphics,
 * whose coordinate and color sets can be the ones that GraphicsDataSets creates, and Delete
 * removes the node.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Inventor {
    [Guid("58614F83-BD65-4B95-9C8B-92280B06D2F1")]
    [DefaultMember("Item")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface GraphicsNode :
        IEnumerable {

        [DispId(50356745)]
        [return: MarshalAs(UnmanagedType.Interface)]
        LineGraphics AddLineGraphics();


        [DispId(50356752)]
        void Delete();
    }
}
