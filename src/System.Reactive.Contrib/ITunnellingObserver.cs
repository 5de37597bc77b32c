/*
 * Exposes a current observer count plus an event signalling each change.
 */
using System;

namespace System.Reactive.Contrib
{
    public interface ITunnellingObserver
    {
        int ObserverCount { get; }
        event EventHandler ObserverCountChanged;
    }
}
