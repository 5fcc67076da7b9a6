/*
 * Checks that GTupdater asks about an update only when the served version is newer than the
 * assembly's own.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Xunit;

namespace FlexNetWatcher.Tests
{
    public class GTupdaterTests
    {
        [Fact]
        public void AsksOnlyWhenANewerVersionIsServed()
        {
            // One major version up is strictly newer; the equal version must not prompt.
            Version own = typeof(GTupdater).Assembly.GetName().Version;
            Assert.True(UpdateAsked(string.Format("{0}.0.0.0", own.Major + 1)));
            Assert.False(UpdateAsked(own.ToString()));
        }

        // Serves the newest version on 127.0.0.1, with UpdateUrl pointed at it and the update flag on.
        static bool UpdateAsked(string newest)
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint for the saved
            // UpdateUrl.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            GTConfiguration.SaveConfig("UpdateUrl", string.Format("http://127.0.0.1:{0}/FlexNetWatcherUpdate.php", ((IPEndPoint)listener.LocalEndpoint).Port));
            var answered = new ManualResetEventSlim();
            var asked = new ManualResetEventSlim();
            var recipient = new object();
            WeakReferenceMessenger.Default.Register<GTUpdateQuestion>(recipient, (r, m) => asked.Set());
            Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    // Reads request headers up to the blank line; the request itself is ignored.
                    while (reader.ReadLine() != "") { }
                    // Content-Length matches the ASCII body, and Connection: close ends the
                    // exchange after one answer.
                    byte[] response = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 200 OK\r\nContent-Length: {0}\r\nConnection: close\r\n\r\n{1}", newest.Length, newest));
                    stream.Write(response, 0, response.Length);
                }
                answered.Set();
            });

            var updater = new GTupdater();
            try
            {
                updater.IsActive = true;
                updater.StartCheck();
                // The served answer must come within 10 seconds; the question then gets 2 more,
                // since it can only follow the response.
                Assert.True(answered.Wait(10000));
                return asked.Wait(2000);
            }
            finally
            {
                // Switching the updater off, unregistering and stopping the listener keep one run
                // from reaching the next.
                updater.IsActive = false;
                WeakReferenceMessenger.Default.UnregisterAll(recipient);
                listener.Stop();
            }
        }
    }
}
