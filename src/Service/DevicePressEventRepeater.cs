/*
 * Tracks held presses by id and advances a tick count for each one on a 25 ms timer. On each tick
 * it either ends an entry or calls back with the long-press or repeat flag set; the callback
 * receives the id, both flags, the press duration in milliseconds and the caller's tag. Start adds
 * or restarts an entry and starts the timer, while Stop removes an entry, returns how long it was
 * held and stops the timer once no entry is left. The timer thread and the public calls share the
 * dictionary, guarded by a lock on it.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.Timers;

    public class DevicePressEventRepeater
    {
        /// <summary>
        /// Keyed by event id; it also serves as the lock object for every access, including the
        /// timer handler.
        /// </summary>
        private readonly Dictionary<UInt64, DevicePressEventData> _evntData;

        /// <summary>
        /// Scratch list reused on each tick to collect ids for removal after the loop, because the
        /// dictionary can't be changed while it is being enumerated.
        /// </summary>
        private readonly List<UInt64> _idList;

        private readonly Timer _timer;

        private readonly Action<UInt64, Boolean, Boolean, Int32, Object> _callback;

        public DevicePressEventRepeater(Action<UInt64, Boolean, Boolean, Int32, Object> callback)
        {
            this._evntData = new Dictionary<UInt64, DevicePressEventData>();
            this._idList = new List<UInt64>();
            this._timer = new Timer();

            callback.CheckNullArgument(nameof(callback));

            // Elapsed is raised on a thread-pool thread, so callbacks run off the caller's thread
            // and while the dictionary lock is held.
            this._timer.Interval = 25;
            this._timer.Elapsed += (a, b) => {
                this.OnTimerElapsed();
            };
            this._timer.AutoReset = true;
            this._callback = callback;
        }

        public void Start(Int64 timeStamp, UInt64 eventId, Object tag = null)
        {
            lock (this._evntData)
            {
                // Pressing an id that is already tracked replaces its entry, which restarts its
                // tick count from zero with the new time stamp.
                this._evntData[eventId] = new DevicePressEventData(timeStamp, tag);
                this._timer.Start();
            }
        }

        public Int32 Stop(UInt64 eventId)
        {
            lock (this._evntData)
            {
                var timeElapsed = -1;
                // An unknown id returns -1 and stops the timer only if the dictionary is empty.
                if (this._evntData.TryGetValue(eventId, out var data))
                {
                    timeElapsed = data.GetPressDuration();
                    this._evntData.Remove(eventId);
                }
                if (this._evntData.Count == 0)
                {
                    this._timer.Stop();
                }
                return timeElapsed;
            }
        }

        public void Clear()
        {
            lock (this._evntData)
            {
                this._evntData.Clear();
                this._timer.Stop();
            }
        }

        private void OnTimerElapsed()
        {
            var lockTaken = false;

            // Waits at most 14 ms, less than the 25 ms interval; if the lock is busy, this tick is
            // skipped and no entry advances.
            System.Threading.Monitor.TryEnter(this._evntData, 14, ref lockTaken);

            if (lockTaken)
            {
                try
                {
                    this._idList.Clear();

                    foreach (var eventData in this._evntData)
                    {
                        eventData.Value.Advance();

                        // The final test comes first, so an entry past the maximum gets no
                        // callback on that tick and is only removed.
                        if (eventData.Value.IsFinal())
                        {
                            // Final, this id will be removed below for being at maximum longpress
                            this._idList.Add(eventData.Key);
                        }
                        else if (eventData.Value.IsLongPress())
                        {
                            // Longpress
                            this._callback(eventData.Key, true, false, eventData.Value.GetPressDuration(), eventData.Value.Tag);
                        }
                        else if (eventData.Value.IsRepeatPress())
                        {
                            // Repeat press
                            this._callback(eventData.Key, false, true, eventData.Value.GetPressDuration(), eventData.Value.Tag);
                        }
                    }

                    // Stop re-enters the lock this thread already holds, which Monitor allows;
                    // removing after the loop keeps the enumeration valid.
                    foreach (var id in this._idList)
                    {
                        this.Stop(id);
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(this._evntData);
                }
            }
        }

        // Class that tracks the advance of an individual timer tick
        private class DevicePressEventData
        {
            // Maximum longpress duration before it will be automatically terminated
            // Command holds it until it gets release event
            private const Int32 _maxTickCountTotal = 15;

            // Device event time stamp
            private readonly Int64 _time;

            // Number of ticks past
            private Int32 _tickCountCurrent;

            public Object Tag { get; }

            public DevicePressEventData(Int64 timeStamp, Object tag)
            {
                this._time = timeStamp;
                this.Tag = tag;
            }

            public void Advance() => this._tickCountCurrent++;

            /// <summary>
            /// With the 25 ms interval, the 36th tick, about 900 ms after Start, is more than the
            /// maximum of 15 ticks past the long-press tick.
            /// </summary>
            public Boolean IsFinal()          => this._tickCountCurrent > 20 + _maxTickCountTotal;
            public Boolean IsLongPress()      => 20 == this._tickCountCurrent;
            public Boolean IsRepeatPress()    => this._tickCountCurrent > 20;
            /// <summary>
            /// Treats the stamp as DateTime ticks of 100 ns, so dividing the difference by 10000
            /// gives milliseconds: a stamp 5,000,000 ticks old reports 500. A stamp of zero or less
            /// yields -1.
            /// </summary>
            public Int32   GetPressDuration() => this._time > 0 ? (Int32)((DateTime.Now.Ticks - this._time) / 10000) : -1;
        }
    }
}
