// Stand-in for the board's USB-Serial/JTAG port: a pseudo-terminal whose other end the program opens as a serial
// port. Each request is one JSON line; each reply is "@" and one JSON line, as the board prints them.
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;

namespace EspNode;

public sealed class UsbLink : IDisposable
{
    private const int ReadWrite = 2, NoControllingTerminal = 0x100;
    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc")] private static extern int grantpt(int fd);
    [DllImport("libc")] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libc")] private static extern int close(int fd);
    [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] private static extern int tcsetattr(int fd, int when, byte[] termios);

    private readonly FileStream master;
    private readonly int slave;

    /// <summary>The serial device to open, e.g. /dev/pts/3.</summary>
    public string Path { get; }

    public UsbLink(Node node)
    {
        var fd = posix_openpt(ReadWrite | NoControllingTerminal);
        if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0) throw new IOException("No pseudo-terminal: " + Marshal.GetLastPInvokeError());
        Path = Marshal.PtrToStringAnsi(ptsname(fd))!;
        // The link keeps its own end open, so the program may open and close the port as often as it likes.
        slave = open(Path, ReadWrite | NoControllingTerminal);
        var termios = new byte[256];
        tcgetattr(slave, termios);
        cfmakeraw(termios);
        tcsetattr(slave, 0, termios);
        master = new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 1);
        new Thread(() => Serve(node)) { IsBackground = true }.Start();
    }

    private void Serve(Node node)
    {
        var line = new StringBuilder();
        var buffer = new byte[1];
        try
        {
            while (master.Read(buffer) == 1)
            {
                if (buffer[0] != '\n') { line.Append((char)buffer[0]); continue; }
                JsonObject? reply = null;
                try { reply = node.Handle(JsonNode.Parse(line.ToString().Trim()) as JsonObject); }
                catch (JsonException) { }
                line.Clear();
                if (reply is null) continue;
                master.Write(Encoding.UTF8.GetBytes("@" + reply.ToJsonString() + "\n"));
                master.Flush();
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        master.Dispose();
        close(slave);
    }
}
