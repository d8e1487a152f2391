/*
 * Gives clients exclusive GNP access one at a time. AcquireGnpLock queues an id and creates its
 * release event. One background loop, started by Start, takes queued ids in order. For each id it
 * takes gnpLock, publishes an EventResponseGnpLock carrying the id, then waits until
 * ReleaseGnpLock sets the id's event or the token is cancelled. It then removes and disposes that
 * event and releases gnpLock before serving the next id.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Fenlario.DeviceConnector.Logging;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;

namespace Fenlario.DeviceConnector.Gnp
{
    sealed class GnpLockQueue : IGnpLockQueue, IDisposable
    {
        ILogReporter logReporter;
        IEventPublisher eventPublisher;
        IGnpLock gnpLock;
        /// <summary>
        /// Unbounded, so AcquireGnpLock's write never waits for space, and ids are served in the
        /// order they were written.
        /// </summary>
        private readonly Channel<string> gnpLockRequests;
        /// <summary>
        /// Shared by callers and the loop; an id counts as acquired while its event is here, even
        /// while the id is still waiting in the queue.
        /// </summary>
        private readonly ConcurrentDictionary<string, ManualResetEvent> releaseGnpLockRequestsResetEvents;

        public GnpLockQueue(ILogReporter logReporter, IEventPublisher eventPublisher, IGnpLock gnpLock)
        {
            this.logReporter = logReporter;
            this.eventPublisher = eventPublisher;
            this.gnpLock = gnpLock;
            this.gnpLockRequests = Channel.CreateUnbounded<string>();
            this.releaseGnpLockRequestsResetEvents = new ConcurrentDictionary<string, ManualResetEvent>();
        }

        public Task Start(CancellationToken token)
        {
            // Unwrap makes the returned task follow the async loop itself, so it completes only
            // when InternalLoop exits.
            return Task.Factory.StartNew(() => this.InternalLoop(token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
        }

        public async Task AcquireGnpLock(string id)
        {
            // Made before queuing so that a ReleaseGnpLock arriving early finds the event; the
            // loop then passes straight through WaitForRelease when this id's turn comes.
            GetOrAddReleaseResetEvent(id);

            await gnpLockRequests.Writer.WriteAsync(id);
        }

        public void ReleaseGnpLock(string id)
        {
            if (!releaseGnpLockRequestsResetEvents.TryGetValue(id, out var resetEvent))
            {
                throw new GnpLockNotAcquiredException("Requested to release GNP lock " + id + ", but it has not been acquired.");
            }

            resetEvent.Set();
        }

        private async Task InternalLoop(CancellationToken token)
        {
            try
            {
                using var cancellationRegistration = token.Register(() => gnpLockRequests.Writer.Complete());

                while (!token.IsCancellationRequested)
                {
                    var nextLock = await ReadNextLock(token);

                    if (nextLock == null)
                    {
                        return;
                    }

                    gnpLock.Take();

                    NotifyLockAcquired(nextLock);

                    // Usually the event made by AcquireGnpLock; a fresh one is made only if the
                    // entry was already removed, e.g. when the same id was queued twice.
                    var resetEvent = GetOrAddReleaseResetEvent(nextLock);
                    WaitForRelease(resetEvent, token);

                    // Removed before disposal, so a later ReleaseGnpLock for this id throws
                    // GnpLockNotAcquiredException unless the id is queued again.
                    releaseGnpLockRequestsResetEvents.TryRemove(nextLock, out _);

                    resetEvent.Dispose();

                    gnpLock.Release();
                }
            }
            catch (OperationCanceledException)
            {
                //this is expected due to task cancellation
            }
            catch (Exception ex)
            {
                await logReporter.Error(ex);
            }
        }

        /// <summary>
        /// Cancellation also sets the event, so the loop still releases gnpLock and then exits at
        /// the loop check.
        /// </summary>
        private static void WaitForRelease(ManualResetEvent resetEvent, CancellationToken token)
        {
            using var cancellationRegistration = token.Register(() => resetEvent.Set());

            resetEvent.WaitOne();
        }

        private void NotifyLockAcquired(string id) => eventPublisher.Publish(new EventResponseGnpLock { Token = id });

        private ManualResetEvent GetOrAddReleaseResetEvent(string id)
        {
            var newResetEvent = new ManualResetEvent(false);

            // If another caller added an event for this id first, the new one is disposed and the
            // existing one is returned.
            var returnedResetEvent = releaseGnpLockRequestsResetEvents.GetOrAdd(id, newResetEvent);

            if (!ReferenceEquals(newResetEvent, returnedResetEvent))
            {
                newResetEvent.Dispose();
            }

            return returnedResetEvent;
        }

        public void Dispose()
        {
            foreach (var resetEvent in releaseGnpLockRequestsResetEvents.Values)
            {
                resetEvent.Dispose();
            }
        }

        private async Task<string> ReadNextLock(CancellationToken token)
        {
            var readTask = gnpLockRequests.Reader.ReadAsync(token).AsTask();
            // An endless delay that finishes only when the token fires; WhenAny returns it without
            // throwing. It waits on a token of this read alone, so no registration outlives it.
            using var readCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            var cancellationTask = Task.Delay(Timeout.Infinite, readCancellation.Token);

            var completedTask = await Task.WhenAny(readTask, cancellationTask);

            if (completedTask == cancellationTask)
            {
                return null;
            }

            return await readTask;
        }
    }
}
