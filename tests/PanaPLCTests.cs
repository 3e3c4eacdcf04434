using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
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
        mPlc.OnPowerUp += sender => Add("power up");
        mPlc.OnError += sender => Add("error");
        mPlc.OnChange += (sender, word, value) => Add("change " + word + " " + value);
    }

    public void Dispose() {
        // Close runs on a task with a 5 s bound, so a Close that hangs cannot stall disposal;
        // unlike the Close helper, the result is not asserted here.
        Task.Run(() => mPlc.Close()).Wait(5000);
        StopStandIn();
        // The form's message loop runs on its own thread, so its Close is posted there with
        // BeginInvoke rather than called directly.
        if (mPlc.InvokeForm != null) {
            mPlc.InvokeForm.BeginInvoke(new Action(mPlc.InvokeForm.Close));
        }
    }

    void Add(string ev) {
        // When a form is set, an event raised where InvokeRequired is true gets a suffix, so the
        // exact matches in Until fail if PanaPLC did not raise it on the form's thread.
        if (mPlc.InvokeForm != null && mPlc.InvokeForm.InvokeRequired) {
            ev += " off the form's thread";
        }
        mEvents.Add(ev);
    }

    // Sets InvokeForm to a form whose message loop runs on a thread of its own.
    void StartForm() {
        ManualResetEvent shown = new ManualResetEvent(false);
        Thread thread = new Thread(() => {
            Form form = new Form();
            form.Shown += (sender, e) => {
                // InvokeForm is set only in Shown, once the form's handle exists and Invoke and
                // BeginInvoke can reach it.
                mPlc.InvokeForm = form;
                shown.Set();
            };
            Application.Run(form);
        });
        // A background thread does not keep the test process alive if a form is left open.
        thread.IsBackground = true;
        thread.Start();
        Assert.True(shown.WaitOne(10000), "the form did not show");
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
            // Each event gets its own 5 s wait, and the failure message lists the events taken so
            // far.
            Assert.True(mEvents.TryTake(out got, 5000), "no " + ev + " after " + string.Join(", ", before));
            if (got == ev) {
                return before;
            }
            before.Add(got);
        }
    }

    void Close() {
        Assert.True(Task.Run(() => mPlc.Close()).Wait(5000), "Close() did not return");
    }

    [Fact]
    public void OpenRaisesPowerUpAndReopensAfterClose() {
        StartStandIn();
        mPlc.Subscribe(100);
        mPlc.Open();
        Assert.Equal(new[] { "power up" }, Until("change 100 0"));
        Close();
        mPlc.Open();
        Assert.Empty(Until("power up"));
    }

    [Fact]
    public void OpenWithNoPlcRaisesError() {
        mPlc.Subscribe(100);
        mPlc.Open();
        Assert.Empty(Until("error"));
    }

    [Fact]
    public void WrittenWordIsReadBack() {
        StartStandIn();
        mPlc.Subscribe(200);
        mPlc.Open();
        mPlc.Write(200, 0x1234);
        // 0x1234 is 4660.
        Assert.DoesNotContain("error", Until("change 200 4660"));
        mPlc.Write(200, -2);        // goes out as 16 bits, 0xFFFE
        // The word reads back unsigned, as 0xFFFE, which is 65534.
        Assert.Empty(Until("change 200 65534"));
    }

    [Fact]
    public void SubscribedWordsReportTheirValues() {
        StartStandIn();
        mPlc.Subscribe(100);
        mPlc.Subscribe(101);
        mPlc.Open();
        // Changes are expected in subscription order.
        Assert.Equal(new[] { "power up", "change 100 0" }, Until("change 101 0"));
        Assert.Equal(new[] { 100, 101 }, mPlc.Subscriptions());
        // Unsubscribing a word that was never subscribed gives false.
        Assert.False(mPlc.Unsubscribe(7));
        mPlc.Write(101, 5);
        Assert.Empty(Until("change 101 5"));
    }

    [Fact]
    public void LinkLostAndRegained() {
        StartStandIn();
        mPlc.Subscribe(100);
        mPlc.Open();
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
        mPlc.Open();
        Until("change 101 0");
        mPlc.Write(100, 5);
        Until("change 100 5");      // the next poll is of word 101
        // Word 101 is removed while it is the next word to poll.
        Assert.True(mPlc.Unsubscribe(101));
        mPlc.Write(100, 6);
        Assert.Empty(Until("change 100 6"));
        Assert.True(mPlc.Unsubscribe(100));
        Close();                    // before the worker's next pass
        // The removal of word 100 must show after Close, even though the worker made no further
        // pass.
        Assert.Empty(mPlc.Subscriptions());
    }

    [Fact]
    public void UnsubscribeSeveralWhileOpen() {
        StartStandIn();
        for (int w = 100; w <= 103; w++) {
            mPlc.Subscribe(w);
        }
        mPlc.Open();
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
        // Words 100 to 102 are no longer polled, so 103's change is the only event.
        Assert.Empty(Until("change 103 9"));
        mPlc.Write(103, 10);        // a whole round of polls ends at 103 again
        Assert.Empty(Until("change 103 10"));
    }

    [Fact]
    public void ExceptionInTheWorkerRaisesErrorAndCloseReturns() {
        StartStandIn();
        mPlc.OnChange += (sender, word, value) => {
            throw new InvalidOperationException();
        };
        mPlc.Subscribe(100);
        mPlc.Open();
        // A throwing handler must turn into an error event after the events already raised, and
        // Close must still return.
        Assert.Equal(new[] { "power up", "change 100 0" }, Until("error"));
        Close();
    }

    [Fact]
    public void EventsRunOnTheFormsThread() {
        StartStandIn();
        StartForm();
        mPlc.Subscribe(100);
        mPlc.Open();
        // No event may carry the off-thread suffix.
        Assert.Equal(new[] { "power up" }, Until("change 100 0"));
    }

    [Fact]
    public void ChangeHandlerOnTheFormMayClose() {
        StartStandIn();
        StartForm();
        ManualResetEvent closed = new ManualResetEvent(false);
        mPlc.OnChange += (sender, word, value) => {
            // Close is called on the form's thread while the event is being handled there; the
            // wait fails if that deadlocks.
            mPlc.Close();
            closed.Set();
        };
        mPlc.Subscribe(100);
        mPlc.Open();
        Assert.True(closed.WaitOne(5000), "Close() in the handler did not return");
    }

    [Fact]
    public void OpenAgainFromTheFormsThread() {
        StartStandIn();
        StartForm();
        mPlc.Subscribe(100);
        mPlc.InvokeForm.Invoke(new Action(mPlc.Open));
        Assert.Equal(new[] { "power up" }, Until("change 100 0"));
        // A second Open on the form's thread runs in a task, so a hang fails the test, and it must
        // raise power up again.
        Assert.True(Task.Run(() => mPlc.InvokeForm.Invoke(new Action(mPlc.Open))).Wait(5000), "Open() did not return");
        Assert.Empty(Until("power up"));
        Close();
    }
}
