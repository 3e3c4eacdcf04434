using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using OBRAZOServices;

namespace PanaComp {
    public delegate void ChangeEventHandler(object sender, int address, int value);
    public delegate void PLCEventHandler(object sender);
    public class SubscriptionData {
        public Int32 Word;
        public string Msg;
        public Int32 LastValue;
    }

    public class PanaPLC : Component {
        private System.ComponentModel.IContainer components;
        private System.IO.Ports.SerialPort serialPort;
        private BackgroundWorker backgroundWorker;
        //  Events --------

        private event ChangeEventHandler mOnChange;
        private event PLCEventHandler mOnError;
        private event PLCEventHandler mOnPowerUp;

        public event PLCEventHandler OnPowerUp {
            add {
                mOnPowerUp += value;
            }
            remove {
                mOnPowerUp -= value;
            }
        }

        public event PLCEventHandler OnError {
            add {
                mOnError += value;
            }
            remove {
                mOnError -= value;
            }
        }

        public event ChangeEventHandler OnChange {
            add {
                mOnChange += value;
            }
            remove {
                mOnChange -= value;
            }
        }

        //---------------------
        //  Internal Vars

        TList<string> Messages = new TList<string>();
        TList<SubscriptionData> mSubscriptions = new TList<SubscriptionData>();

        string mPort;
        bool mOnLineFlag;
        bool mFirstFlag;
        volatile bool mRunning;
        volatile bool mDeleteFlag;
        volatile int mDeleteNdx;

        System.Windows.Forms.Form mInvokeForm;

        public PanaPLC() {
            InitializeComponent();
        }

        public PanaPLC(System.ComponentModel.IContainer container) {
            container.Add(this);
            InitializeComponent();
        }

        //  Close the connection with the PLC
        public void Close() {
            // Waits for the worker to finish. The worker closes the port itself, so the check
            // below only covers a port that was opened without a worker running, or left open by a
            // worker that ended on an exception.
            backgroundWorker.CancelAsync();
            while (mRunning || backgroundWorker.IsBusy) {
                Thread.Sleep(50);
            }
            if (serialPort.IsOpen) {
                serialPort.Close();
            }
        }

        //  Open the connection with the PLC
        //
        public void Open() {
            Close();
            serialPort.PortName = mPort;
            // Commands end with a carriage return, which matches the terminator that recvmsg waits
            // for.
            serialPort.NewLine = "\r";
            serialPort.Open();
            // Set before starting the worker, so a Close() or Unsubscribe() that follows at once
            // sees the worker as running.
            mRunning = true;
            Messages.Clear();
            // Without a SynchronizationContext the worker's completion, which ends IsBusy, runs on
            // the thread pool, not on a UI thread that may be waiting in Close().
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            backgroundWorker.RunWorkerAsync();
            SynchronizationContext.SetSynchronizationContext(context);
        }

        public Form InvokeForm {
            get {
                return mInvokeForm;
            }
            set {
                mInvokeForm = value;
            }
        }

        // Port -----------
        // Sets/reads the PLC port string
        public string Port {
            get {
                return mPort;
            }
            set {
                mPort = value;
            }
        }

        // Write -----------
        // Sets a word value in the PLC, this action is queued and will be
        // sent to PLC when time-slot allows,, not necesarily right away
        //
        public void Write(Int32 word, Int32 value) {
            StringBuilder msg = new StringBuilder();
            // The same word is used as both start and end address, so exactly one word is written.
            msg.Append(string.Format("%01#WDD{0:00000}{1:00000}", word, word));
            // The value goes out low byte first, each byte as two hex digits: 0x1234 becomes
            // "3412". The "**" takes the place of a checksum.
            msg.Append(string.Format("{0:X2}{1:X2}**", value & 0xFF, (value >> 8) & 0xFF));
            Messages.Add(msg.ToString());
        }
        // Subscribe ---------
        // Adds a word to be constantly monitored (polled in turn, one every 100mS) and an event
        //  is generated if the word value differs from previous reading.
        public void Subscribe(Int32 word) {
            SubscriptionData dtp = new SubscriptionData();
            dtp.Word = word;
            // -1 acts as "unknown", so the first successful read always raises OnChange.
            // OnErrorEvent resets it again.
            dtp.LastValue = -1;
            dtp.Msg = string.Format("%01#RDD{0:00000}{1:00000}**", word, word);
            mSubscriptions.Add(dtp);
        }
        // Subscriptions -------
        // Returns an Int32 array with the list of subscribed words
        public Int32[] Subscriptions() {
            List<Int32> list = new List<Int32>();
            foreach (SubscriptionData sd in mSubscriptions) {
                list.Add(sd.Word);
            }
            return list.ToArray();
        }
        // Unsubscribe --------
        // Removes the word from the list of subscribed words.
        public bool Unsubscribe(Int32 word) {
            bool b = false;
            int i;
            // While the worker runs, only one removal can be pending at a time. This waits until
            // the worker has applied the previous one before the index is looked up, and the
            // worker performs the actual removal.
            while (mRunning && mDeleteFlag) {
                Thread.Sleep(10);
            }
            for (i = 0; i < mSubscriptions.Count; i++) {
                if (mSubscriptions[i].Word == word) {
                    b = true;
                    break;
                }
            }
            if (b) {
                if (mRunning) {
                    mDeleteNdx = i;
                    mDeleteFlag = true;
                } else {
                    mSubscriptions.RemoveAt(i);
                }
            }
            return b;
        }




        private void OnChangeEvent(Int32 address, Int32 value) {
            if (mOnChange != null) {
                if (mInvokeForm != null) {
                    // BeginInvoke does not hold the worker, so a handler may wait on Close().
                    mInvokeForm.BeginInvoke(mOnChange, this, address, value);
                } else {
                    mOnChange(this, address, value);
                }
            }
        }

        private void OnErrorEvent() {
            // Clearing the last values makes every subscribed word report again once the link
            // returns.
            foreach (SubscriptionData sd in mSubscriptions) {
                sd.LastValue = -1;
            }
            if (mOnError != null) {
                if (mInvokeForm != null) {
                    mInvokeForm.BeginInvoke(mOnError, this);
                } else {
                    mOnError(this);
                }
            }
        }

        private void OnPowerUpEvent() {
            if (mOnPowerUp != null) {
                if (mInvokeForm != null) {
                    mInvokeForm.BeginInvoke(mOnPowerUp, this);
                } else {
                    mOnPowerUp(this);
                }
            }
        }

        private bool ReadChar(out char c) {
            bool b = true;
            c = '\0';
            try {
                // Bit 7 is masked off, so a character read with the high bit set still matches the
                // ASCII header characters.
                c = (char)(serialPort.ReadChar() & 0x7F);
            } catch {
                b = false;
            }
            return b;
        }

        private bool recvmsg(ref string s, int len, bool wrFlag) {
            int state = 0;
            s = string.Empty;
            // Timeout grows with the sent message length: a 17-character poll gives 17 * 2 + 40 =
            // 74 ms per character read. A timeout ends the read, and the method returns false.
            serialPort.ReadTimeout = len * 2 + 40;
            while (state != 99) {
                char c;
                if (!ReadChar(out c)) {
                    break;
                }
                // A '%' restarts the frame from any state, so a new header resyncs the parser even
                // partway through a bad reply.
                if (c == '%') {
                    s = string.Empty;
                    state = 1;
                } else {
                    switch (state) {

                        case 1:     // state 1 .. expects '0' as 2nd char
                            if (c == '0') {
                                state++;
                            } else {
                                state = 0;
                            }
                            break;

                        case 2:     // state 2 .. expects '1' as 3rd char
                            if (c == '1') {
                                state++;
                            } else {
                                state = 0;
                            }
                            break;

                        case 3:     // state 3 .. expects '$' as 4th char
                            if (c == '$') {
                                state++;
                            } else {
                                state = 0;
                            }
                            break;

                        // The reply must match the command kind. A write needs 'W' here and a read
                        // needs 'R', so a reply from the other kind of command is dropped.
                        case 4:     // state 4 .. expects 'R' ('W' when writing) as 5th char
                            if ((c == 'R' && !wrFlag)
                             || (c == 'W' && wrFlag)) {
                                state++;
                            } else {
                                state = 0;
                            }
                            break;

                        case 5:     // state 5 .. expects 'D' as 6th char
                            if (c == 'D') {
                                state++;
                            } else {
                                state = 0;
                            }
                            break;

                        // Everything after the six header characters up to the carriage return is
                        // returned, so the data starts at index 0 of the result.
                        case 6:     // state 6 .. other chars are stored in string
                            if (c == '\r') {
                                state = 99;
                            } else {
                                s = s + c;
                            }
                            break;
                    }
                }

            }

            return (state == 99);
        }

        private bool SendMessage(int retry, string msg, out string resp) {
            bool b = false;
            resp = string.Empty;
            while (retry-- > 0) {
                // Stale input is flushed before each attempt, so a late reply to an earlier
                // command is not taken as the answer to this one.
                serialPort.DiscardInBuffer();
                serialPort.WriteLine(msg);
                // A command containing "WD" is treated as a write, and that selects which reply
                // letter the parser accepts.
                if (recvmsg(ref resp, msg.Length, msg.Contains("WD"))) {
                    b = true;
                    break;
                }
            }
            // Events fire only on a change of link state. The first message always reports power
            // up or error, later failures report an error only when the link was up, and a success
            // reports power up only after the link was down.
            if (mFirstFlag) {           // first message after Open()
                if (b) {
                    OnPowerUpEvent();
                } else {
                    OnErrorEvent();
                }
                mFirstFlag = false;
            } else if (mOnLineFlag && !b) {       // PLC is on-line but communication failed
                OnErrorEvent();
            } else if (!mOnLineFlag) {                // PLC has been off-line
                if (b) {                            // stablished communication
                    OnPowerUpEvent();
                }
            }
            mOnLineFlag = b;
            return b;
        }

        /// <summary>
        /// Converts two little-endian hex bytes: "3412" gives 0x34 + 0x12 * 0x100 = 0x1234.
        /// </summary>
        private int atoh(string s) {
            int n = int.Parse(s.Substring(0, 2), NumberStyles.AllowHexSpecifier);
            n += int.Parse(s.Substring(2, 2), NumberStyles.AllowHexSpecifier) * 0x100;
            return n;
        }

        /// <summary>
        /// Runs on the worker thread and owns the serial traffic. Queued writes always take
        /// priority over polling, and exactly one exchange happens per 100 ms pass.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e) {
            string resp;
            int retry;
            int sndx = 0;

            // Starting as on-line gives the first subscription poll three tries.
            mOnLineFlag = true;
            mFirstFlag = true;      // just for the first message

            while (!backgroundWorker.CancellationPending) {
                //  Process suscription deletions
                if (mDeleteFlag) {
                    mSubscriptions.RemoveAt(mDeleteNdx);
                    mDeleteFlag = false;
                    if (sndx >= mSubscriptions.Count) {
                        sndx = 0;
                    }
                }
                //  Send messages
                if (Messages.Count > 0) {
                    // The write is dequeued whether or not it succeeded. After three failed tries
                    // it is dropped.
                    SendMessage(3, Messages[0], out resp);
                    Messages.RemoveAt(0);
                } else if (mSubscriptions.Count > 0) {
                    if (mOnLineFlag) {
                        retry = 3;
                    } else {
                        // While off-line, each poll gets a single try, so the loop keeps cycling
                        // instead of stalling on retries.
                        retry = 1;
                    }
                    resp = string.Empty;
                    // A usable reply needs more than four characters because atoh reads the first
                    // four as two hex bytes.
                    if (SendMessage(retry, mSubscriptions[sndx].Msg, out resp) && resp.Length > 4) {
                        int a = atoh(resp);
                        if (mSubscriptions[sndx].LastValue != a) {
                            mSubscriptions[sndx].LastValue = a;
                            OnChangeEvent(mSubscriptions[sndx].Word, a);
                        }
                    }
                    // A deletion that leaves sndx at or past Count wraps it where it is applied.
                    if (++sndx >= mSubscriptions.Count) {
                        sndx = 0;
                    }
                }
                Thread.Sleep(100);
            }   // while(!backgroundWorker.CancellationPending)
            // A removal still pending when the loop ends is applied, so Unsubscribe()'s result holds.
            if (mDeleteFlag) {
                mSubscriptions.RemoveAt(mDeleteNdx);
                mDeleteFlag = false;
            }
            // Errors while closing are ignored, so mRunning is still cleared and Close() does not
            // wait forever.
            try {
                serialPort.Close();
            } catch {
            }
            mRunning = false;
            e.Cancel = true;
        }

        // An exception ends DoWork before it clears mRunning: it is cleared here, so Close() and
        // Unsubscribe() do not wait for a worker that is gone, and the link is reported lost.
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            if (e.Error != null) {
                mRunning = false;
                // This runs on the thread pool, where an InvokeForm already disposed would throw.
                try {
                    OnErrorEvent();
                } catch {
                }
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        // Component support
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.serialPort = new System.IO.Ports.SerialPort(this.components);
            this.backgroundWorker = new System.ComponentModel.BackgroundWorker();

            this.serialPort.BaudRate = 115200;
            this.serialPort.Parity = System.IO.Ports.Parity.Odd;
            this.backgroundWorker.WorkerSupportsCancellation = true;
            this.backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker_DoWork);
            this.backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker_RunWorkerCompleted);
        }
    }
}
