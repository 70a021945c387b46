/*
 * ComEventInterface exposes the sink's OnTerminate callback as a .NET event, so handlers subscribe
 * with += and do not implement the sink themselves.
 */
using System.Runtime.InteropServices;

namespace Inventor {
    [ComEventInterface(typeof(InteractionEventsSink), typeof(InteractionEventsSink))]
    [TypeIdentifier("D98A091D-3A0F-4C3E-B36E-61F62068D488", "Inventor.InteractionEventsSink_Event")]
    public interface InteractionEventsSink_Event {

        event InteractionEventsSink_OnTerminateEventHandler OnTerminate;
    }
}
