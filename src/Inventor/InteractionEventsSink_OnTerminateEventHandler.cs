/*
 * Parameterless delegate for OnTerminate handlers, matching the sink method's empty signature.
 */
using System.Runtime.InteropServices;

namespace Inventor {
    [TypeIdentifier("D98A091D-3A0F-4C3E-B36E-61F62068D488", "Inventor.InteractionEventsSink_OnTerminateEventHandler")]
    public delegate void InteractionEventsSink_OnTerminateEventHandler();
}
