// Stand-in for the Solvano cash machine (a device, not rebuilt here): starts the device on TCP port
// 50100, answers the discovery on UDP port 50100, and takes the money the customer inserts as
// values in hundredths typed on the console.
//   dotnet run --project stubs/SolvanoDevice -- [--key KEY] [--coins 10=20,20=20,...] [--notes 500=5,...]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BralaRo.Stubs;

string key = "";
IReadOnlyDictionary<int, int> coins = SolvanoDevice.DefaultCoins, notes = SolvanoDevice.DefaultNotes;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    // Channels are written as value=level, the value in hundredths.
    Func<Dictionary<int, int>> channels = () => args[i + 1].Split(',').Select(c => c.Split('=')).ToDictionary(c => int.Parse(c[0]), c => int.Parse(c[1]));
    switch (args[i])
    {
        case "--key": key = args[i + 1]; break;
        case "--coins": coins = channels(); break;
        case "--notes": notes = channels(); break;
    }
}

SolvanoDevice device = new SolvanoDevice(key, coins, notes);
device.Start(IPAddress.Any);
new Thread(AnswerDiscovery) { IsBackground = true }.Start();
Console.WriteLine("Solvano stand-in on TCP and UDP port 50100. Type a value in hundredths to insert it.");

string line;
while ((line = Console.ReadLine()) != null)
{
    if (!int.TryParse(line.Trim(), out int value) || !device.Insert(value))
        Console.WriteLine("Not taken: " + line);
}
// With no console input the device keeps serving.
Thread.Sleep(Timeout.Infinite);

// Answers "Solvano Payment Service" with "Hello" to the sender's port 50100, and prints the
// network-mode commands it receives.
static void AnswerDiscovery()
{
    UdpClient udp = new UdpClient();
    udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
    udp.Client.Bind(new IPEndPoint(IPAddress.Any, 50100));
    while (true)
    {
        IPEndPoint sender = null;
        string text = Encoding.ASCII.GetString(udp.Receive(ref sender));
        if (text == "Solvano Payment Service")
            udp.Send(Encoding.ASCII.GetBytes("Hello"), 5, new IPEndPoint(sender.Address, 50100));
        else if (text.StartsWith("Solvano Payment Service "))
            Console.WriteLine("Network command: " + text.Substring("Solvano Payment Service ".Length));
    }
}
