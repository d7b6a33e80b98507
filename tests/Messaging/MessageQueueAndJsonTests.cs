namespace Zalbevan.Tests
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;
    using Zalbevan.Service;

    public class MessageQueueAndJsonTests
    {
        [Fact]
        public void TheRequestQueueRunsRequestsOneAtATimeAndAnswersEachCaller()
        {
            var queue = new ZalbevanMessageRequestQueue();
            queue.Start();
            var running = 0;
            var overlapped = false;
            Object Handle(ZalbevanMessageRequest request)
            {
                overlapped |= Interlocked.Increment(ref running) > 1;
                Thread.Sleep(20);
                Interlocked.Decrement(ref running);
                return request.Name + " done";
            }

            var answers = Enumerable.Range(0, 6).Select(i => Task.Run(() => queue.ProcessRequest(new ZalbevanMessageRequest("R" + i), Handle))).ToArray();
            Assert.True(Task.WaitAll(answers, 10000));

            // A request that throws answers its caller with null, and the queue goes on.
            var failed = Task.Run(() => queue.ProcessRequest(new ZalbevanMessageRequest("Bad"), request => throw new InvalidOperationException()));
            Assert.True(failed.Wait(10000));
            Assert.Null(failed.Result);
            Assert.Equal("R0 done", queue.ProcessRequest(new ZalbevanMessageRequest("R0"), Handle));
            queue.Stop();

            Assert.False(overlapped);
            Assert.Equal(Enumerable.Range(0, 6).Select(i => "R" + i + " done"), answers.Select(a => (String)a.Result));
        }

        [Fact]
        public void MessageJsonCarriesNoTypeNamesAndReadsRemotePluginActionsBack()
        {
            var list = new RemotePluginActionListModel();
            list.Commands.Add(new RemotePluginCommandModel("Mute", "Mute", "Mutes", "Audio"));
            list.Adjustments.Add(new RemotePluginAdjustmentModel("Volume", "Volume", "Sets the volume", "Audio", "Mute"));

            var json = ZalbevanMessageJsonConvert.SerializeMessage(list);
            Assert.DoesNotContain("$type", json);
            var read = ZalbevanMessageJsonConvert.DeserializeMessage<RemotePluginActionListModel>(json);
            Assert.Equal(1, read.Commands.Single().ActionType);
            var adjustment = read.Adjustments.Single();
            Assert.Equal((Int32)RemotePluginActionType.Adjustment, adjustment.ActionType);
            Assert.True(adjustment.HasReset);
            Assert.Equal("Mute", adjustment.ResetCommandName);

            Assert.False(ZalbevanMessageJsonConvert.TryDeserializeMessage<RemotePluginActionListModel>("{\"Commands\":", out var broken));
            Assert.Null(broken);
        }
    }
}
