using System;
using System.Collections.Generic;

namespace Dictation
{
    /// <summary>
    /// Runs UI-thread callbacks one after another: a callback queued while another runs waits for
    /// it to finish instead of running inside it.
    /// </summary>
    internal sealed class EditHistory
    {
        private readonly Queue<Action> pending = new Queue<Action>();
        private bool running;

        public void Enqueue(Action action)
        {
            if (action == null) return;
            pending.Enqueue(action);
            if (running) return;
            running = true;
            try
            {
                while (pending.Count != 0) pending.Dequeue()();
            }
            finally
            {
                // A throwing callback leaves the rest queued for the next call.
                running = false;
            }
        }
    }
}
