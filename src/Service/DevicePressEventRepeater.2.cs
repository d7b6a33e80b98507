/*
 * Turns held device buttons into timed callbacks. Start records a press by event id and runs a 150
 * ms repeating timer, and each tick advances every held press: tick 15 gives one long-press
 * callback, ticks 16 to 100 give repeats, and tick 101 drops the press. Stop ends a press and
 * returns its duration, and the timer halts once no press remains. The pressEvents dictionary is
 * the lock shared by callers and the timer thread.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;
    using System.Timers;

    /// <summary>
    /// Utility class to help transform button press events into long press events
    /// </summary>
    /// <remarks>
    /// An application subclassing this class should use Start on button press
    /// and Stop on button release
    /// </remarks>
    public class DevicePressEventRepeater
    {
        private class PressState
        {
            /// <summary>
            /// At 150 ms per tick, 15 ticks is about 2250 ms of holding before the long-press
            /// callback.
            /// </summary>
            private const Int32 LongPressThreshold = 15; // timer ticks

            private readonly Int64 timestamp;
            private Int32 tickCount;
            private readonly Object tag;

            public Object Tag => this.tag;

            public PressState(Int64 timestamp, Object tag)
            {
                this.timestamp = timestamp;
                this.tag = tag;
            }

            public void Advance()
            {
                this.tickCount++;
            }

            /// <returns>true if it is time to fire a completed press event</returns>
            public Boolean IsFinal()
            {
                // True from tick 101, about 15150 ms; the timer then removes the press without a
                // callback.
                return this.tickCount > 100;
            }

            /// <returns>true if it is time to fire a long-press event</returns>
            public Boolean IsLongPress()
            {
                return this.tickCount == LongPressThreshold;
            }

            /// <returns>true if it is time to fire a second or subsequent long-press event</returns>
            public Boolean IsRepeatPress()
            {
                // Because IsFinal is checked first, ticks 16 to 100 each fire a repeat, 85 in all.
                return this.tickCount > LongPressThreshold;
            }

            public Int32 GetPressDuration()
            {
                // The timestamp is expected in DateTime ticks; example: 22,500,000 ticks before
                // now gives 22,500,000 / 10,000 = 2250 ms, and a timestamp of zero or less gives
                // -1.
                return (Int32)(this.timestamp <= 0 ? -1 : (DateTime.Now.Ticks - this.timestamp) / TimeSpan.TicksPerMillisecond);
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="callback">A method to use when firing long-press events</param>
        public DevicePressEventRepeater(Action<UInt64, Boolean, Boolean, Int32, Object> callback)
        {
            callback.CheckNullArgument(nameof(callback));
            this.callback = callback;
            // The timer raises Elapsed on a thread-pool thread, so the state it touches is guarded
            // by the pressEvents lock.
            this.timer.Elapsed += (a, b) => { this.OnTimerElapsed(); };
            this.timer.Interval = 150f;
            this.timer.AutoReset = true;
        }

        private readonly Dictionary<UInt64, PressState> pressEvents = new Dictionary<UInt64, PressState>();

        /// <summary>
        /// Collects ids to remove after the loop, since removing from pressEvents while enumerating
        /// it would throw.
        /// </summary>
        private readonly List<UInt64> stopList = new List<UInt64>();

        private readonly Timer timer = new Timer();

        private readonly Action<UInt64, Boolean, Boolean, Int32, Object> callback;

        /// <summary>
        /// Indicate the beginning of a press fevent for a component
        /// </summary>
        /// <param name="timeStamp"></param>
        /// <param name="eventId"></param>
        /// <param name="tag"></param>
        public void Start(Int64 timeStamp, UInt64 eventId, Object tag = null)
        {
            lock (this.pressEvents)
            {
                // A Start for an id already held replaces its state, so its tick count starts
                // again at zero.
                this.pressEvents[eventId] = new PressState(timeStamp, tag);
                this.timer.Start();
            }
        }

        /// <summary>
        /// Indicate the end of a press event for a component
        /// </summary>
        /// <param name="eventId"></param>
        /// <returns>Press duration in milliseconds</returns>
        public Int32 Stop(UInt64 eventId)
        {
            lock (this.pressEvents)
            {
                var duration = -1;
                // An unknown id returns -1, and the timer check below still runs.
                if (this.pressEvents.TryGetValue(eventId, out var pressEvent))
                {
                    duration = pressEvent.GetPressDuration();
                    this.pressEvents.Remove(eventId);
                }
                if (this.pressEvents.Count == 0)
                {
                    this.timer.Stop();
                }
                return duration;
            }
        }

        /// <summary>
        /// Call upon disconnection from the device
        /// </summary>
        public void Clear()
        {
            lock (this.pressEvents)
            {
                this.timer.Stop();
                this.pressEvents.Clear();
            }
        }

        /// <summary>
        /// Invoked periodically to issue long-press events or clean up the expiried pressEvents
        /// </summary>
        private void OnTimerElapsed()
        {
            var lockTaken = false;
            // Waits at most 15 ms for the lock; if it is busy, this tick is skipped and no press
            // advances, which stretches timings.
            System.Threading.Monitor.TryEnter(this.pressEvents, 15, ref lockTaken);
            if (lockTaken)
            {
                try
                {
                    this.stopList.Clear();
                    foreach (var item in this.pressEvents)
                    {
                        item.Value.Advance();
                        if (item.Value.IsFinal())
                        {
                            this.stopList.Add(item.Key);
                        }
                        else
                        {
                            if (item.Value.IsLongPress())
                            {
                                // Arguments are event id, long-press flag, repeat flag, duration
                                // in ms and tag; the callback runs inside the lock, which the same
                                // thread can re-enter.
                                this.callback(item.Key, true, false, item.Value.GetPressDuration(), item.Value.Tag);
                            }
                            else if (item.Value.IsRepeatPress())
                            {
                                this.callback(item.Key, false, true, item.Value.GetPressDuration(), item.Value.Tag);
                            }
                        }
                    }
                    foreach (var item in this.stopList)
                    {
                        // Stop re-enters the lock this thread already holds, removes the press
                        // without a callback, and discards the duration.
                        this.Stop(item);
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(this.pressEvents);
                }
            }
        }
    }
}
