/*
 * Runs as a tray icon that repeatedly reports, over UDP, which user sits at each of this machine's
 * IPv4 addresses. Main checks the arguments and the user name, rebuilds that name under the local
 * NetBIOS prefix, starts the sending loop and then runs the message loop. The Exit menu item and a
 * faulted loop both call OnExit, which cancels the shared token source, hides the icon and ends
 * the message loop. Main then awaits the loop.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;

namespace UDPTrayApp
{
    class Program
    {
        private static NotifyIcon trayIcon;
        private static CancellationTokenSource cancellationTokenSource;

        static async Task Main(string[] args)
        {
            if (args.Length < 3)
            {
                MessageBox.Show("Use the arguments [Filter IP] [Google Domain] [Local NetBIOS]", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string destinationIP = args[0];
            int destinationPort = 2020;
            string googleDomain = "_" + args[1];
            string localNetbios = args[2];
            string completeDomainUser = Environment.UserName;
            // A fourth argument of "debug" plus a fifth one longer than one character replaces the
            // real login with a made-up one.
            if (args.Length > 4 && args[3] == "debug" && args[4].Length > 1)
            {
                completeDomainUser = @"DEBUG-MACHINE\" + args[4] + googleDomain;
            }

            //Attempts to validate the user, certain problems with this method
            if (!completeDomainUser.Contains(args[1]))
            {
                return;
            }

            try
            {
                //Clean up the username
                int i = completeDomainUser.IndexOf(@"\");
                int j = completeDomainUser.IndexOf(googleDomain);

                // With "DEBUG-MACHINE\alice_example.com" and domain "example.com", i is 13 and j
                // is 19, so Substring(14, 5) gives "alice". If the "_"-prefixed domain is missing,
                // j is -1, Substring throws, and the empty catch ends the program silently.
                string extractedUser = completeDomainUser.Substring(i + 1, j - i - 1);
                string netbiosUser = localNetbios + @"\" + extractedUser;

                trayIcon = new NotifyIcon
                {
                    Text = "AlleZa GCPW Client",
                    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
                    ContextMenu = new ContextMenu(new[] { new MenuItem("Exit", OnExit) }),
                    Visible = true
                };

                cancellationTokenSource = new CancellationTokenSource();

                // The loop is started before Application.Run because Run blocks this thread until
                // Application.Exit is called.
                Task sendingLoop = StartSendingLoop(destinationIP, destinationPort, netbiosUser, cancellationTokenSource.Token);
                // A failed loop sends nothing more, so it is reported and ends the program.
                _ = sendingLoop.ContinueWith(t => { MessageBox.Show(t.Exception.InnerException.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); OnExit(null, EventArgs.Empty); }, TaskContinuationOptions.OnlyOnFaulted);
                Application.Run();
                // After cancellation, Task.Delay throws TaskCanceledException, which the empty
                // catch below absorbs.
                await sendingLoop;
            }
            catch (Exception)
            {
            }
        }

        private static async Task StartSendingLoop(string destinationIP, int destinationPort, string netbiosUser, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                foreach (IPAddress localIP in GetLocalIPAddresses())
                {
                    using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                    {
                        IPEndPoint endpointIP = new IPEndPoint(IPAddress.Parse(destinationIP), destinationPort);

                        // The ASCII payload is "WF02", the local IP, "=", the user and a
                        // terminating NUL byte.
                        byte[] sendData = Encoding.ASCII.GetBytes($"WF02{localIP}={netbiosUser}\0");
                        socket.SendTo(sendData, endpointIP);
                    }

                    // This blocks the thread for 300 ms between addresses. Only the 30-second wait
                    // between rounds responds to cancellation.
                    Thread.Sleep(300);
                }

                await Task.Delay(30000, cancellationToken);
            }
        }

        /// <summary>
        /// Only IPv4 results from resolving this host's own name are kept, to match the
        /// InterNetwork socket.
        /// </summary>
        private static IPAddress[] GetLocalIPAddresses()
        {
            return Dns.GetHostAddresses(Dns.GetHostName()).Where(ip => ip.AddressFamily == AddressFamily.InterNetwork).ToArray();
        }

        private static void OnExit(object sender, EventArgs e)
        {
            cancellationTokenSource.Cancel();
            trayIcon.Visible = false;
            Application.Exit();
        }
    }
}
