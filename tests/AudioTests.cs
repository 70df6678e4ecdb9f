using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dictation2;
using Xunit;

public class AudioTests
{
    [Fact]
    public void QueueDrainsAfterCompletionAndRefusesLateBuffers()
    {
        var queue = new AudioChunkQueue(0);
        var consumer = Task.Run(() => queue.A(CancellationToken.None).Select(c => c[0]).ToArray());
        bool dropped;
        Assert.True(queue.A(new byte[] { 1 }, out dropped));
        Assert.True(queue.A(new byte[] { 2 }, out dropped));
        Assert.False(dropped);
        queue.A();
        Assert.False(queue.A(new byte[] { 3 }, out dropped));
        Assert.True(consumer.Wait(5000));
        Assert.Equal(new byte[] { 1, 2 }, consumer.Result);
    }

    [Fact]
    public void FullQueueDropsOldestAndCancelStopsConsumer()
    {
        var queue = new AudioChunkQueue(2);
        bool dropped = false;
        for (byte i = 1; i <= 3; i++) queue.A(new[] { i }, out dropped);
        Assert.True(dropped);
        using (var cancel = new CancellationTokenSource())
        {
            var seen = queue.A(cancel.Token).Take(2).Select(c => c[0]).ToArray();
            Assert.Equal(new byte[] { 2, 3 }, seen);
            var waiting = Task.Run(() => queue.A(cancel.Token).Count());
            cancel.Cancel();
            Assert.Throws<AggregateException>(() => waiting.Wait(5000));
            Assert.IsAssignableFrom<OperationCanceledException>(waiting.Exception.InnerException);
        }
    }
}
