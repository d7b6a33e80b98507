/*
 * Tracks held presses by event id and reports their progress on a shared one-second timer. The
 * callback receives the id, a long-press flag, a repeat flag, elapsed milliseconds and the
 * caller's tag. Start registers or replaces a press and starts the timer. Stop removes it, returns
 * its duration and stops the timer once none are left. Each tick advances every press by one
 * second; presses past 15 seconds are dropped without a callback. Locking the dictionary
 * serializes all access to the press table.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.Timers;

    /// <summary>
    /// The long/repeat press action progresses approximately every second (1000ms)
    /// </summary>
    public class DevicePressEventRepeater
    {
        private readonly Dictionary<UInt64, Progress> _reservations;
        /// <summary>
        /// Reused on each tick, because entries cannot be removed from the dictionary while it is
        /// being enumerated.
        /// </summary>
        private readonly List<UInt64> _reservationsToRemove;
        /// <summary>
        /// Elapsed runs on a pool thread, and AutoReset makes it fire every 1000 ms until stopped.
        /// </summary>
        private readonly Timer _repeatEventTimer;
        private readonly Action<UInt64, Boolean, Boolean, Int32, Object> _repeatEventCallback;

        public DevicePressEventRepeater(Action<UInt64, Boolean, Boolean, Int32, Object> callback)
        {
            this._reservations = new Dictionary<UInt64, Progress>();
            this._reservationsToRemove = new List<UInt64>();
            this._repeatEventTimer = new Timer();

            ObjectExtensions.CheckNullArgument(callback, nameof(callback));

            this._repeatEventCallback = callback;

            this._repeatEventTimer.Interval = 1000;
            this._repeatEventTimer.AutoReset = true;
            this._repeatEventTimer.Elapsed += (a, b) => { this.OnTimerElapsed(); };
        }

        public void Start(Int64 timeStamp, UInt64 eventId, Object tag = null)
        {
            lock (this._reservations)
            {
                // Starting an id that is already tracked replaces its progress, restarting its
                // second count and timestamp.
                this._reservations[eventId] = new Progress(timeStamp, tag);

                this._repeatEventTimer.Start();
            }
        }

        public Int32 Stop(UInt64 eventId)
        {
            var pressDurationMs = -1;

            lock (this._reservations)
            {
                if (this._reservations.TryGetValue(eventId, out var progress))
                {
                    pressDurationMs = progress.GetPressDuration();
                    this._reservations.Remove(eventId);
                }

                if (this._reservations.Count == 0)
                {
                    this._repeatEventTimer.Stop();
                }

                return pressDurationMs;
            }
        }

        public void Clear()
        {
            lock (this._reservations)
            {
                this._repeatEventTimer.Stop();
                this._reservations.Clear();
            }
        }

        private void OnTimerElapsed()
        {
            var entered = false;

            // Waits at most 13 ms for the lock; if Start, Stop or Clear holds it longer, this
            // whole tick is skipped and no press advances.
            System.Threading.Monitor.TryEnter(this._reservations, 13, ref entered);

            if (entered)
            {
                try
                {
                    this._reservationsToRemove.Clear();

                    foreach (var kvp in this._reservations)
                    {
                        // For one press, tick 1 makes the count 1 and reports a long press, and
                        // ticks 2 to 15 report 14 repeats. Tick 16 gives 16, which exceeds 15, so
                        // the press is queued for removal with no callback.
                        kvp.Value.Advance();

                        if (kvp.Value.IsFinal())
                        {
                            this._reservationsToRemove.Add(kvp.Key);
                            continue;
                        }

                        if (kvp.Value.IsLongPress())
                        {
                            // The callback runs on the timer thread while the lock is held, so
                            // Start, Stop and Clear wait until it returns.
                            this._repeatEventCallback(kvp.Key, true, false, kvp.Value.GetPressDuration(), kvp.Value.Tag);
                        }
                        else if (kvp.Value.IsRepeatPress())
                        {
                            this._repeatEventCallback(kvp.Key, false, true, kvp.Value.GetPressDuration(), kvp.Value.Tag);
                        }
                    }

                    foreach (var eventId in this._reservationsToRemove)
                    {
                        // Stop re-enters the lock this thread already holds, which Monitor allows,
                        // and stops the timer if the table empties; the returned duration is
                        // discarded.
                        this.Stop(eventId);
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(this._reservations);
                }
            }
        }

        private class Progress
        {
            private const Int32 FinalPressDurationSeconds = 15;

            private readonly Int64 _timeStamp;
            private Int32 _secondsElapsed;
            private readonly Object _tag;

            public Object Tag => this._tag;

            public Progress(Int64 timestamp, Object tag)
            {
                this._timeStamp = timestamp;
                this._tag = tag;
            }

            public void Advance() => this._secondsElapsed += 1;

            public Boolean IsFinal() => this._secondsElapsed > DevicePressEventRepeater.Progress.FinalPressDurationSeconds;

            public Boolean IsLongPress() => 1 == this._secondsElapsed;

            public Boolean IsRepeatPress() => this._secondsElapsed > 1;

            /// <summary>
            /// Compared with DateTime.Now.Ticks at 10,000 ticks per millisecond, so a press 2.5
            /// seconds old gives 25,000,000 / 10,000 = 2500. A timestamp of zero or less gives -1.
            /// </summary>
            public Int32 GetPressDuration() => this._timeStamp <= 0 ? -1 : (Int32)((DateTime.Now.Ticks - this._timeStamp) / 10000);
        }
    }
}
