/*
 * Embedded COM enum that MateConstraint uses to report, for each entity, either no inference or an
 * inferred line or point.
 */
using System;
using System.Runtime.InteropServices;

namespace Inventor {
    [Guid("3CBE8AAF-3D92-11D5-8DEE-0010B541CAA8")]
    [TypeIdentifier("D98A091D-3A0F-4C3E-B36E-61F62068D488", "Inventor.InferredTypeEnum")]
    public enum InferredTypeEnum {
        kNoInference = 24833,
        kInferredLine = 24834,
        kInferredPoint = 24835
    }
}
