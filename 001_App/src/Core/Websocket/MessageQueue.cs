/*
 * Feeds queued items one at a time, in FIFO order, to a callback given to the constructor, on a
 * single background task started by that constructor. Enqueue adds the item and then releases the
 * semaphore, so its count equals the number of items waiting. Stop cancels the loop, and items
 * still queued after that are not processed.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Websocket
{
    public class MessageQueue<T>
    {
        private readonly ConcurrentQueue<T> _messageQueue = new ConcurrentQueue<T>();
        /// <summary>
        /// Starts at zero, so the consumer waits until the first Enqueue releases it.
        /// </summary>
        private readonly SemaphoreSlim _messagePending = new SemaphoreSlim(0);
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private readonly Action<T> _messageProcessor;
        private readonly Task _backgroundTask;

        public MessageQueue(Action<T> messageProcessor)
        {
            _messageProcessor = messageProcessor;
            _backgroundTask = Task.Run(ProcessQueueAsync);
        }

        public void Enqueue(T message)
        {
            _messageQueue.Enqueue(message);
            _messagePending.Release();
        }

        /// <summary>
        /// Waits at most 100 ms for the loop to end. A loop cancelled inside WaitAsync ends as
        /// cancelled, and Wait reports that as the AggregateException caught here.
        /// </summary>
        public void Stop()
        {
            _cancellationTokenSource.Cancel();
            try
            {
                _ = _backgroundTask.Wait(100);
            }
            catch (AggregateException)
            {
            }
        }

        private async Task ProcessQueueAsync()
        {
            while (!_cancellationTokenSource.Token.IsCancellationRequested)
            {
                await _messagePending.WaitAsync(_cancellationTokenSource.Token);
                if (_messageQueue.TryDequeue(out var message))
                {
                    try
                    {
                        _messageProcessor(message); // Process the message.
                    }
                    catch (Exception e)
                    {
                        // The exception is logged and not rethrown, so one failing item does not
                        // stop the consumer from processing later items.
                        Common.Log.Log.LogException(e, $"{nameof(MessageQueue<T>)}");
                    }
                }
            }
        }
    }
}
