/*
 * Binds a managed handler to the OnDocumentChange event of an Inventor application-events COM
 * object through ComEventsHelper, and lets callers suspend it. The constructor subscribes at once.
 * Pause unsubscribes on the first pause and returns a handle. Disposing the handle lowers a shared
 * counter and resubscribes at zero unless the sink is disposed. The COM callback converts its
 * arguments, calls the handler and logs any exception, so none reach the COM caller.
 */
using System.Runtime.InteropServices;
using Inventor;

namespace PropertyTools.Utilities
{
    internal sealed class DocumentChangeEventSink : IDisposable
    {
        /// <summary>
        /// The IID and dispatch id together select the event that Combine binds and Remove unbinds.
        /// Both calls pass the same pair.
        /// </summary>
        private const int DispidOnDocumentChange = 50333214;
        private const int EventNotHandled = 514;
        private static readonly Guid ApplicationEventsSinkIid =
            new Guid("CD4C47ED-C403-4F42-B3BF-0A90F3E89D81");

        private readonly object m_applicationEvents;
        private readonly Action<_Document, EventTimingEnum, uint, NameValueMap> m_handler;
        /// <summary>
        /// The delegate is kept in a field so the same instance is passed to Remove as to Combine,
        /// and it stays referenced while subscribed.
        /// </summary>
        private readonly OnDocumentChangeComHandler m_comHandler;
        /// <summary>
        /// The pause count allows nested pauses. The subscription is dropped at the first pause and
        /// restored only when all handles are disposed.
        /// </summary>
        private int m_pauseCount;
        private bool m_advised;
        private bool m_disposed;

        internal DocumentChangeEventSink(
            object applicationEvents,
            Action<_Document, EventTimingEnum, uint, NameValueMap> handler)
        {
            ArgumentNullException.ThrowIfNull(applicationEvents);
            ArgumentNullException.ThrowIfNull(handler);

            m_applicationEvents = applicationEvents;
            m_handler = handler;
            m_comHandler = OnDocumentChangeCore;
            Advise();
        }

        internal IDisposable Pause()
        {
            // Two Pause calls raise the count to 2. Disposing one handle leaves 1 and no
            // subscription. Disposing the second returns to 0 and resubscribes.
            if (m_pauseCount == 0)
            {
                Unadvise();
            }

            m_pauseCount++;
            return new PauseHandle(this);
        }

        private void Advise()
        {
            // This prevents a second Combine for the same handler and any resubscription after
            // Dispose.
            if (m_advised || m_disposed)
            {
                return;
            }

            ComEventsHelper.Combine(
                m_applicationEvents,
                ApplicationEventsSinkIid,
                DispidOnDocumentChange,
                m_comHandler);
            m_advised = true;
        }

        private void Unadvise()
        {
            if (!m_advised)
            {
                return;
            }

            // A failed Remove is only logged. m_advised is still cleared, so a later Advise
            // subscribes again.
            try
            {
                ComEventsHelper.Remove(
                    m_applicationEvents,
                    ApplicationEventsSinkIid,
                    DispidOnDocumentChange,
                    m_comHandler);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("DocumentChangeEventSink", "Unadvise OnDocumentChange failed.", ex);
            }

            m_advised = false;
        }

        private void OnDocumentChangeCore(
            object? documentObject,
            int beforeOrAfter,
            uint reasonsForChange,
            object? context,
            out int handlingCode)
        {
            // The out value must be assigned on every path. EventNotHandled is returned whatever
            // the handler does, including when it throws.
            handlingCode = EventNotHandled;
            try
            {
                // The casts use the null-forgiving operator, so null COM arguments reach the
                // handler as null.
                m_handler((_Document)documentObject!, (EventTimingEnum)beforeOrAfter, reasonsForChange, (NameValueMap)context!);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("DocumentChangeEventSink", "OnDocumentChange sink handler failed.", ex);
            }
        }

        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }

            // The flag is set before Unadvise, so handles still outstanding will not resubscribe.
            // Resetting the count makes their later disposal a no-op.
            m_disposed = true;
            m_pauseCount = 0;
            Unadvise();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The delegate signature, stdcall and IDispatch marshalling shape the callback that
        /// ComEventsHelper wires to the event.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void OnDocumentChangeComHandler(
            [MarshalAs(UnmanagedType.IDispatch)] object? documentObject,
            int beforeOrAfter,
            uint reasonsForChange,
            [MarshalAs(UnmanagedType.IDispatch)] object? context,
            out int handlingCode);

        private sealed class PauseHandle : IDisposable
        {
            private DocumentChangeEventSink? m_owner;

            internal PauseHandle(DocumentChangeEventSink owner)
            {
                m_owner = owner;
            }

            public void Dispose()
            {
                // The owner reference is cleared before use, so disposing the same handle twice
                // lowers the count only once.
                var owner = m_owner;
                m_owner = null;
                if (owner == null)
                {
                    return;
                }

                // The guard keeps the count at zero when the sink was disposed first and reset it.
                if (owner.m_pauseCount > 0)
                {
                    owner.m_pauseCount--;
                }

                if (owner.m_pauseCount == 0 && !owner.m_disposed)
                {
                    owner.Advise();
                }
            }
        }
    }
}
