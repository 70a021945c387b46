/*
 * COM dual interface for an insert constraint that extends AssemblyConstraint. It adds a read-only
 * axis flag and a Distance parameter, plus a rotation lock that can be set.
 */
using System;
using System.Runtime.InteropServices;

namespace Inventor {
    [Guid("0AEBFB16-385B-4663-B17C-D07F576F2C70")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface InsertConstraint : AssemblyConstraint {

        [DispId(100665346)]
        bool AxesOpposed { get; }


        [DispId(100665345)]
        Parameter Distance {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        /// <summary>
        /// Both accessors marshal as VARIANT_BOOL, which carries true across COM as -1 and false as
        /// 0.
        /// </summary>
        [DispId(100665348)]
        bool LockRotation {
            [return: MarshalAs(UnmanagedType.VariantBool)]
            get;
            [param: MarshalAs(UnmanagedType.VariantBool)]
            set;
        }
    }
}
