/*
 * COM dual interface for a matrix that reads its cells, reads and sets its translation vector, and
 * returns another Matrix from Copy.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Inventor {
    [Guid("CB69F171-558E-11D3-B793-0060B0F159EF")]
    [DefaultMember("GetMatrixData")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface Matrix {

        /// <summary>
        /// The ref array marshals in both directions as a SAFEARRAY of doubles, so the caller
        /// passes an array and reads the cells from it after the call.
        /// </summary>
        [DispId(0)]
        void GetMatrixData([In, Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_R8)] ref double[] Cells);

        [DispId(67110967)]
        Vector Translation {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }


        /// <summary>
        /// ResetRotation is optional and is false when the caller omits it.
        /// </summary>
        [DispId(67110974)]
        void SetTranslation([In, MarshalAs(UnmanagedType.Interface)] Vector Translation, [In] bool ResetRotation = false);


        [DispId(67110979)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Matrix Copy();
    }
}
