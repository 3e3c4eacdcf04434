// Example PORT WORD...: subscribes to each WORD, opens PORT and prints each event, then runs
// the commands read from standard input: w WORD VALUE, s WORD, u WORD, l.
using System;
using PanaComp;

class Example {
    static void Main(string[] args) {
        PanaPLC plc = new PanaPLC();
        plc.OnPowerUp += sender => Console.WriteLine("power up");
        plc.OnError += sender => Console.WriteLine("error");
        plc.OnChange += (sender, word, value) => Console.WriteLine("change {0} {1}", word, value);
        for (int i = 1; i < args.Length; i++) {
            plc.Subscribe(int.Parse(args[i]));
        }
        plc.Port = args[0];
        plc.Open();
        string line;
        while ((line = Console.ReadLine()) != null) {
            string[] cmd = line.Split(' ');
            if (cmd[0] == "w") {
                plc.Write(int.Parse(cmd[1]), int.Parse(cmd[2]));
            } else if (cmd[0] == "s") {
                plc.Subscribe(int.Parse(cmd[1]));
            } else if (cmd[0] == "u") {
                Console.WriteLine(plc.Unsubscribe(int.Parse(cmd[1])));
            } else if (cmd[0] == "l") {
                Console.WriteLine(string.Join(",", plc.Subscriptions()));
            }
        }
        plc.Close();
        Console.WriteLine("closed");
    }
}
