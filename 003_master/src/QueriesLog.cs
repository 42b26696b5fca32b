/*
 * Collects queries in a locked queue and appends them to a text file on a one-shot timer. Work
 * drains the queue in batches of at most maxRecords. It then re-arms the timer so that runs start
 * roughly PeriodOprosa milliseconds apart. Stop halts the timer, flushes what is left and disposes
 * it. Errors are swallowed throughout, so logging never throws to callers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;

namespace NORTALIN
{
    class QueriesLog
    {
        private Timer TimerWork;
        private TimerCallback timerDelegateWork;

        private Queue<FMW_query> LogQueue = new Queue<FMW_query>();

        /// <summary>
        /// Timer period in milliseconds; the constructor uses it for the first delay, and later
        /// changes affect only the following re-arms.
        /// </summary>
        private int periodOprosa = 5000;
        private string fileName;
        /// <summary>
        /// Largest batch written by one WriteLog call.
        /// </summary>
        private int maxRecords = 2000;
        private bool inWork = false;

        public int PeriodOprosa
        {
            get { return periodOprosa; }
            set { periodOprosa = value; }
        }

        public int MaxRecords
        {
            get { return maxRecords; }
            set { maxRecords = value; }
        }

        private DateTime nextDTcheckTempFile = DateTime.MinValue;

        public QueriesLog(string logFullFileName)
        {
            fileName = logFullFileName;
            startTimer();
        }

        private void startTimer()
        {
            try
            {
                timerDelegateWork = new TimerCallback(Work);
                TimerWork = new Timer(timerDelegateWork, this, PeriodOprosa, -1);
            }
            catch (Exception ex1)
            {
            }
        }

        internal void Stop()
        {
            try
            {
                TimerWork.Change(-1, -1);
                // Flushes remaining entries synchronously; Work's finally re-arms the timer, which
                // the Dispose call that follows then stops.
                Work(null);
                TimerWork.Dispose();
            }
            catch (Exception ex)
            {
            }
        }

        internal void AddQueue(FMW_query log)
        {
            try
            {
                lock (LogQueue)
                {
                    LogQueue.Enqueue(log); 
                }
            }
            catch (Exception ex)
            {
            }
        }

        internal void Work(Object stateInfo)
        {
            inWork = true;
            DateTime Start = DateTime.UtcNow;
            try
            {
                bool fch = true;
                // Loops until the queue is empty or a batch step throws; write errors are caught
                // inside WriteListLog, so they do not end the loop.
                while (fch && inWork)
                {
                    List<FMW_query> list = new List<FMW_query>();
                    try
                    {
                        lock (LogQueue)
                        {
                            // For example, 4500 queued entries with maxRecords 2000 are written as
                            // 2000, 2000 and 500, and the next pass finds the queue empty.
                            if (LogQueue.Count > 0)
                                while (LogQueue.Count > 0 && list.Count < maxRecords)
                                    list.Add(LogQueue.Dequeue());
                            else
                                fch = false;
                        }
                        if (list.Count > 0)
                            WriteLog(list);
                    }
                    catch
                    {
                        fch = false;
                    }
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                // The next delay subtracts this run's time: with a 5000 ms period, 1200 ms of work
                // gives 3800 ms, and 5000 ms or more gives 10 ms.
                TimeSpan delta_time = DateTime.UtcNow - Start;
                int next_time = PeriodOprosa;
                if (delta_time.TotalMilliseconds < PeriodOprosa)
                    next_time = PeriodOprosa - (int)delta_time.TotalMilliseconds;
                else
                    next_time = 10;

                if (next_time <= 0 || next_time > PeriodOprosa)
                    next_time = PeriodOprosa;

                inWork = false;
                try { TimerWork.Change(next_time, -1); } catch { }
            }
        }

        private string WriteLog(List<FMW_query> list)
        {
            try
            {
                WriteListLog(list);
                return null;
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        private string WriteListLog(List<FMW_query> list)
        {
            try
            {
                StringBuilder strLog = new StringBuilder();

                foreach (FMW_query item in list)
                    strLog.AppendLine(string.Format("[{0}] Type={1}. Destin={2}. Query={3}", DateTime.Now, item.query_type, item.query_destination, item.query));

                if (strLog.Length > 0)
                    File.AppendAllText(fileName, strLog.ToString());
            }
            catch (Exception ex)
            {
                return "";
            }
            return "";
        }
    }
}
