/*
 * A producer-consumer log. Clear, Add and Update only queue command objects in a concurrent
 * BlockingCollection. While a view is attached, a background task takes the commands in order and
 * passes each one to the view through BeginInvokeView. Each entry gets its HH:mm:ss.fff local-time
 * prefix when it is queued, not when it is shown. Commands queued while no view is attached stay
 * in the queue until the next attach starts a new consumer.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using JalreTor.Infrastructure.Ui;

namespace JalreTor.Log
{
    /// <summary>
    /// View model for Log.
    /// </summary>
    public class LogViewModel : ViewModel<ILogView>, ILog
    {
        /// <summary>
        /// The collection has no capacity limit, so queuing a command never blocks the caller.
        /// </summary>
        private readonly BlockingCollection<object> _log = new BlockingCollection<object>();

        private CancellationTokenSource _cancellationTokenSource;

        public void Clear()
        {
            _log.Add(new ClearLogCommand());
        }

        public void Add(string format, params object[] args)
        {
            _log.Add(new AddLogEntryCommand {Entry = string.Format("{0} {1}", System.DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture), string.Format(format, args))});
        }

        public void Update(string format, params object[] args)
        {
            _log.Add(new UpdateLogEntryCommand { Entry = string.Format("{0} {1}", System.DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture), string.Format(format, args)) });
        }

        protected override void OnViewAttached(bool isReattached)
        {
            // A new token source is made on every attach, so a reattach after a detach starts a
            // fresh consumer.
            _cancellationTokenSource = new CancellationTokenSource();
            StartLog(_cancellationTokenSource.Token);
        }

        protected override void OnViewDetached()
        {
            // Cancelling stops GetConsumingEnumerable and ends the consumer task. Unprocessed
            // commands stay queued.
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
        }

        private void StartLog(CancellationToken cancellationToken)
        {
            Task.Factory.StartNew(() =>
            {
                // The consumer blocks while the queue is empty and handles commands in the order
                // they were added. Objects of any other type are skipped.
                foreach (var entry in _log.GetConsumingEnumerable(cancellationToken))
                {
                    if (entry is ClearLogCommand)
                    {
                        BeginInvokeView(v => v.ClearLog());
                    }
                    else if (entry is AddLogEntryCommand)
                    {
                        BeginInvokeView(v => v.AppendToLog(string.Format("{0}", ((AddLogEntryCommand)entry).Entry)));
                    }
                    else if (entry is UpdateLogEntryCommand)
                    {
                        BeginInvokeView(v => v.UpdateLog(string.Format("{0}", ((UpdateLogEntryCommand)entry).Entry)));
                    }
                }
            }, cancellationToken);
        }
    }
}
