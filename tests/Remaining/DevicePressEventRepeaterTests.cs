namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using Zalbevan.Service;
    using Xunit;

    public class DevicePressEventRepeaterTests
    {
        private sealed record Press(UInt64 Id, Boolean LongPress, Boolean Repeat, Int32 Duration, Object Tag, Int64 At);

        [Fact]
        public void AHeldPressGetsOneLongPressThenRepeatsAndItsHeldTimeOnRelease()
        {
            var stopwatch = Stopwatch.StartNew();
            var presses = new ConcurrentQueue<Press>();
            var repeater = new DevicePressEventRepeater((id, longPress, repeat, duration, tag) => presses.Enqueue(new Press(id, longPress, repeat, duration, tag, stopwatch.ElapsedMilliseconds)));

            repeater.Start(DateTime.Now.Ticks, 7, "button");
            SpinWait.SpinUntil(() => presses.Count >= 4, 15000);
            var heldTime = repeater.Stop(7);
            var afterStop = presses.Count;

            var all = presses.ToArray();
            Assert.True(all.Length >= 4);
            Assert.All(all, p => Assert.Equal((7UL, "button"), (p.Id, p.Tag)));
            Assert.True(all[0].LongPress && !all[0].Repeat);
            Assert.InRange(all[0].At, 2000, 10000);
            Assert.InRange(all[0].Duration, 2000, 10000);
            Assert.All(all.Skip(1), p => Assert.True(p.Repeat && !p.LongPress));
            Assert.InRange(all[3].At - all[1].At, 0, 3000);
            Assert.True(heldTime >= all.Last().Duration);

            Thread.Sleep(400);
            Assert.Equal(afterStop, presses.Count);
        }

        [Fact]
        public void APressReleasedEarlyGetsNoCallbackAndAnUnknownPressHasNoHeldTime()
        {
            var presses = new ConcurrentQueue<UInt64>();
            var repeater = new DevicePressEventRepeater((id, longPress, repeat, duration, tag) => presses.Enqueue(id));

            repeater.Start(DateTime.Now.Ticks, 1);
            repeater.Start(0, 2);
            Thread.Sleep(1000);
            Assert.InRange(repeater.Stop(1), 990, 10000);
            Assert.Equal(-1, repeater.Stop(2));
            Assert.Equal(-1, repeater.Stop(3));

            repeater.Start(DateTime.Now.Ticks, 4);
            repeater.Clear();
            Thread.Sleep(1000);
            Assert.Equal(-1, repeater.Stop(4));
            Assert.Empty(presses);
        }
    }
}
