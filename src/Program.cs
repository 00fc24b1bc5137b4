/*
 * Bridges serial ports to a single TCP client using JSON messages. Ports are opened as the startup
 * scan or the WMI watcher reports them, and are tracked by name. Bytes they receive are buffered
 * per port and flushed to the client about every 10 ms as a read message, while port lists go out
 * as reportComPorts and lostComPorts messages. A reader thread polls the socket, reassembles
 * objects with JsonStateMachine and acts on send and close commands. Threads, serial events and
 * watcher callbacks share the static fields, with lockObj guarding the port and receive
 * dictionaries and sendLock serializing socket writes.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SerialPortMonitor
{
    class Program
    {
        /// <summary>
        /// Open ports keyed by port name; read and changed only under lockObj.
        /// </summary>
        private static Dictionary<string, SerialPort> serialPorts = new Dictionary<string, SerialPort>();
        /// <summary>
        /// Built at type initialization with onRemove and onInsert as callbacks, so hardware
        /// changes open and close ports through the same paths as startup.
        /// </summary>
        private static COMPortWatcher comWatcher = new COMPortWatcher(onRemove, onInsert);
        private static TcpListener tcpListener;
        /// <summary>
        /// Only the latest connection is kept; StartListener replaces it and closes the previous
        /// one.
        /// </summary>
        private static TcpClient tcpClient;
        private static NetworkStream networkStream;
        private static object lockObj = new object();
        private static object sendLock = new object();
        /// <summary>
        /// Bytes received per port since SendReceiveData's last flush, guarded by lockObj.
        /// </summary>
        private static Dictionary<string, List<byte>> receiveData = new Dictionary<string, List<byte>>();
        private static bool running = true;
        private static System.Timers.Timer timer;
        private static JsonStateMachine jsonStateMachine = new JsonStateMachine();
        private static int socketPort = 5000;
        private static Random random = new Random();

        /// <summary>
        /// Retries up to maxAttempts times, blocking the caller between tries, and returns the open
        /// port or null. A name missing from GetPortNames waits one second and uses up an attempt.
        /// Access denied backs off min(1000 × attempt, 5000) ms plus up to 1000 ms of jitter, so
        /// attempt 3 waits 3000–4000 ms and attempt 6 onward waits 5000–6000 ms.
        /// </summary>
        private static SerialPort TryOpenPort(string portName, int maxAttempts = 15)
        {
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    if (!SerialPort.GetPortNames().Contains(portName))
                    {
                        Console.WriteLine(portName + " is not available. Waiting...");
                        Thread.Sleep(1000);
                        continue;
                    }

                    SerialPort port = new SerialPort(portName);
                    port.DataReceived += SerialDataReceived;
                    port.Open();
                    Console.WriteLine($"Successfully opened {portName} on attempt {attempt}");
                    return port;
                }
                catch (UnauthorizedAccessException ex)
                {
                    Console.WriteLine($"Attempt {attempt} failed: {ex.Message}");
                    Thread.Sleep(Math.Min(1000 * attempt, 5000) + random.Next(0, 1001));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Unexpected error on attempt {attempt}: {ex.Message}");
                    Thread.Sleep(1000);
                }
            }

            Console.WriteLine($"Failed to open {portName} after {maxAttempts} attempts.");
            return null;
        }

        static void Main(string[] args)
        {
            // Only the first -p followed by a value is honoured; the break ignores any later one.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-p" && i + 1 < args.Length)
                {
                    if (int.TryParse(args[i + 1], out socketPort))
                    {
                        Console.WriteLine($"Port number: {socketPort}");
                    }
                    else
                    {
                        Console.WriteLine("Invalid port number. Port default set 5000, using -p 5000 to change port");
                        // TryParse leaves socketPort at 0 on failure, so the default has to be
                        // restored here.
                        socketPort = 5000;
                    }
                    break;
                }
            }

            // Also true when -p 5000 was given explicitly, so the default notice prints then too.
            if (socketPort == 5000)
            {
                Console.WriteLine("Port default set 5000, using -p 5000 to change port");
            }

            // Ctrl+C stops the loops, stops the listener so its blocking accept ends, and closes
            // every open port. It then exits the process at once, so the Join calls and
            // comWatcher.Dispose below are not reached on that path.
            Console.CancelKeyPress += (sender, e) =>
            {
                running = false;

                if (tcpListener != null)
                {
                    tcpListener.Stop();
                }

                foreach (var port in serialPorts.Values)
                {
                    port.Close();
                }

                Environment.Exit(0);
            };

            comWatcher.StartWatching();
            // Ports present at startup are opened synchronously before the listener exists, so
            // their reports reach no one; a client learns of them when it connects.
            foreach (string port in SerialPort.GetPortNames())
            {
                onInsert(port);
            }

            Thread socketListenerThread = new Thread(StartListener);
            socketListenerThread.Start();

            Thread readingThread = new Thread(ReadFromSocket);
            readingThread.Start();

            Thread sendingThread = new Thread(SendReceiveData);
            sendingThread.Start();

            socketListenerThread.Join();
            readingThread.Join();
            sendingThread.Join();

            comWatcher.Dispose();
        }

        private static void StartListener()
        {
            tcpListener = new TcpListener(IPAddress.Any, socketPort);
            tcpListener.Start();
            Console.WriteLine($"Socket server started on port {socketPort}.");

            while (running)
            {
                try
                {
                    TcpClient oldClient = tcpClient;
                    // The new stream is published before the old client is closed, so the reader
                    // and sender move to the new connection, and only one client is served at a
                    // time.
                    tcpClient = tcpListener.AcceptTcpClient();
                    networkStream = tcpClient.GetStream();
                    oldClient?.Close();

                    // A newly connected client receives the current port list at once.
                    ReportCurrentComPorts();
                    Console.WriteLine("Client connected.");
                }
                catch (SocketException)
                {
                    // Stopping the listener makes AcceptTcpClient throw SocketException, which
                    // ends this thread.
                    break;
                }
            }
        }

        static void onRemove(string portName)
        {
            // Only a tracked port is closed and reported; an untracked name, such as a port that
            // failed to open, produces no message. The report is sent after the lock is released.
            List<string> lostPorts = new List<string>();
            lock (lockObj)
            {
                if (serialPorts.ContainsKey(portName))
                {
                    serialPorts[portName].Close();
                    serialPorts.Remove(portName);
                    lostPorts.Add(portName);
                    Console.WriteLine(portName + " disconnected.");
                }
            }

            if (lostPorts.Count > 0)
            {
                SendLostPorts(lostPorts);
            }
        }

        static void onInsert(string portName)
        {
            // Opening happens outside lockObj because TryOpenPort can block for many seconds.
            SerialPort serialPort = TryOpenPort(portName);
            if (serialPort == null)
            {
                Console.WriteLine(portName + " open fail.");
                return;
            }

            lock (lockObj)
            {
                // Indexer assignment replaces any entry already stored under this name.
                serialPorts[portName] = serialPort;
            }
            Console.WriteLine(portName + " opened.");

            ReportCurrentComPorts();
        }

        static void SerialDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Reads whatever bytes are waiting and appends them to that port's buffer, creating
            // the list the first time the port delivers data.
            SerialPort port = sender as SerialPort;

            int bytesRead = port.BytesToRead;
            byte[] buffer = new byte[bytesRead];
            port.Read(buffer, 0, bytesRead);

            lock (lockObj)
            {
                receiveData.TryAdd(port.PortName, new List<byte>());
                receiveData[port.PortName].AddRange(buffer);
            }
        }

        private static void ReadFromSocket()
        {
            byte[] buffer = new byte[1024];
            // Polls every 10 ms rather than blocking, so a cleared or replaced stream is picked up
            // on the next pass.
            while (running)
            {
                if (networkStream != null && networkStream.DataAvailable)
                {
                    try
                    {
                        int bytesRead = networkStream.Read(buffer, 0, buffer.Length);
                        // A zero-length read means the client closed; clearing networkStream stops
                        // further writes until a new client is accepted.
                        if (bytesRead == 0)
                        {
                            Console.WriteLine("Client disconnected.");
                            networkStream = null;
                            tcpClient.Close();
                            continue;
                        }

                        string receivedData = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                        // Chunks go to the shared JsonStateMachine, which holds an incomplete
                        // object until a later chunk finishes it.
                        HandleSocketData(receivedData);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error reading from socket: " + ex.Message);
                    }
                }
                Thread.Sleep(10);
            }
        }

        private static void HandleSocketData(string data)
        {
            try
            {
                // Each object may carry "send", mapping port names to byte arrays, and "close",
                // listing port names. For example, {"send":{"COM3":[65,66]},"close":["COM4"]}
                // writes bytes 65 and 66 to COM3 and then closes COM4.
                foreach (JObject feedData in jsonStateMachine.Feed(data))
                {
                    JObject sendData = (JObject)feedData["send"];
                    if (sendData != null)
                    {
                        foreach (var port in sendData)
                        {
                            string portName = port.Key;
                            byte[] bytesToSend = ((JArray)port.Value).Select(b => (byte)b).ToArray();

                            lock (lockObj)
                            {
                                if (!serialPorts.ContainsKey(portName))
                                {
                                    Console.WriteLine("Port " + portName + " not available. onRemove");
                                    // continue releases the lock and moves on to the next port in
                                    // the send map.
                                    continue;
                                }

                                // A port shut by a close command stays in serialPorts, so a later
                                // send reopens it here.
                                if (!serialPorts[portName].IsOpen)
                                {
                                    serialPorts[portName].Open();
                                }

                                if (serialPorts.ContainsKey(portName) && serialPorts[portName].IsOpen)
                                {
                                    serialPorts[portName].Write(bytesToSend, 0, bytesToSend.Length);
                                }
                                else
                                {
                                    Console.WriteLine("Port " + portName + " cannot write");
                                }
                            }
                        }
                    }

                    JArray closePorts = (JArray)feedData["close"];
                    if (closePorts != null)
                    {
                        string[] portsToClose = closePorts.Select(p => p.ToString()).ToArray();
                        lock (lockObj)
                        {
                            foreach (string portName in portsToClose)
                            {
                                if (serialPorts.ContainsKey(portName))
                                {
                                    // Closing keeps the entry, so the port still appears in
                                    // reportComPorts and can be reopened by send.
                                    serialPorts[portName].Close();
                                }
                            }
                        }
                    }
                }
            }
            catch (JsonException ex)
            {
                // Only JSON errors are caught here; other exceptions reach the general catch in
                // ReadFromSocket.
                Console.WriteLine("JSON parsing error: " + ex.Message);
            }
        }

        private static void ReportCurrentComPorts()
        {
            List<string> currentPorts = new List<string>();

            // Names are copied under the lock and sent after it is released, as
            // {"reportComPorts":["COM3"]}.
            lock (lockObj)
            {
                foreach (var port in serialPorts.Keys)
                {
                    currentPorts.Add(port);
                }
            }

            string jsonString = JsonConvert.SerializeObject(new { reportComPorts = currentPorts });
            SendData(jsonString);
            Console.WriteLine("Reported COM ports: " + jsonString);
        }

        private static void SendLostPorts(List<string> lostPorts)
        {
            string jsonString = JsonConvert.SerializeObject(new { lostComPorts = lostPorts });
            SendData(jsonString);
            Console.WriteLine("Reported lost COM ports: " + jsonString);
        }

        private static void SendReceiveData()
        {
            // Every 10 ms, non-empty buffers are copied into a snapshot and cleared under the
            // lock, then sent as {"read":{"COM3":[72,105]}}. The snapshot is taken even with no
            // client, so bytes received then are dropped.
            while (running)
            {
                Dictionary<string, List<byte>> tmpData = new Dictionary<string, List<byte>>();
                lock (lockObj)
                {
                    foreach (var key in receiveData.Keys)
                    {
                        if (receiveData[key].Count > 0)
                        {
                            tmpData.Add(key, new List<byte>(receiveData[key]));
                            receiveData[key].Clear();
                        }
                    }
                }

                if (tmpData.Count > 0 && networkStream != null)
                {
                    string jsonString = JsonConvert.SerializeObject(new { read = tmpData });
                    SendData(jsonString);
                }

                Thread.Sleep(10);
            }
        }

        private static void SendData(string data)
        {
            // Without a connected client the message is silently discarded.
            if (networkStream != null && tcpClient.Connected)
            {
                try
                {
                    byte[] buffer = Encoding.UTF8.GetBytes(data);
                    // Serializes writes from the sender thread, the listener and the watcher
                    // callbacks, so one message's bytes are not interleaved with another's.
                    lock (sendLock)
                    {
                        networkStream.Write(buffer, 0, buffer.Length);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error sending data: " + ex.Message);
                }
            }
        }
    }
}
