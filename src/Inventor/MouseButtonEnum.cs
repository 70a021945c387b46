/*
 * Embedded COM enum of mouse buttons, where left, right and middle are distinct single bits and
 * none is zero.
 */
using System;
using System.Runtime.InteropServices;

namespace Inventor {
    [Guid("5FE261CB-13CE-48A2-9731-49C061642976")]
    [TypeIdentifier("D98A091D-3A0F-4C3E-B36E-61F62068D488", "Inventor.MouseButtonEnum")]
    public enum MouseButtonEnum {
        kLeftMouseButton = 1,
        kRightMouseButton = 2,
        kMiddleMouseButton = 4,
        kNoneMouseButton = 0
    }
}
