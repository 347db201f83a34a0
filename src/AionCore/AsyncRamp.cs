/*
 * Acts as a gate that callers await. Block creates one shared pending task, Passthrough hands that
 * task to waiters, and Release detaches it under the lock and completes it, waking every waiter at
 * once.
 */
using System;
using System.Threading.Tasks;

namespace AionCore.Synchronization
{
    /// <summary>
    /// A gate: Passthrough completes at once while it is open and waits while it is blocked, until Release.
    /// </summary>
    class AsyncRamp : IDisposable
    {
        readonly object Sync = new object();
        /// <summary>
        /// Null means open. A second Block while blocked reuses this gate.
        /// </summary>
        TaskCompletionSource<bool> Gate = null;

        public bool Blocked { get { lock (Sync) return Gate != null; } }

        public Task Block()
        {
            lock (Sync)
                if (Gate == null)
                    Gate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            return Task.CompletedTask;
        }

        public Task Release()
        {
            TaskCompletionSource<bool> gate;
            lock (Sync)
                (gate, Gate) = (Gate, null);
            // Completing after the lock is left lets woken waiters call Block again without
            // contending for it.
            gate?.TrySetResult(true);
            return Task.CompletedTask;
        }

        public Task Passthrough()
        {
            lock (Sync)
                return Gate?.Task ?? Task.CompletedTask;
        }

        public void Dispose() => Release();
    }
}
