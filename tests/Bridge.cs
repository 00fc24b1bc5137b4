/*
 * Provides the fixtures for end-to-end tests on Linux. Device links a socat pseudo-terminal pair
 * so the program sees a serial port while the test reads and writes the other end. Bridge launches
 * the built program on a free TCP port and collects its standard output from another thread. Its
 * constructor returns only once the startup line is printed. A test then calls Connect before Send
 * or Next, and Next turns the streamed replies into JSON objects. WaitUntil polls every 50 ms and
 * fails the test after 20 seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

// Every program opens every port it finds, so the programs of two tests must not run at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SerialPortMonitor.Tests
{
    // A socat pseudo-terminal pair: the program opens Port (/dev/ttyUSB<n>), the test plays the device at /tmp/device<n>.
    public sealed class Device : IDisposable
    {
        private readonly Process socat;
        /// <summary>
        /// Opened with a buffer size of 1, which turns off FileStream buffering, so each write
        /// reaches the pseudo-terminal at once.
        /// </summary>
        private readonly FileStream far;

        public Device(int number)
        {
            Port = "/dev/ttyUSB" + number;
            string farEnd = "/tmp/device" + number;
            // Raw mode with echo off passes bytes such as 0 and 255 through unchanged and does not
            // send them back to the writer.
            socat = Process.Start("socat", $"pty,link={Port},raw,echo=0 pty,link={farEnd},raw,echo=0");
            try
            {
                // socat creates the links after it starts, so opening the far end any earlier
                // could fail.
                Bridge.WaitUntil(() => File.Exists(Port) && File.Exists(farEnd), "socat made " + Port);
                far = new FileStream(farEnd, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            }
            catch
            {
                // Ends socat if the links never appeared or the far end would not open; far may
                // still be null here.
                Dispose();
                throw;
            }
        }

        public string Port { get; }

        /// <summary>
        /// The /dev/pts path behind the link, which is what the program's open descriptors point
        /// to.
        /// </summary>
        public string Pty => new FileInfo(Port).LinkTarget;

        public void Write(params byte[] bytes)
        {
            far.Write(bytes, 0, bytes.Length);
            far.Flush();
        }

        public byte[] Read(int count)
        {
            byte[] buffer = new byte[count];
            int total = 0;
            while (total < count)
            {
                // A pseudo-terminal read blocks, so an asynchronous read with a 10-second wait
                // gives a timeout. A read can return fewer bytes than asked, so the loop adds them
                // up: for count 3, a read of 2 and then a read of 1 fill the buffer.
                Task<int> read = far.ReadAsync(buffer, total, count - total);
                Assert.True(read.Wait(10000), "the device got no bytes");
                total += read.Result;
            }

            return buffer;
        }

        // Pulls the device out: socat removes its links when it ends.
        public void Dispose()
        {
            if (!socat.HasExited)
            {
                // Signal 15 is SIGTERM, which socat handles by exiting. Process.Kill would send
                // SIGKILL on Unix instead.
                Bridge.kill(socat.Id, 15);
                socat.WaitForExit();
            }

            far?.Dispose();
        }
    }

    // The program as README starts it here, and a TCP client that reads its replies through JsonStateMachine.
    public sealed class Bridge : IDisposable
    {
        /// <summary>
        /// Filled on the output-reading thread and scanned by WaitFor, so every access holds the
        /// lock.
        /// </summary>
        private readonly List<string> output = new List<string>();
        private readonly JsonStateMachine jsonStateMachine = new JsonStateMachine();
        /// <summary>
        /// Objects already parsed but not yet handed out by Next.
        /// </summary>
        private readonly Queue<JObject> replies = new Queue<JObject>();
        private TcpClient client;

        public Bridge(string portArgument = null)
        {
            Port = FreePort();
            // Started through env so that --default-signal=INT gives the program the default
            // SIGINT handling, which the Ctrl+C test relies on.
            ProcessStartInfo start = new ProcessStartInfo("env") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
            string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
            // With no argument, the program is given the free port picked above.
            foreach (string argument in new[] { "--default-signal=INT", Path.Combine(root, "stubs/hide-sys-class.sh"), "dotnet", "SerialPortMonitor.dll", "-p", portArgument ?? Port.ToString() })
            {
                start.ArgumentList.Add(argument);
            }

            Process = new Process { StartInfo = start };
            // e.Data is null when the stream ends, which is why WaitFor skips null lines.
            Process.OutputDataReceived += (sender, e) =>
            {
                lock (output)
                {
                    output.Add(e.Data);
                }
            };
            Process.Start();
            Process.BeginOutputReadLine();
            try
            {
                // The handler is attached before Start, so the startup line cannot be missed.
                WaitFor("Socket server started on port");
            }
            catch
            {
                // A constructor that throws leaves nothing for using to dispose, so the process is
                // ended here.
                Dispose();
                throw;
            }
        }

        public int Port { get; }

        public Process Process { get; }

        [DllImport("libc")]
        public static extern int kill(int pid, int signal);

        public static int FreePort()
        {
            // Port 0 lets the operating system choose an unused port, which is released again
            // before it is returned.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitUntil(Func<bool> condition, string what)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(stopwatch.ElapsedMilliseconds < 20000, "timed out waiting until " + what);
                Thread.Sleep(50);
            }
        }

        public void WaitFor(string text)
        {
            WaitUntil(() =>
            {
                lock (output)
                {
                    return output.Any(line => line != null && line.Contains(text));
                }
            }, "the program printed \"" + text + "\"");
        }

        public void Connect(int port)
        {
            // A Read in Next that gets nothing for 10 seconds throws instead of hanging the test.
            client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 };
        }

        public void Send(string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        // The next reply that holds the key; replies without it are passed over.
        public JToken Next(string key)
        {
            byte[] buffer = new byte[4096];
            while (true)
            {
                while (replies.Count > 0)
                {
                    JToken value = replies.Dequeue()[key];
                    if (value != null)
                    {
                        return value;
                    }
                }

                // One read may hold part of an object or several objects. JsonStateMachine keeps
                // the unfinished part for the next Feed, and the queue keeps any extra objects for
                // later calls.
                int bytesRead = client.GetStream().Read(buffer, 0, buffer.Length);
                // A read of 0 bytes means the program closed the socket.
                Assert.True(bytesRead > 0, "the program closed the connection");
                jsonStateMachine.Feed(Encoding.UTF8.GetString(buffer, 0, bytesRead)).ForEach(replies.Enqueue);
            }
        }

        public void Dispose()
        {
            client?.Dispose();
            if (!Process.HasExited)
            {
                Process.Kill();
                Process.WaitForExit();
            }
        }
    }
}
