/*
 * Native code calls the wrappers' callbacks, often on its own threads. An exception must not
 * unwind into native frames, so each callback runs its handlers through Invoke, which reports an
 * escaping exception on the trace instead.
 */
using System;
using System.Diagnostics;

namespace Intel.ApplicationPairing
{
    internal static class Callbacks
    {
        internal static void Invoke(Action handler)
        {
            try
            {
                handler();
            }
            catch (Exception e)
            {
                Trace.WriteLine("Exception in a pairing event handler: " + e);
            }
        }
    }
}
