using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PanaComp;
using Xunit;

// The tests share one serial line (stubs/serial-line) and the PLC stand-in on it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PanaPLCTests : IDisposable {
    PanaPLC mPlc = new PanaPLC();
    Process mStandIn;
    BlockingCollection<string> mEvents = new BlockingCollection<string>();

    public PanaPLCTests() {
        mPlc.Port = Environment.GetEnvironmentVariable("PLC_PORT");
        mPlc.OnPowerUp += sender => mEvents.Add("power up");
        mPlc.OnError += sender => mEvents.Add("error");
        mPlc.OnChange += (sender, word, value) => mEvents.Add("change " + word + " " + value);
    }

    public void Dispose() {
        Task.Run(() => mPlc.Close()).Wait(5000);
        StopStandIn();
    }

    void StartStandIn() {
        ProcessStartInfo info = new ProcessStartInfo("mono");
        info.Arguments = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PlcStandIn.exe")
            + " " + Environment.GetEnvironmentVariable("PLC_STANDIN_PORT");
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        mStandIn = Process.Start(info);
        mStandIn.StandardOutput.ReadLine();     // it says when the port is open
    }

    void StopStandIn() {
        if (mStandIn != null && !mStandIn.HasExited) {
            mStandIn.Kill();
            mStandIn.WaitForExit();
        }
    }

    // Takes events until the given one, each within a bounded wait; returns those before it.
    List<string> Until(string ev) {
        List<string> before = new List<string>();
        string got;
        while (true) {
            Assert.True(mEvents.TryTake(out got, 5000), "no " + ev + " after " + string.Join(", ", before));
            if (got == ev) {
                return before;
            }
            before.Add(got);
        }
    }

    // Opens as a console program does: xunit's SynchronizationContext would count the running
    // worker as a pending operation of the test and wait for it.
    void Open() {
        SynchronizationContext.SetSynchronizationContext(null);
        mPlc.Open();
    }

    void Close() {
        Assert.True(Task.Run(() => mPlc.Close()).Wait(5000), "Close() did not return");
    }

    [Fact]
    public void OpenRaisesPowerUpAndReopensAfterClose() {
        StartStandIn();
        mPlc.Subscribe(100);
        Open();
        Assert.Equal(new[] { "power up" }, Until("change 100 0"));
        Close();
        Open();
        Assert.Empty(Until("power up"));
    }

    [Fact]
    public void OpenWithNoPlcRaisesError() {
        mPlc.Subscribe(100);
        Open();
        Assert.Empty(Until("error"));
    }

    [Fact]
    public void WrittenWordIsReadBack() {
        StartStandIn();
        mPlc.Subscribe(200);
        Open();
        mPlc.Write(200, 0x1234);
        Assert.DoesNotContain("error", Until("change 200 4660"));
    }

    [Fact]
    public void SubscribedWordsReportTheirValues() {
        StartStandIn();
        mPlc.Subscribe(100);
        mPlc.Subscribe(101);
        Open();
        Assert.Equal(new[] { "power up", "change 100 0" }, Until("change 101 0"));
        Assert.Equal(new[] { 100, 101 }, mPlc.Subscriptions());
        Assert.False(mPlc.Unsubscribe(7));
        mPlc.Write(101, 5);
        Assert.Empty(Until("change 101 5"));
    }

    [Fact]
    public void LinkLostAndRegained() {
        StartStandIn();
        mPlc.Subscribe(100);
        Open();
        Until("change 100 0");
        StopStandIn();
        Assert.Empty(Until("error"));
        StartStandIn();
        Assert.Equal(new[] { "power up" }, Until("change 100 0"));
    }

    [Fact]
    public void UnsubscribeLastWordWhileOpen() {
        StartStandIn();
        mPlc.Subscribe(100);
        mPlc.Subscribe(101);
        Open();
        Until("change 101 0");
        mPlc.Write(100, 5);
        Until("change 100 5");      // the next poll is of word 101
        Assert.True(mPlc.Unsubscribe(101));
        mPlc.Write(100, 6);
        Assert.Empty(Until("change 100 6"));
        Close();
    }

    [Fact]
    public void UnsubscribeSeveralWhileOpen() {
        StartStandIn();
        for (int w = 100; w <= 103; w++) {
            mPlc.Subscribe(w);
        }
        Open();
        Until("change 103 0");
        Assert.True(mPlc.Unsubscribe(100));
        Assert.True(mPlc.Unsubscribe(101));
        Assert.True(mPlc.Unsubscribe(102));
        // The worker applies the last removal on its next pass.
        Assert.True(SpinWait.SpinUntil(() => mPlc.Subscriptions().Length == 1, 5000));
        Assert.Equal(new[] { 103 }, mPlc.Subscriptions());
        for (int w = 100; w <= 103; w++) {
            mPlc.Write(w, 9);
        }
        Assert.Empty(Until("change 103 9"));
        mPlc.Write(103, 10);        // a whole round of polls ends at 103 again
        Assert.Empty(Until("change 103 10"));
    }
}
