/*
 * Embedded COM enum of the solution types that MateConstraint.SolutionType reports. The numeric
 * values cross COM unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace Inventor {
    [Guid("558AD0A5-3997-43C0-BC18-4DB75F639D6F")]
    [TypeIdentifier("D98A091D-3A0F-4C3E-B36E-61F62068D488", "Inventor.MateConstraintSolutionTypeEnum")]
    public enum MateConstraintSolutionTypeEnum {
        kOpposedSolutionType = 115457,
        kAlignedSolutionType = 115458,
        kUndirectedSolutionType = 115459,
        kNoSolutionType = 115460
    }
}
