/*
 * Drives the program end to end, mostly against pseudo-terminal devices. The tests cover the port
 * list sent on connect, forwarding of read and send, close followed by reopening, the choice of
 * listening port, hotplug reports and exit on SIGINT. Each test uses its own device number,
 * because the program opens every port it finds.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SerialPortMonitor.Tests
{
    public class BridgeTests
    {
        [Fact]
        public void ClientThatConnectsGetsTheOpenPorts()
        {
            using (Device device = new Device(90))
            using (Bridge bridge = new Bridge())
            {
                bridge.Connect(bridge.Port);
                // The reply's value is an array of port names.
                Assert.Contains(device.Port, bridge.Next("reportComPorts").Values<string>());
            }
        }

        [Fact]
        public void BytesTheDeviceWritesReachTheClient()
        {
            using (Device device = new Device(91))
            using (Bridge bridge = new Bridge())
            {
                bridge.Connect(bridge.Port);
                bridge.Next("reportComPorts");
                device.Write(1, 2, 0, 255);
                // Bytes can arrive split over several read replies, for example 1, 2 and then 0,
                // 255, so they are gathered until there are four. Each reply maps a port name to
                // its byte array.
                var received = Enumerable.Empty<byte>();
                while (received.Count() < 4)
                {
                    received = received.Concat(bridge.Next("read")[device.Port].Values<byte>());
                }

                Assert.Equal(new byte[] { 1, 2, 0, 255 }, received);
            }
        }

        [Fact]
        public void SendWritesToTheDeviceAndASendToAPortNotOpenIsPassedOver()
        {
            using (Device device = new Device(92))
            using (Bridge bridge = new Bridge())
            {
                bridge.Connect(bridge.Port);
                // /dev/ttyUSB99 has no device, and that entry must not stop the write to the real
                // port in the same message.
                bridge.Send("{\"send\":{\"/dev/ttyUSB99\":[7],\"" + device.Port + "\":[65,0,255]}}");
                Assert.Equal(new byte[] { 65, 0, 255 }, device.Read(3));
            }
        }

        [Fact]
        public void CloseReleasesThePortAndALaterSendReopensIt()
        {
            using (Device device = new Device(93))
            using (Bridge bridge = new Bridge())
            {
                // Each entry in /proc/<pid>/fd links to a file the program holds open, so a link
                // to the device's pty means the port is open.
                bool holdsDevice() => Directory.GetFiles($"/proc/{bridge.Process.Id}/fd").Any(fd => new FileInfo(fd).LinkTarget == device.Pty);
                bridge.Connect(bridge.Port);
                // The port is open without any send, since the program opens the ports it finds.
                Assert.True(holdsDevice());
                bridge.Send("{\"close\":[\"" + device.Port + "\"]}");
                // Closing happens asynchronously in the program, so this polls.
                Bridge.WaitUntil(() => !holdsDevice(), "the program let go of the device");
                bridge.Send("{\"send\":{\"" + device.Port + "\":[9]}}");
                Assert.Equal(new byte[] { 9 }, device.Read(1));
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("abc")]
        public void ListensOnTheGivenPortElse5000(string portArgument)
        {
            using (Bridge bridge = new Bridge(portArgument))
            {
                // The unparsable "abc" makes the program listen on 5000, so this case needs port
                // 5000 to be free.
                int port = portArgument == null ? bridge.Port : 5000;
                bridge.WaitFor($"Socket server started on port {port}.");
                bridge.Connect(port);
            }
        }

        [Fact]
        public void PortsPluggedInAndPulledOutAreReported()
        {
            using (Bridge bridge = new Bridge())
            {
                bridge.Connect(bridge.Port);
                // Takes the list sent on connect, so the next report is the one caused by plugging
                // in.
                bridge.Next("reportComPorts");
                // Declared outside the using block so that its port name can still be read after
                // disposal has removed the links.
                Device device = new Device(94);
                using (device)
                {
                    Assert.Contains(device.Port, bridge.Next("reportComPorts").Values<string>());
                }

                // Exactly this one port must be reported lost.
                Assert.Equal(new[] { device.Port }, bridge.Next("lostComPorts").Values<string>());
            }
        }

        [Fact]
        public void CtrlCExitsWithZero()
        {
            using (Device device = new Device(95))
            using (Bridge bridge = new Bridge())
            {
                // Signal 2 is SIGINT, the signal Ctrl+C sends.
                Bridge.kill(bridge.Process.Id, 2);
                Assert.True(bridge.Process.WaitForExit(10000));
                Assert.Equal(0, bridge.Process.ExitCode);
            }
        }
    }
}
