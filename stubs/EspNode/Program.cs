// Starts the stand-in ESP32 DMX board: see README.md.
using System.Net;
using EspNode;

var options = args.Chunk(2).Where(p => p.Length == 2).ToDictionary(p => p[0].TrimStart('-'), p => p[1]);
using var node = new Node(IPAddress.Parse(options.GetValueOrDefault("address", "127.0.0.1")))
{
    DeviceId = options.GetValueOrDefault("id", "a1b2c3d4e5f6"),
    Number = int.Parse(options.GetValueOrDefault("number", "1")),
    Name = options.GetValueOrDefault("name", "Stand-in board"),
    PageSize = int.Parse(options.GetValueOrDefault("page-size", "4")),
};
using var usb = new UsbLink(node);
Console.WriteLine($"Wi-Fi: UDP {options.GetValueOrDefault("address", "127.0.0.1")}:{Node.Port}");
Console.WriteLine($"USB: {usb.Path}");
var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
done.Wait();
