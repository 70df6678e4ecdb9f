/*
 * Grants a limited number of slots to sessions, queues further requests first in, first out, and
 * hands each freed slot to the oldest live request when a lease is disposed. Acquire either admits
 * at once or enqueues a PendingRequest whose TaskCompletionSource later receives a SessionLease.
 * Disposing that lease calls Promote, which removes it from the active list and grants queued
 * tickets up to capacity. Queue, active-list, waitCount and ticket-state changes all happen under
 * sync, while task completions and timer starts run after the lock is released. With yielding on,
 * contention starts a one-shot delay per lease that completes its YieldRequested task if someone
 * still waits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Dictation2
{
    /// <summary>
    /// Limits how many sessions may hold the model slot at once. Further requests are
    /// queued in arrival order; while somebody is waiting, an active session is asked to
    /// yield once it has held its slot for the yield window.
    /// </summary>
    internal sealed class SessionPool
    {
        /// <summary>
        /// Thirty seconds. Create also passes it, but only to pass validation, since yielding is
        /// off there.
        /// </summary>
        public const int DefaultYieldMillis = 30000;
        private readonly int capacity;
        private readonly int yieldMillis;
        private readonly bool yieldWhenContended;
        private readonly object sync = new object();
        /// <summary>
        /// Cancelled tickets stay in here until Promote dequeues and drops them, so Count can
        /// exceed the number of live waiters.
        /// </summary>
        private readonly Queue<PendingRequest> queue = new Queue<PendingRequest>();
        /// <summary>
        /// Kept in grant order, so index 0 is the lease that has held its slot the longest.
        /// </summary>
        private readonly List<SessionLease> active = new List<SessionLease>();
        /// <summary>
        /// Live queued tickets only: cancellation and grant both decrement it, so it can be lower
        /// than queue.Count.
        /// </summary>
        private int waitCount;

        public SessionPool()
            : this(capacity: 1, yieldMillis: DefaultYieldMillis, yieldWhenContended: true)
        {
        }

        internal SessionPool(int yieldMillis)
            : this(capacity: 1, yieldMillis: yieldMillis, yieldWhenContended: true)
        {
        }

        internal SessionPool(int capacity, int yieldMillis, bool yieldWhenContended)
        {
            if (capacity < 1)
            {
                throw new ArgumentOutOfRangeException(Strings.StringTable.aQX());
            }

            if (yieldMillis < 1)
            {
                throw new ArgumentOutOfRangeException(Strings.StringTable.aQx());
            }

            this.capacity = capacity;
            this.yieldMillis = yieldMillis;
            this.yieldWhenContended = yieldWhenContended;
        }

        /// <summary>
        /// A pool with the given capacity and yielding disabled.
        /// </summary>
        public static SessionPool Create(int capacity)
        {
            return new SessionPool(
                capacity,
                DefaultYieldMillis,
                yieldWhenContended: false);
        }

        /// <summary>Maximum sessions allowed to own the scheduling slot at once.</summary>
        public int Capacity
        {
            get { return capacity; }
        }

        /// <summary>How many sessions currently own a slot, for diagnostics.</summary>
        public int ActiveCount
        {
            get
            {
                lock (sync)
                {
                    return active.Count;
                }
            }
        }

        /// <summary>How many sessions are currently queued waiting for a turn, for diagnostics.</summary>
        public int WaitingCount
        {
            get
            {
                lock (sync)
                {
                    return waitCount;
                }
            }
        }

        /// <summary>
        /// Waits until this session may own a slot. The session owns it until the returned
        /// lease is disposed.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="cancellation">Honored only while still queued - once the slot is granted, the session holds it until dispose.</param>
        /// <returns></returns>
        public Task<SessionLease> Acquire(string sessionId, CancellationToken cancellation, out int queuedAheadOfAdmission)
        {
            queuedAheadOfAdmission = 0;
            // A null id is stored as an empty string. The ticket starts in the Queued state even
            // if it is admitted at once.
            PendingRequest ticket = new PendingRequest(this, (sessionId ?? string.Empty));
            if (cancellation.CanBeCanceled)
            {
                // If the token is already cancelled, Register runs the callback right here. The
                // ticket is then Cancelled and its task cancelled before the lock below is taken.
                ticket.Registration = cancellation.Register(delegate { OnCancellationRequested(ticket); });
            }

            SessionLease admitNow = null;
            SessionLease provokeSoonest = null;
            lock (sync)
            {
                // Skips admission entirely for a ticket cancelled during Register, so the returned
                // task is already cancelled.
                if (ticket.State != RequestState.Cancelled)
                {
                    // A free slot alone is not enough. Any queue entry sends the request to the
                    // back so earlier arrivals keep their order.
                    if (active.Count < capacity && queue.Count == 0)
                    {
                        ticket.State = RequestState.Granted;
                        admitNow = new SessionLease(this, ticket.SessionId);
                        active.Add(admitNow);
                    }
                    else
                    {
                        // Counts the live waiters plus one for the current holder when a slot is
                        // in use. For example, 2 waiting and 1 active gives 3.
                        queuedAheadOfAdmission = waitCount + ((active.Count > 0) ? 1 : 0);
                        // Marks that waitCount now includes this ticket, so a later cancellation
                        // knows to decrement it.
                        ticket.IsQueued = true;
                        queue.Enqueue(ticket);
                        waitCount = waitCount + 1;
                        if (yieldWhenContended && active.Count > 0)
                        {
                            // Only the oldest lease is asked to yield on a new arrival.
                            provokeSoonest = active[0];
                        }
                    }
                }
            }

            if (admitNow != null)
            {
                // Disposing the registration before completing means a later cancellation cannot
                // reach this granted ticket.
                ticket.Registration.Dispose();
                // Completed outside the lock so continuations that run inline do not execute while
                // sync is held.
                ticket.Completion.TrySetResult(admitNow);
            }

            if (provokeSoonest != null)
            {
                NoticeThatSomeoneIsWaiting(provokeSoonest);
            }

            return ticket.Completion.Task;
        }

        /// <summary>
        /// Re-evaluates an active lease's yield condition once its turn has lasted the yield window.
        /// </summary>
        /// <param name="lease"></param>
        private void NoticeThatSomeoneIsWaiting(SessionLease lease)
        {
            // Returns -1 when this lease already has a timer pending or has been asked to yield,
            // so each lease runs at most one timer at a time.
            int delay = lease.ComputeYieldDelay(yieldMillis);
            if (delay < 0)
            {
                return;
            }

            // A zero delay completes at once, and the check runs on whichever thread finishes the
            // delay.
            Task.Delay(delay).ContinueWith(delegate { OnSessionNoticedPendingWork(lease); }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        private void OnSessionNoticedPendingWork(SessionLease lease)
        {
            bool stillActiveAndSomebodyWaiting;
            lock (sync)
            {
                // By the time the timer fires, the lease may have been disposed or every waiter
                // may have been granted or cancelled.
                stillActiveAndSomebodyWaiting = active.Contains(lease) && waitCount > 0;
                if (!stillActiveAndSomebodyWaiting)
                {
                    // Releasing the claim lets a later waiter start a fresh timer for this lease.
                    // After a raised yield the claim stays set, so no further timers start.
                    lease.ResetYieldClaim();
                }
            }

            if (stillActiveAndSomebodyWaiting)
            {
                lease.RaiseYield();
            }
        }

        /// <summary>
        /// Cancels a request that is still queued. Requests already granted are not touched here.
        /// </summary>
        private void OnCancellationRequested(PendingRequest ticket)
        {
            bool completeNow = false;
            lock (sync)
            {
                // Only Queued tickets change state, so a cancellation that races with a grant does
                // nothing once Promote has marked the ticket Granted.
                if (ticket.State == RequestState.Queued)
                {
                    ticket.State = RequestState.Cancelled;
                    // False when cancellation fired inside Register before the ticket was
                    // enqueued, where waitCount was never incremented.
                    if (ticket.IsQueued)
                    {
                        waitCount = waitCount - 1;
                    }
                    completeNow = true;
                }
            }

            if (completeNow)
            {
                ticket.Completion.TrySetCanceled();
            }
        }

        private void Promote(SessionLease lease)
        {
            List<PendingRequest> grantedRequests = null;
            List<SessionLease> grantedLeases = null;
            bool somebodyWaiting;
            lock (sync)
            {
                // Dispose passes each lease here at most once, so a miss means the lease was never
                // in this pool's active list.
                if (!active.Remove(lease))
                {
                    throw new InvalidOperationException(Strings.StringTable.aQY());
                }

                // Cancelled tickets are dequeued and discarded without taking a slot, so one
                // release can skip several dead entries to reach a live one.
                while (active.Count < capacity && queue.Count > 0)
                {
                    PendingRequest ticket = queue.Dequeue();
                    ticket.IsQueued = false;
                    if (ticket.State == RequestState.Queued)
                    {
                        ticket.State = RequestState.Granted;
                        waitCount = waitCount - 1;

                        SessionLease newerSlot = new SessionLease(this, ticket.SessionId);
                        active.Add(newerSlot);
                        if (grantedRequests == null)
                        {
                            grantedRequests = new List<PendingRequest>();
                            grantedLeases = new List<SessionLease>();
                        }
                        grantedRequests.Add(ticket);
                        grantedLeases.Add(newerSlot);
                    }
                }

                // Read after granting: with capacity 1 and two live waiters, one is granted and
                // the other still counts, so the new lease starts its yield timer.
                somebodyWaiting = waitCount > 0;
            }

            if (grantedRequests == null)
            {
                return;
            }

            for (int i = 0; i < grantedRequests.Count; i++)
            {
                grantedRequests[i].Registration.Dispose();
                grantedRequests[i].Completion.TrySetResult(grantedLeases[i]);
                // Only the leases granted here get a timer. Leases that were already active keep
                // whatever timer state they had.
                if (somebodyWaiting && yieldWhenContended)
                {
                    NoticeThatSomeoneIsWaiting(grantedLeases[i]);
                }
            }
        }

        private sealed class PendingRequest
        {
            public CancellationTokenRegistration Registration;
            public RequestState State;
            /// <summary>
            /// True only between Enqueue in Acquire and Dequeue in Promote.
            /// </summary>
            public bool IsQueued;
            private string sessionId;
            private TaskCompletionSource<SessionLease> completion;

            public PendingRequest(SessionPool host, string sessionId)
            {
                SessionId = sessionId;
                Completion = new TaskCompletionSource<SessionLease>();
                State = RequestState.Queued;
            }

            public string SessionId
            {
                get { return sessionId; }
                private set { sessionId = value; }
            }

            public TaskCompletionSource<SessionLease> Completion
            {
                get { return completion; }
                private set { completion = value; }
            }
        }

        /// <summary>
        /// A session's ownership of a slot. Dispose() hands the slot to the next queued request.
        /// </summary>
        internal sealed class SessionLease : IDisposable
        {
            private SessionPool host;
            private readonly string sessionId;
            private readonly Stopwatch turnAge;
            private readonly TaskCompletionSource<bool> yieldRequested;
            /// <summary>
            /// Zero when free. Set to 1 by ComputeYieldDelay's compare-exchange while a timer is
            /// pending or after a yield is raised.
            /// </summary>
            private int yieldClaimed;

            public SessionLease(SessionPool host, string sessionId)
            {
                this.host = host;
                this.sessionId = sessionId;
                this.turnAge = Stopwatch.StartNew();
                this.yieldRequested = new TaskCompletionSource<bool>();
                this.yieldClaimed = 0;
            }

            /// <summary>
            /// Completes when another session is waiting and this session has held the slot
            /// for the pool's yield window.
            /// </summary>
            public Task YieldRequested
            {
                get
                {
                    return yieldRequested.Task;
                }
            }

            internal int ComputeYieldDelay(int yieldMillis)
            {
                if (Interlocked.CompareExchange(ref yieldClaimed, 1, 0) != 0)
                {
                    return -1;
                }

                // For example, a 30000 ms window with 12000 ms elapsed gives 18000. With 31000 ms
                // elapsed the result is 0, so the check runs at once.
                long remaining = yieldMillis - turnAge.ElapsedMilliseconds;
                if (remaining <= 0)
                {
                    return 0;
                }

                if (remaining <= int.MaxValue)
                {
                    return (int)remaining;
                }

                // Clamped because Task.Delay takes an int of milliseconds.
                return int.MaxValue;
            }

            internal void ResetYieldClaim()
            {
                Interlocked.Exchange(ref yieldClaimed, 0);
            }

            internal void RaiseYield()
            {
                // TrySetResult makes repeated raises harmless, so the task completes once per
                // lease.
                yieldRequested.TrySetResult(true);
            }

            public void Dispose()
            {
                // Nulling host first means repeated or concurrent Dispose calls reach Promote only
                // once.
                SessionPool was = Interlocked.Exchange(ref host, null);
                if (was != null)
                {
                    was.Promote(this);
                }
            }
        }

        /// <summary>
        /// Moves only from Queued to Granted or from Queued to Cancelled, always under the pool's
        /// sync lock.
        /// </summary>
        private enum RequestState
        {
            Queued = 0,
            Granted = 1,
            Cancelled = 2
        }
    }
}
