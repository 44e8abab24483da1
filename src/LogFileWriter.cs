/*
 * Queues formatted log lines and appends them to one file in batches from a background task, so
 * Add itself does no file I/O. Add formats and enqueues a line, then starts the writer task if
 * none exists, or chains a new run onto the last one. Write drains the queue in windows of
 * roughly 200 ms. Dispose asks it to stop after the current batch and waits briefly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brironix.ERPAnalyser.Core
{
    public class LogFileWriter : IDisposable
    {
        private readonly BlockingCollection<string> _linesQueue;
        /// <summary>
        /// Both the per-item wait on the queue and the minimum length of one batch window, in
        /// milliseconds.
        /// </summary>
        private const int QUEUE_READ_TIMEOUT = 200;

        private Task _task;
        private bool _disposing;

        public string FileName { get; private set; }

        public LogFileWriter(string fileName)
        {
            _disposing = false;
            FileName = fileName;
            _linesQueue = new BlockingCollection<string>();
        }

        public void Add(LogEntry entry)
        {
            if (entry == null)
            {
                return;
            }
            // Layout: bracketed timestamp and severity, then the message; an inner exception's
            // message follows ' - ', and the full exception text is appended with no separator.
            var line = $"[{entry.TimeStamp:yyyy-MM-dd HH:mm:ss}] [{entry.Severity}] {entry.Message}";
            if (entry.Exception != null)
            {
                if (entry.Exception.InnerException != null)
                {
                    line = $"{line} - {entry.Exception.InnerException.Message}";
                }
                line += entry.Exception.ToString();
            }

            _linesQueue.Add(line);

            lock (_linesQueue)
            {
                if (_task == null)
                {
                    _task = Task.Factory.StartNew(a => Write(), TaskCreationOptions.LongRunning);
                }
                else
                {
                    // Chained even while a run is still going, since that run may already have
                    // seen an empty queue; a run that finds the queue empty ends at once.
                    _task = _task.ContinueWith(a => Write());
                }
            }
        }

        private void Write()
        {
            while (_linesQueue.Count > 0)
            {
                var stopwatch = new Stopwatch();
                stopwatch.Start();

                var lines = new List<string>();
                while (stopwatch.ElapsedMilliseconds < QUEUE_READ_TIMEOUT)
                {
                    string line;
                    if (!_linesQueue.TryTake(out line, QUEUE_READ_TIMEOUT))
                    {
                        break;
                    }
                    lines.Add(line);
                }

                if (stopwatch.ElapsedMilliseconds < QUEUE_READ_TIMEOUT)
                {
                    // Pads each window to the full 200 ms, e.g. 70 ms of reading sleeps 130 ms, so
                    // file appends happen at most about five times a second.
                    Thread.Sleep(QUEUE_READ_TIMEOUT - Convert.ToInt32(stopwatch.ElapsedMilliseconds));
                }
                stopwatch.Stop();

                if (lines.Any())
                {
                    try
                    {
                        File.AppendAllLines(FileName, lines.ToArray());
                    }
                    catch (Exception exception)
                    {
                        TelemetryService.TrackHandledException(exception);
                    }
                }

                if (_disposing)
                {
                    break;
                }
            }
        }

        public void Dispose()
        {
            _disposing = true;
            if (_task != null && !_task.IsCompleted)
            {
                _task.Wait(2000);
            }
        }
    }
}
