/*
 * COM dual interface for a mate constraint that extends AssemblyConstraint. Every added member is
 * read-only: the Offset parameter, an inferred type for each of the two entities, and the solution
 * type.
 */
using System;
using System.Runtime.InteropServices;

namespace Inventor {
    [Guid("CEFDC141-B989-4BF3-BDD7-8308D8089FFE")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface MateConstraint : AssemblyConstraint {

        [DispId(100665857)]
        Parameter Offset {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }


        /// <summary>
        /// The getter marshals as I4, so the value arrives as one of the 32-bit codes declared in
        /// InferredTypeEnum.
        /// </summary>
        [DispId(100665858)]
        InferredTypeEnum EntityOneInferredType {
            [return: MarshalAs(UnmanagedType.I4)]
            get;
        }


        [DispId(100665859)]
        InferredTypeEnum EntityTwoInferredType {
            [return: MarshalAs(UnmanagedType.I4)]
            get;
        }


        [DispId(100665861)]
        MateConstraintSolutionTypeEnum SolutionType {
            [return: MarshalAs(UnmanagedType.I4)]
            get;
        }
    }
}
