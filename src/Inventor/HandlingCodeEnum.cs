/*
 * Embedded COM enum of event handling outcomes. The values cross COM as plain integers, so they
 * must stay as declared.
 */
using System;
using System.Runtime.InteropServices;

namespace Inventor {
    [Guid("70109AAE-63C1-11D2-B78B-0060B0EC020B")]
    [TypeIdentifier("D98A091D-3A0F-4C3E-B36E-61F62068D488", "Inventor.HandlingCodeEnum")]
    public enum HandlingCodeEnum {
        kEventHandled = 513,
        kEventNotHandled = 514,
        kEventCanceled = 515
    }
}
