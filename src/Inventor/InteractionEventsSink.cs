/*
 * COM dual sink interface with a single OnTerminate callback, which InteractionEventsSink_Event
 * exposes as a .NET event.
 */
using System;
using System.Runtime.InteropServices;

namespace Inventor {
    [Guid("F1C0EFF2-5035-4DDD-8086-060590676024")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface InteractionEventsSink {

        [DispId(50353282)]
        void OnTerminate();
    }
}
