/*
 * Tracks document-open transitions to decide when a deferred panel refresh may run. Before-open
 * events raise a nesting count and set a waiting flag, and after-open events lower the count. The
 * flush callback fires when the count returns to zero, when a ready event arrives with no open in
 * progress, or when the caller polls the timeout. Because the flag is cleared before the callback,
 * each wait flushes at most once.
 */
namespace PropertyTools.UI;

internal sealed class PropertyPanelTransitionTracker
{
    /// <summary>
    /// Set on both before and after events, so the timeout counts from the most recent open
    /// activity.
    /// </summary>
    private DateTime m_lastDocumentOpenActivityUtc;

    internal int DocumentOpenSuspendCount { get; private set; }

    internal bool WaitingForReadyAfterOpen { get; private set; }

    internal void NotifyDocumentOpen(EventTiming beforeOrAfter, Action<string> onFlushReady)
    {
        m_lastDocumentOpenActivityUtc = DateTime.UtcNow;

        if (beforeOrAfter == EventTiming.Before)
        {
            DocumentOpenSuspendCount++;
            WaitingForReadyAfterOpen = true;
            return;
        }

        // An after event with no matching before is ignored, so the count never goes negative.
        if (beforeOrAfter == EventTiming.After && DocumentOpenSuspendCount > 0)
        {
            DocumentOpenSuspendCount--;
            if (DocumentOpenSuspendCount == 0)
            {
                TryFlushDeferredRefreshWithoutReady(
                    "Document transition completed without waiting for ready event.",
                    onFlushReady);
            }
        }
    }

    internal void NotifyApplicationReady(EventTiming beforeOrAfter, Action<string> onFlushReady)
    {
        // Ready events are ignored while any open is still nested.
        if (beforeOrAfter != EventTiming.After ||
            !WaitingForReadyAfterOpen ||
            DocumentOpenSuspendCount > 0)
        {
            return;
        }

        TryFlushDeferredRefreshWithoutReady(
            "Ready event received; flushing deferred refresh after document transition.",
            onFlushReady);
    }

    internal bool TryFlushOnTimeout(TimeSpan timeout, Action<string> onFlushReady)
    {
        // For example, with a 2-second timeout, a count of 0, the flag set and the last activity 3
        // seconds ago, this flushes and returns true.
        if (DocumentOpenSuspendCount == 0 &&
            WaitingForReadyAfterOpen &&
            DateTime.UtcNow - m_lastDocumentOpenActivityUtc >= timeout)
        {
            TryFlushDeferredRefreshWithoutReady(
                "Refresh timer timeout elapsed while waiting for ready event; flushing deferred refresh.",
                onFlushReady);
            return true;
        }

        return false;
    }

    private void TryFlushDeferredRefreshWithoutReady(string reason, Action<string> onFlushReady)
    {
        if (!WaitingForReadyAfterOpen)
        {
            return;
        }

        // Cleared before invoking, so a call made from inside the callback returns early.
        WaitingForReadyAfterOpen = false;
        onFlushReady?.Invoke(reason);
    }
}
