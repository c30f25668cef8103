/*
 * Runs matrix requests in parallel. AddRequest puts them on a blocking queue. A fixed number of
 * consumer tasks, each using a MatrixProvider obtained under its own name, take requests one at a
 * time and calculate the matrix. Each then lets the request handle the response or raises
 * OnMatrixCalculationResponse. CompleteAdding or Dispose closes the queue and blocks until every
 * consumer has drained it and stopped. The construction token stops both adding and consuming.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using RaldaNo.HereMap.DataProvider.MatrixCalculation;

namespace RaldaNo.HereMap.DataProvider.Queues
{
    public class MatrixCalculationTaskQueue : IDisposable
    {
        private readonly CancellationToken m_Token;

        private readonly BlockingCollection<IMatrixRequest> m_RequestsQueue;
        private readonly Task[] m_Consumers;
        private bool m_IsDisposed;
        public event MatrixCalculationResponseDelegate OnMatrixCalculationResponse;

        public MatrixCalculationTaskQueue(int simultaneousRequests = 5, CancellationToken token = default)
        {
            m_Token = token;

            // The ConcurrentQueue backing hands requests out in the order they were added.
            m_RequestsQueue = new BlockingCollection<IMatrixRequest>(new ConcurrentQueue<IMatrixRequest>());

            m_Consumers = new Task[simultaneousRequests];

            for (int i = 0; i < simultaneousRequests; i++)
            {
                string consumerName = $"MatrixCalculationTask{i + 1}";
                // Consumers are named MatrixCalculationTask1 to N, five by default; the token
                // given to Task.Run only keeps a consumer from starting if it is already
                // cancelled.
                m_Consumers[i] = Task.Run(async () => await Consume(consumerName).ConfigureAwait(false), token);
            }
        }

        public void Dispose()
        {
            if (m_IsDisposed) { return; }

            m_IsDisposed = true;

            m_RequestsQueue.CompleteAdding();
            // Waiting for the consumers before disposing the queue keeps them from calling Take on
            // a disposed collection.
            Task.WaitAll(m_Consumers);

            foreach (var task in m_Consumers)
            {
                task.Dispose();
            }
            m_RequestsQueue.Dispose();
        }

        public void AddRequest(IMatrixRequest request)
        {
            m_Token.ThrowIfCancellationRequested();
           
            m_RequestsQueue.Add(request);
        }

        public void CompleteAdding()
        {
            m_Token.ThrowIfCancellationRequested();

            m_RequestsQueue.CompleteAdding();
            // Blocks the caller until all queued requests are processed; adding is not possible
            // afterwards.
            Task.WaitAll(m_Consumers);
        }

        private async Task Consume(string name)
        {
            m_Token.ThrowIfCancellationRequested();

            var matrixProvider = MatrixProvider.GetInstance(name);

            while (true)
            {
                try
                {
                    // Take blocks until a request arrives and throws InvalidOperationException
                    // once the queue is completed and empty. Cancellation raises
                    // OperationCanceledException, which this loop doesn't catch, so the consumer
                    // ends.
                    var request = m_RequestsQueue.Take(m_Token);
                    m_Token.ThrowIfCancellationRequested();

                    var response = await matrixProvider.CalculateMatrixAsync(request, m_Token).ConfigureAwait(false);

                    // True from ProcessResponse means the request handled the result itself;
                    // otherwise event subscribers receive the request and response.
                    if (!request.ProcessResponse(response))
                    {
                        OnMatrixCalculationResponse?.Invoke(request, response);
                    }
                }
                catch (InvalidOperationException)
                {
                    // InvalidOperationException occures if m_RequestsQueue.CompleteAdding() called
                    break;
                }
            }
        }
    }
}
