// Stand-in for the PLC: answers MEWTOCOL-COM word reads (%01#RDD) and writes (%01#WDD) from a
// word area held in memory, all words 0 at start. Usage: mono PlcStandIn.exe PORT
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;

class PlcStandIn {
    static int[] mWords = new int[100000];

    static void Main(string[] args) {
        SerialPort port = new SerialPort(args[0], 115200, Parity.Odd);
        port.NewLine = "\r";
        port.Open();
        Console.WriteLine("open " + args[0]);
        while (true) {
            string cmd = port.ReadLine();
            int i = cmd.IndexOf("%01#");
            // A frame without %01# or too short for one gets no reply, and this stub never checks
            // the BCC the command carries.
            if (i < 0 || cmd.Length < i + 17) {
                continue;
            }
            cmd = cmd.Substring(i + 4);
            int start = int.Parse(cmd.Substring(3, 5));
            int end = int.Parse(cmd.Substring(8, 5));
            StringBuilder reply = new StringBuilder();
            if (cmd.StartsWith("RDD")) {
                reply.Append("%01$RD");
                for (int w = start; w <= end; w++) {
                    reply.Append(string.Format("{0:X2}{1:X2}", mWords[w] & 0xFF, mWords[w] >> 8));
                }
            } else if (cmd.StartsWith("WDD")) {
                for (int w = start; w <= end; w++) {
                    string data = cmd.Substring(13 + (w - start) * 4, 4);
                    mWords[w] = Hex(data.Substring(0, 2)) + Hex(data.Substring(2, 2)) * 0x100;
                }
                reply.Append("%01$WD");
            } else {
                continue;
            }
            int bcc = 0;
            foreach (char c in reply.ToString()) {
                bcc ^= c;
            }
            port.WriteLine(reply.Append(bcc.ToString("X2")).ToString());
        }
    }

    static int Hex(string s) {
        return int.Parse(s, NumberStyles.AllowHexSpecifier);
    }
}
