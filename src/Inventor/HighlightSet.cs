/*
 * COM dual interface for an enumerable set of highlighted entities. AddItem takes any object
 * passed as IDispatch, Clear and Delete act on the set itself, and Color reads or replaces its
 * color.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Inventor {
    [Guid("545F2567-592E-45DA-A262-77BD7E546F7A")]
    [DefaultMember("Item")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface HighlightSet :
        IEnumerable {

        [DispId(50366979)]
        void Clear();


        [DispId(50366980)]
        void Delete();


        [DispId(50366977)]
        void AddItem([In, MarshalAs(UnmanagedType.IDispatch)] object Entity);

        /// <summary>
        /// Each accessor repeats the property's DispId, so get and set both bind to the same
        /// dispatch member.
        /// </summary>
        [DispId(50366983)]
        Color Color {
            [DispId(50366983)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [DispId(50366983)]
            [param: In, MarshalAs(UnmanagedType.Interface)]
            set;
        }
    }
}
