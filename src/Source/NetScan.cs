/*
 * Finds devices on the local networks by UDP broadcast. ScanDevices starts one background task per
 * network interface that is up and not loopback. Each task binds to the interface's IPv4
 * addresses, broadcasts a fixed ASCII text on port 50100, then reads replies until a five-second
 * receive timeout ends the loop. Each well-formed reply becomes a Device passed to the static
 * OnNewDeviceReceived event on the worker thread. The static token source and task list are shared
 * across calls, and AbortScan cancels the token, which aborts the registered task threads.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Belvero.Source
{
    public class NetScan
    {
        /// <summary>
        /// Handlers run on the scanning task's pool thread, not on the thread that called
        /// ScanDevices, and may be called concurrently by several interface tasks.
        /// </summary>
        public delegate void DeviceReceivedHandler(Device device);
        public static event DeviceReceivedHandler OnNewDeviceReceived;

        public class Device
        {
            public string Name { get; set; }
            public string Model { get; set; }
            public string SerialNumber { get; set; }
            public string VpnAddress { get; set; }
            public string IpAddress { get; set; }
            public string MacAddress { get; set; }
            /// <summary>
            /// Pack URI to an image named after Model, so Model "A1" gives
            /// ".../Assets/Images/A1.png".
            /// </summary>
            public string ImagePath
            {
                get
                {
                    return "pack://application:,,,/Assets/Images/" + Model + ".png";
                }
            }

            /// <summary>
            /// Every text property starts empty, so consumers see null only if a caller assigns it.
            /// </summary>
            public Device()
            {
                Name = string.Empty;
                Model = string.Empty;
                SerialNumber = string.Empty;
                VpnAddress = string.Empty;
                IpAddress = string.Empty;
                MacAddress = string.Empty;
            }
        }

        /// <summary>
        /// Replaced on each ScanDevices call; tasks read the field when they run, and AbortScan
        /// cancels whichever source is current.
        /// </summary>
        private static CancellationTokenSource _CtsScan;
        /// <summary>
        /// Holds every scan task started so far, and WaitEndTasks checks all of them for
        /// completion.
        /// </summary>
        private static List<Task> _Tasks;

        /// <summary>
        /// Polls every 100 ms until all tasks are complete or five seconds have passed, whichever
        /// comes first, so it blocks for at most about 5.1 seconds.
        /// </summary>
        private static void WaitEndTasks()
        {
            DateTime startTime = DateTime.Now;

            while (((DateTime.Now - startTime).TotalSeconds < 5) && _Tasks.Where(x => !x.IsCompleted).Count() > 0)
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(100));
            }
        }

        public static void ScanDevices()
        {
            if(_Tasks == null)
            {
                _Tasks = new List<Task>();
            }

            // Gives a previous scan's tasks up to five seconds to finish before a new token source
            // replaces the one they registered on.
            WaitEndTasks();

            _CtsScan = new CancellationTokenSource();

            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            for (int i = 0; i < networkInterfaces.Length; i++)
            {
                NetworkInterface networkInterface = networkInterfaces[i];
                if ((networkInterface.OperationalStatus == OperationalStatus.Up) && (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                {
                    // networkInterface is declared inside the loop, so each task captures its own
                    // interface.
                    Task ts = Task.Factory.StartNew(() =>
                    {
                        LogService.WriteLog(LogService.Levels.Info, "Netscan: interface " + networkInterface.Name + ", scan started");

                        UdpClient udpClient = new UdpClient();
                        udpClient.EnableBroadcast = true;

                        try
                        {
                            // Thread.CurrentThread is read here inside the task, so cancelling
                            // aborts this worker even while it blocks in Receive; disposing the
                            // registration stops a later cancel from aborting the reused pool
                            // thread.
                            using (CancellationTokenRegistration ctr = _CtsScan.Token.Register(Thread.CurrentThread.Abort))
                            {
                                foreach (UnicastIPAddressInformation ipAddress in networkInterface.GetIPProperties().UnicastAddresses)
                                {
                                    // Only IPv4 addresses are used, since the broadcast goes to
                                    // the IPv4 limited broadcast address.
                                    if (ipAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        // The socket binds to the same port the broadcast targets,
                                        // so replies sent to that port on this address arrive
                                        // here.
                                        udpClient.Client.Bind(new IPEndPoint(ipAddress.Address, 50100));
                                        // 5000 ms; a Receive that waits this long with no datagram
                                        // throws a TimedOut SocketException, which is how the read
                                        // loop normally ends.
                                        udpClient.Client.ReceiveTimeout = (int)new TimeSpan(0, 0, 0, 5).TotalMilliseconds;
                                        udpClient.Client.SendTimeout = (int)new TimeSpan(0, 0, 0, 5).TotalMilliseconds;

                                        // Placeholder only: Receive overwrites it with the
                                        // sender's address and port.
                                        IPEndPoint endpoint = new IPEndPoint(0, 0);


                                        string broadcast = "Solvano Payment Service II";
                                        byte[] data = Encoding.ASCII.GetBytes(broadcast);
                                       
                                        udpClient.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, 50100));

                                        try
                                        {
                                            // The loop leaves only by exception: the receive
                                            // timeout, a thread abort, or another socket error.
                                            while (true)
                                            {
                                                byte[] buffer = udpClient.Receive(ref endpoint);

                                                string reply = Encoding.ASCII.GetString(buffer);

                                                // The broadcast text itself has no '#', so an echo
                                                // of it is ignored here.
                                                if (reply.StartsWith("Solvano"))
                                                {
                                                    if (reply.Contains("#"))
                                                    {
                                                        // For a reply "P#A#B#C#D", the fields give Model
                                                        // "A", SerialNumber "B", VpnAddress "C" and
                                                        // MacAddress "D"; field 0 is not used.
                                                        string[] fields = reply.Split('#');
                                                        // A reply short of the five fields is passed over, and the scan goes on.
                                                        if (fields.Length < 5) continue;

                                                        // IpAddress comes from the datagram's sender
                                                        // endpoint, not from the payload.
                                                        OnNewDeviceReceived?.Invoke(new Device
                                                        {
                                                            Model = fields[1],
                                                            SerialNumber = fields[2],
                                                            VpnAddress = fields[3],
                                                            MacAddress = fields[4],
                                                            IpAddress = endpoint.Address.ToString()
                                                        });

                                                    }
                                                }
                                            }
                                        }
                                        catch (SocketException ex)
                                        {
                                            // A timeout is the expected end of a scan and falls
                                            // through quietly; any other socket error goes to the
                                            // outer catch and is logged.
                                            if (ex.SocketErrorCode != SocketError.TimedOut)
                                            {
                                                throw;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (ThreadAbortException)
                        {
                            LogService.WriteLog(LogService.Levels.Info, "Netscan: interface " + networkInterface.Name + ", scan aborted");
                        }
                        catch (Exception ex)
                        {
                            // Errors are logged and not rethrown, so the task still completes and
                            // WaitEndTasks stops waiting on it.
                            LogService.WriteLog(LogService.Levels.Error, "Netscan exception: interface " + networkInterface.Name + ", message " + ex.Message);
                        }
                        finally
                        {
                            // Runs after success, abort or error alike, so the socket is always
                            // closed and "scan completed" is logged even after an abort.
                            udpClient.Client.Shutdown(SocketShutdown.Both);
                            udpClient.Client.Dispose();
                            udpClient.Dispose();

                            LogService.WriteLog(LogService.Levels.Info, "Netscan: interface " + networkInterface.Name + ", scan completed");
                        }
                    });

                    _Tasks.Add(ts);
                }
            }

            // Blocks the caller for up to five seconds while tasks collect replies; devices may
            // already have been raised during this wait.
            WaitEndTasks();
        }

        /// <summary>
        /// Any exception from Cancel or from the abort callbacks it runs is swallowed, and calling
        /// this before any scan does nothing.
        /// </summary>
        public static void AbortScan()
        {
            try
            {
                if(_CtsScan != null)
                {
                    _CtsScan.Cancel();
                }
            }
            catch (Exception) {}
        }
    }
}
