/*
 * Exercises the shared helpers one fact at a time: the packed Sample encoding and its flag values,
 * time windows and four-sample averaging over sample lists, a fixed-size queue, numeric helpers,
 * property-change and UI dispatch, timeouts, HTTP helpers against a loopback HttpListener,
 * background threads, directories and enum attributes. Most facts stand alone. Two of them swap
 * process-wide state, the UI executor and the current directory, and put it back in finally blocks
 * so later facts see the inline executor and the original directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObnoTec;
using ObnoTec.Common;
using ObnoTec.Common.Helpers;
using ObnoTec.Common.Reflection;
using ObnoTec.Models;
using Xunit;

public class CommonTests
{
    [Fact]
    public void SampleEncodesBothScalesAndKeepsStoredFlagsDistinct()
    {
        // 1.23456 s is stored as 12345, the time times 10000 with the fraction dropped. 5.25 fits
        // the fine scale, so it is kept as 525 hundredths with the 0x8000 scale bit set.
        var small = new Sample(1.23456, 5.25, SampleType.Work);
        Assert.Equal(12345u, small.time);
        Assert.Equal(0x8000 | 525, small.value);
        Assert.Equal(5.25, small.Value, 6);
        // 123.5 reads back exactly, so values beyond the fine scale still keep tenths.
        Assert.Equal(123.5, new Sample(0, 123.5).Value, 6);
        // 3276.7 is 32767 tenths (0x7FFF), the most that fits with the 0x8000 bit clear.
        // ConvertValue must give the same raw value the constructor stores.
        Assert.Equal(3276.7, new Sample(0, 5000).Value, 6);       // saturates below the scale bit
        Assert.Equal(new Sample(0, 5000).value, Sample.ConvertValue(5000));
        // Equality includes the flags: the same time and value with Work and with Rest are
        // unequal. Create, given the raw time, the raw value and Work, builds an equal sample.
        Assert.NotEqual(small, new Sample(1.23456, 5.25, SampleType.Rest));
        Assert.True(small == Sample.Create(12345, 0x8000 | 525, SampleType.Work));
        // Aliases name the flags that other parts already store; new flags do not collide
        Assert.Equal(SampleType.StartLine, SampleType.Marker | SampleType.Start);
        Assert.Equal(SampleType.EndFinishLine, SampleType.Marker | SampleType.Finish);
        // The six later flags must differ from each other and leave the low nine bits (mask
        // 0x01FF) clear, so none of them can alias an older stored flag.
        var added = new[] { SampleType.Impedance, SampleType.Disconnected, SampleType.EtsWork, SampleType.EtsRest, SampleType.EmgAbove, SampleType.EtsLimit };
        Assert.Equal(added.Length, added.Distinct().Count());
        Assert.All(added, f => Assert.Equal(0, (int)(f & (SampleType)0x01FF)));
    }

    [Fact]
    public void SampleHelperFindsTheTimeWindow()
    {
        // Sample i sits at i × 0.1 s, so each expected index maps straight to a time: 19 is 1.9 s,
        // 30 is 3.0 s and 25 is 2.5 s.
        var data = Enumerable.Range(0, 50).Select(i => new Sample(i * 0.1, 1)).ToList();
        Assert.Equal(19, SampleHelper.FindFirst(100, 2, 10, data));      // left edge 1.9 s
        Assert.Equal(30, SampleHelper.FindLast(100, 100, 2, 0, data));   // right edge 3.0 s
        Assert.Equal(25, SampleHelper.SkipToTime(data, 2.5));
        // A time past the last sample gives 50, the list's count. An empty list gives 0.
        Assert.Equal(50, SampleHelper.SkipToTime(data, 99));
        Assert.Equal(0, SampleHelper.FindFirst(1, 0, 0, new List<Sample>()));
    }

    [Fact]
    public void SamplesCollectionAveragesFourAndFlushesOnTypeChange()
    {
        var c = new SamplesObservableCollection();
        var values = new[] { 1.0, 2, 3, 6 };
        // The collection holds samples back and stores only their mean once four have arrived.
        // AddSample returns false for 1, 2 and 3, then true for 6, and the single stored sample is
        // (1 + 2 + 3 + 6) / 4 = 3.
        var added = values.Select(v => { var s = new Sample(v, v, SampleType.Work); return c.AddSample(ref s); }).ToList();
        Assert.Equal(new[] { false, false, false, true }, added);
        Assert.Equal(3, c.Single().Value, 6);

        // A fifth work sample starts a new group that is still incomplete.
        var a = new Sample(10, 4, SampleType.Work);
        c.AddSample(ref a);
        // A sample of another type flushes the pending group early. AddSample returns true and
        // writes that group's mean back into b through the ref parameter, so b reads 4, not 8, and
        // the collection now holds two samples.
        var b = new Sample(11, 8, SampleType.Rest);
        Assert.True(c.AddSample(ref b));
        Assert.Equal(4, b.Value, 6);   // the lone work sample, flushed by the type change
        Assert.Equal(2, c.Count);
    }

    [Fact]
    public void CircularQueueDropsTheOldest()
    {
        // With capacity 3, the fourth Enqueue discards the oldest item, 1. Index 0 is the oldest
        // item left, and an index equal to Count throws.
        var q = new CircularQueue<int>(3);
        foreach (var i in new[] { 1, 2, 3, 4 }) q.Enqueue(i);
        Assert.Equal(new[] { 2, 3, 4 }, q.ToArray());
        Assert.Equal(2, q[0]);
        Assert.Throws<ArgumentOutOfRangeException>(() => q[3]);
        // After Clear the queue is empty, and Dequeue throws instead of returning a default.
        q.Clear();
        Assert.Throws<InvalidOperationException>(() => q.Dequeue());
    }

    [Fact]
    public void MathHelperRules()
    {
        // Clamp pins 9 down to 5 and -1 up to 0. FindStep is checked only at these points: (3, 25)
        // gives 10, with a third argument of 4 it gives 20, and (0, 1) gives 5000.
        Assert.Equal(5, MathHelper.Clamp(9, 0, 5));
        Assert.Equal(0, MathHelper.Clamp(-1, 0, 5));
        Assert.Equal(15, MathHelper.Lerp(10, 20, 0.5));
        Assert.Equal(10, MathHelper.FindStep(3, 25));
        Assert.Equal(20, MathHelper.FindStep(3, 25, 4));
        Assert.Equal(5000, MathHelper.FindStep(0, 1));
        // The conversions return whole numbers, so a round trip need not land where it began: 10
        // kg gives 22 lbs, and 22 lbs gives 9 kg.
        Assert.Equal(22, MathHelper.KgToLbs(10));
        Assert.Equal(9, MathHelper.LbsToKg(22));
    }

    /// <summary>
    /// SetField takes the backing field by ref and names the property through a lambda. The fact
    /// below relies on it raising a change only when the value differs.
    /// </summary>
    class Person : NotifyPropertyChanged
    {
        string name;
        public string Name { get => name; set => SetField(ref name, value, () => Name); }
    }

    [Fact]
    public void NotificationsGoThroughTheUiExecutorAndDisposersRunOnce()
    {
        var p = new Person();
        var seen = new List<string>();
        // HandlePropertyChanged returns an IDisposable subscription. The handler fires for "a" and
        // "b", and leaving the using block detaches it.
        using (p.HandlePropertyChanged(x => x.Name, () => seen.Add(p.Name)))
        {
            p.Name = "a";
            p.Name = "a";   // unchanged: no notification
            p.Name = "b";
        }
        p.Name = "c";       // handler removed
        Assert.Equal(new[] { "a", "b" }, seen);

        int runs = 0, executed = 0;
        // Execute.Initialize replaces the process-wide dispatcher behind OnUIThread. The counting
        // wrapper shows the call goes through it, and the finally restores a plain inline executor
        // even if the call throws.
        Execute.Initialize(a => { executed++; a(); });
        try { Execute.OnUIThread(() => runs++); }
        finally { Execute.Initialize(a => a()); }
        Assert.Equal(1, executed);
        // runs is already 1 from the dispatched action. Two Dispose calls raise it only to 2, so
        // Disposer runs its action once.
        var d = new Disposer(() => runs++);
        d.Dispose();
        d.Dispose();
        Assert.Equal(2, runs);
    }

    [Fact]
    public async Task TimeoutsThrowAndResultsPassThrough()
    {
        // WithTimeout passes the result through when the task finishes in time. It throws
        // TimeoutException when a 5-second delay outlives a 50 ms limit, both as a static call on
        // a task factory and as an extension on a task.
        Assert.Equal(7, await TaskUtil.WithTimeout(() => Task.FromResult(7), 1000));
        await Assert.ThrowsAsync<TimeoutException>(() => Task.Delay(5000).WithTimeout(50));
        Assert.Equal(3, await TaskHelper.ExecuteWithTimeoutAsync(async t => { await Task.Delay(1, t); return 3; }, TimeSpan.FromSeconds(1)));
        CancellationToken seen = default;
        // The token handed to the delegate is captured so the fact can check that the timeout also
        // requests cancellation.
        await Assert.ThrowsAsync<TimeoutException>(() => TaskHelper.ExecuteWithTimeoutAsync(t => { seen = t; return Task.Delay(5000); }, TimeSpan.FromMilliseconds(50)));
        Assert.True(seen.IsCancellationRequested);
    }

    [Fact]
    public void WebHelperGetsPostsAndDownloadsFromALocalServer()
    {
        int port;
        // Binding a TcpListener to port 0 lets the OS choose a free port. The listener is released
        // at once so HttpListener can take that port for its prefix.
        using (var l = new TcpListener(IPAddress.Loopback, 0)) { l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; }
        var prefix = $"http://127.0.0.1:{port}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        // The server answers exactly three requests (the GET, the POST and the download). Each
        // reply echoes method, query and body with one space of padding on each side.
        var server = Task.Run(async () =>
        {
            for (int i = 0; i < 3; i++)
            {
                var ctx = await listener.GetContextAsync();
                var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                var reply = Encoding.UTF8.GetBytes($" {ctx.Request.HttpMethod}:{ctx.Request.Url.Query}:{body} ");
                ctx.Response.ContentLength64 = reply.Length;
                ctx.Response.OutputStream.Write(reply);
                ctx.Response.Close();
            }
        });
        // HttpGet turns the anonymous object into a query, repeating arrays as name[]=value, and
        // returns the reply without the padding. The space in "y z" arrives as %20, which is
        // turned back before comparing.
        Assert.Equal("GET:?a=1&b[]=x&b[]=y z&c[]=2:", WebHelper.HttpGet(prefix, new { a = 1, b = new[] { "x", "y z" }, c = new[] { 2 } }).Replace("%20", " "));
        // HttpPost sends the properties as a k=v body with an empty query.
        Assert.Equal("POST::k=v", WebHelper.HttpPost(prefix, new { k = "v" }));

        var file = Path.GetTempFileName();
        var done = new ManualResetEventSlim();
        double progress = 0;
        // Done is signalled by the completion callback and by the error callback alike, so the
        // wait ends either way. The file keeps the raw reply with its spaces, and progress ends at
        // 100.
        WebHelper.HttpDownloadFilesAsync(new Dictionary<string, string> { [prefix + "f"] = file }, done.Set, e => done.Set(), (p, n) => progress = p);
        Assert.True(done.Wait(10000));
        Assert.Equal(" GET:: ", File.ReadAllText(file));
        Assert.Equal(100, progress, 3);
        // The server task ends only after its third request, so this also shows the download was
        // really served.
        Assert.True(server.Wait(5000));
        // Each line is split at its first colon only, so "a:b:c" gives key "a" with value "b:c".
        Assert.Equal("b:c", WebHelper.ParseKeyValue("a:b:c\r\nd:e")["a"]);
        var stream = new MemoryStream(new byte[] { 1, 2, 3 }) { Position = 2 };
        // The stream starts at position 2, yet all three bytes must come back. The call runs on a
        // task with a deadline so a read that never ends fails the fact instead of hanging it.
        var copy = Task.Run(() => stream.ToByteArray());
        Assert.True(copy.Wait(5000));                          // a stream read to its middle made the loop spin
        Assert.Equal(new byte[] { 1, 2, 3 }, copy.Result);
    }

    [Fact]
    public void ThreadHelperReportsErrorsAndAbortInterruptsAWaitingThread()
    {
        var errors = new List<Exception>();
        var ended = new ManualResetEventSlim();
        // ThreadHelper.Start makes a background thread and hands any exception it ends with to the
        // callback, which then signals ended.
        var thread = ThreadHelper.Start(() => Thread.Sleep(Timeout.Infinite), e => { errors.Add(e); ended.Set(); }, "sleeper");
        Assert.True(thread.IsBackground);
        // Abort interrupts the thread and nulls the caller's variable. The interrupt reaches the
        // callback as a single ThreadInterruptedException.
        ThreadHelper.Abort(ref thread);
        Assert.Null(thread);
        Assert.True(ended.Wait(5000));
        Assert.IsType<ThreadInterruptedException>(errors.Single());
        ThreadHelper.Abort(ref thread);  // a second call does nothing
        // Start with no action throws ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => ThreadHelper.Start(null));
    }

    [Fact]
    public void AbortedThreadWithoutCallbackEndsQuietly()
    {
        var sleeping = new ManualResetEventSlim();
        var thread = ThreadHelper.Start(() => { sleeping.Set(); Thread.Sleep(Timeout.Infinite); });
        // Abort clears the variable it is given, so started keeps the reference that Join needs.
        var started = thread;
        // Waiting here makes the interrupt land while the thread is blocked in Sleep.
        Assert.True(sleeping.Wait(5000));
        ThreadHelper.Abort(ref thread);
        Assert.True(started.Join(5000));   // a rethrown interrupt would end the whole test process
    }

    [Fact]
    public void DirectoryUtilCreatesRelativeAndNestedPaths()
    {
        // A fresh GUID-named folder becomes the current directory so "rel" resolves inside it. The
        // finally puts the old directory back first, so root is no longer current when it is
        // deleted.
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        var old = Directory.GetCurrentDirectory();
        Directory.CreateDirectory(root);
        try
        {
            Directory.SetCurrentDirectory(root);
            DirectoryUtil.EnsureDirectory("rel");
            DirectoryUtil.EnsureDirectory(Path.Combine(root, "a", "b"));
            Assert.True(Directory.Exists(Path.Combine(root, "rel")));
            // CommonAppData("x") resolves to the current directory plus "x", which ties this check
            // to the switch above.
            Assert.Equal(Path.Combine(root, "x"), PathHelper.CommonAppData("x"));
            File.WriteAllText(Path.Combine(root, "a", "f"), "");
            // ClearDirectory removes the files in a but keeps its subfolder b.
            DirectoryUtil.ClearDirectory(Path.Combine(root, "a"));
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "a")));
            Assert.True(Directory.Exists(Path.Combine(root, "a", "b")));
        }
        finally { Directory.SetCurrentDirectory(old); Directory.Delete(root, true); }
    }

    [Fact]
    public void AttributeHelperReadsEnumValueAttributes()
    {
        // RalveTro carries exactly one ShowBluetoothIcon attribute and Ets carries none. A plain
        // int is not an enum value and is refused with ArgumentException.
        Assert.Single(AttributeHelper.GetAttributesFromEnumValue<ObnoTec.Common.Attributes.ShowBluetoothIconAttribute>(DeviceType.RalveTro));
        Assert.Empty(AttributeHelper.GetAttributesFromEnumValue(DeviceType.Ets));
        Assert.Throws<ArgumentException>(() => AttributeHelper.GetAttributesFromEnumValue(5));
    }
}
