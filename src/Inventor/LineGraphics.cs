/*
 * COM dual interface for line graphics. CoordinateSet and ColorSet take the GraphicsCoordinateSet
 * and GraphicsColorSet objects that GraphicsDataSets creates, alongside the color binding, depth
 * priority and burn-through settings.
 */
using System;
using System.Runtime.InteropServices;

namespace Inventor {
    [Guid("6C312B38-95D8-47B3-A6A8-78942F77A1C7")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface LineGraphics {

        [DispId(50357249)]
        GraphicsCoordinateSet CoordinateSet {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;

            // The setter repeats the property's DispId so that assignment reaches the same
            // dispatch member as the getter, and the new set is passed in as an interface pointer.
            [DispId(50357249)]
            [param: In, MarshalAs(UnmanagedType.Interface)]
            set;
        }
        [DispId(50357251)]
        GraphicsColorSet ColorSet {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;

            [DispId(50357251)]
            [param: In, MarshalAs(UnmanagedType.Interface)]
            set;
        }
        /// <summary>
        /// I4 marshaling on both accessors sends the enum across COM as a 32-bit integer.
        /// </summary>
        [DispId(50357253)]
        ColorBindingEnum ColorBinding {
            [return: MarshalAs(UnmanagedType.I4)]
            get;
            [param: In, MarshalAs(UnmanagedType.I4)]
            set;
        }
        [DispId(50357254)]
        int DepthPriority {
            [return: MarshalAs(UnmanagedType.I4)]
            get;
            [param: In, MarshalAs(UnmanagedType.I4)]
            set;
        }
        /// <summary>
        /// VARIANT_BOOL marshaling maps true to -1 and false to 0.
        /// </summary>
        [DispId(50357255)]
        bool BurnThrough {
            [return: MarshalAs(UnmanagedType.VariantBool)]
            get;
            [param: MarshalAs(UnmanagedType.VariantBool)]
            set;
        }
    }
}
