/*
 * Integration tests that launch the program under Mono with a chosen USER value and arguments,
 * then check what reaches a loopback UDP socket and which windows appear. xUnit builds a fresh
 * instance per test, so the constructor binds the socket and Dispose kills any program Start
 * recorded before closing it. Receive returns null on timeout, letting tests assert that nothing
 * was sent. Run shells out to xdotool and other tools and reports their exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// Runs the built Program.exe under Mono, as a user starts it, and stands in for the web filter
// with its own UDP socket on 127.0.0.1:2020. Needs DISPLAY set to an Xvfb started with -noreset
// (a server that resets when a killed program was its last client refuses the next one).
public class ProgramTests : IDisposable
{
    /// <summary>
    /// Four levels up from the test output directory, so the Debug net48 build must exist before
    /// tests run.
    /// </summary>
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/Program.exe"));
    readonly Socket filter = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    Process program;
    /// <summary>
    /// ReceiveFrom overwrites this with each datagram's source, which AnnouncesEveryThirtySeconds
    /// reads for the port.
    /// </summary>
    EndPoint sender = new IPEndPoint(IPAddress.Any, 0);

    /// <summary>
    /// If port 2020 is already bound, construction throws and the test fails before starting the
    /// program.
    /// </summary>
    public ProgramTests() => filter.Bind(new IPEndPoint(IPAddress.Loopback, 2020));

    public void Dispose()
    {
        if (program != null && !program.HasExited) program.Kill();
        filter.Dispose();
    }

    Process Start(string user, string args)
    {
        var info = new ProcessStartInfo("mono", $"\"{Exe}\" {args}");
        info.Environment["USER"] = user;
        return program = Process.Start(info);
    }

    string Receive(int seconds)
    {
        var buffer = new byte[4096];
        // Poll takes microseconds, so 30 seconds becomes 30,000,000.
        if (!filter.Poll(seconds * 1000000, SelectMode.SelectRead)) return null;
        return Encoding.ASCII.GetString(buffer, 0, filter.ReceiveFrom(buffer, ref sender));
    }

    static int Run(string command)
    {
        using var process = Process.Start("sh", new[] { "-c", command });
        process.WaitForExit();
        return process.ExitCode;
    }

    [Theory]
    [InlineData("127.0.0.1 example.com")]
    [InlineData("127.0.0.300 example.com SCHOOL")]
    public void BadArgumentsShowErrorAndSendNothing(string args)
    {
        Start(@"PC\jane_example.com", args);
        // With --sync, xdotool waits for a window titled exactly Error; timeout makes Run nonzero
        // if none appears within 30 seconds.
        Assert.Equal(0, Run("timeout 30 xdotool search --sync --name '^Error$'"));
        Assert.Null(Receive(2));
    }

    [Theory]
    [InlineData(@"PC\jane_other.org")]
    [InlineData(@"PC\jane.example.com")]
    public void UserOutsideDomainEndsAtOnceAndSendsNothing(string user)
    {
        Start(user, "127.0.0.1 example.com SCHOOL");
        Assert.True(program.WaitForExit(20000));
        Assert.Equal(0, program.ExitCode);
        Assert.Null(Receive(1));
    }

    [Fact]
    public void AnnouncesEveryThirtySeconds()
    {
        Start(@"PC\jane_example.com", "127.0.0.1 example.com SCHOOL");
        // Expects the domain argument and the USER part between the backslash and the underscore,
        // e.g. PC\jane_example.com gives SCHOOL\jane, ending in a NUL.
        var first = Regex.Match(Receive(30), @"^WF02([\d.]+)=SCHOOL\\jane\0$");
        Assert.True(first.Success);
        var addresses = NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses).Select(a => a.Address.ToString());
        Assert.Contains(first.Groups[1].Value, addresses);
        var port = ((IPEndPoint)sender).Port;
        var clock = Stopwatch.StartNew();
        Assert.Equal(first.Value, Receive(40));
        // Port 40000 appears as :9C40 in /proc/net/udp, so its absence means the sending socket
        // was closed between announcements.
        Assert.DoesNotContain($":{port:X4} ", File.ReadAllText("/proc/net/udp"));
        Assert.InRange(clock.Elapsed.TotalSeconds, 25, 35);
    }

    [Theory]
    [InlineData("ann", @"SCHOOL\ann")]
    [InlineData("a", @"SCHOOL\jane")]
    public void DebugNameStandsInForSignedInUser(string name, string expected)
    {
        Start(@"PC\jane_example.com", "127.0.0.1 example.com SCHOOL debug " + name);
        // A single-letter debug name leaves the signed-in user in place.
        Assert.EndsWith("=" + expected + "\0", Receive(30));
    }

    [Fact]
    public void ExitFromTrayMenuEndsProgram()
    {
        var tray = Process.Start("trayer", "--edge top --align right --widthtype request --height 32");
        try
        {
            Start("nobody", "127.0.0.1 example.com SCHOOL debug ann");
            Assert.NotNull(Receive(30));
            // Right-clicks the tray icon at 13,16 in the panel, then left-clicks the menu entry at
            // 28,12.
            Assert.Equal(0, Run("sleep 1; xdotool search --onlyvisible --name '^panel$' mousemove --window %1 13 16 click 3"
                + " && timeout 10 xdotool search --sync --onlyvisible --name 'Menu PopUp' mousemove --window %1 28 12 click 1"));
            Assert.True(program.WaitForExit(10000));
            Assert.Equal(0, program.ExitCode);
        }
        finally
        {
            // Runs even when an assertion fails, so the panel never outlives the test.
            tray.Kill();
        }
    }
}
