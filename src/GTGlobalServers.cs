/*
 * Runs two background checks and holds the state they report to the UI. One loop calls
 * UpdateServerFeedback every 14400 s (4 h), querying each configured server through an lmutil.exe
 * that is extracted from embedded resources and hash-checked. The other loop calls
 * UpdateGtsSatellites every GtsCheckInterval minutes, asking the GTS main server over SignalR for
 * satellite info. Both loops skip their work while Active is false. Settings and the server list
 * are persisted through GTConfiguration, and warnings go out as property-change notifications and
 * as GTMessage messages on WeakReferenceMessenger.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AspNetCore.SignalR.Client;
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;

namespace FlexNetWatcher
{
    internal class GTGlobalServers : INotifyPropertyChanged
    {
        /// <summary>
        /// Backed by the static _Active, which the static RunRepeatedly also reads, so every
        /// instance and both loops share one flag; each set also writes "true" or "false" to the
        /// configuration.
        /// </summary>
        public bool Active
        {
            get { return _Active; } 
            set { _Active = value; GTConfiguration.SaveConfig("Active", _Active == true ? "true" : "false"); }
        }
        /// <summary>
        /// Has no backing field: each get re-reads the configuration and falls back to 240 minutes
        /// when the key is absent or not an integer. RunRepeatedlyGts reads it before every wait,
        /// so a new value applies from the next wait on.
        /// </summary>
        public int GtsCheckInterval 
        { 
            get 
            {
                System.Configuration.KeyValueConfigurationCollection config = GTConfiguration.GetConfig();

                if (config["GtsCheckInterval"] == null) return 240;
                if (!int.TryParse(config["GtsCheckInterval"].Value, out int interval)) return 240;

                return interval;
            } 
            set { GTConfiguration.SaveConfig("GtsCheckInterval", string.Format("{0}", value)); } 
        }
        public bool GtsHasWarning 
        {
            get { return _GtsHasWarning; } 
            set { _GtsHasWarning = value; NotifyPropertyChanged(); } 
        }
        /// <summary>
        /// Setting it to true also raises GtsHasWarning and sends a warning message; setting false
        /// sends nothing and leaves GtsHasWarning as it is.
        /// </summary>
        public bool GtsMainNotReachable 
        {
            get { return _GtsMainNotReachable; }
            set
            {
                _GtsMainNotReachable = value; NotifyPropertyChanged();

                if (_GtsMainNotReachable == true) 
                { 
                    GtsHasWarning = true;
                    WeakReferenceMessenger.Default.Send(new GTMessage("Warning", "GTS main server is not reachable."));
                }
            }
        }
        /// <summary>
        /// While the constructor is loading (_init false), only the field and the notification
        /// change; afterwards each set persists the url and starts a satellite check on a pool
        /// thread.
        /// </summary>
        public string GtsMainServerUrl
        {
            get { return _GtsMainServerUrl; }
            set
            {
                _GtsMainServerUrl = value; NotifyPropertyChanged();

                if (!_init) return;

                GTConfiguration.SaveConfig("GtsMainServerUrl", value);
                Task.Run(() => { UpdateGtsSatellites(); });
            }
        }
        public string LastCheck
        {
            get { return _LastCheck; }
            // Every assignment also rewrites the persisted server list, so each completed server
            // check saves Servers.
            set { _LastCheck = value; NotifyPropertyChanged(); saveServers(); }
        }
        private string _LastCheck = "Last check: None";
        public string LastCheckGts
        {
            get { return _LastCheckGts; }
            set { _LastCheckGts = value; NotifyPropertyChanged(); }
        }
        private string _LastCheckGts = "Last check: None";
        /// <summary>
        /// True only when the stored value is exactly "true"; a missing key reads as false.
        /// </summary>
        public bool OnlyNewestVersion 
        { 
            get 
            {
                var config = GTConfiguration.GetConfig();
                return config["OnlyNewestVersion"] != null && config["OnlyNewestVersion"].Value == "true";
            } 
            set { GTConfiguration.SaveConfig("OnlyNewestVersion", value == true ? "true" : "false"); } 
        }
        /// <summary>
        /// Static, so the collection is shared by every instance.
        /// </summary>
        public static ObservableCollection<GTSatellite> Satellites { get; set; } = new ObservableCollection<GTSatellite>();
        public bool ServerHasWarning 
        {
            get { return _ServerHasWarning; } 
            set { _ServerHasWarning = value; NotifyPropertyChanged(); } 
        }
        public static ObservableCollection<GTserver> Servers { get; set; } = new ObservableCollection<GTserver>();

        public GTGlobalServers()
        {
            // Keeps the GtsMainServerUrl setter below from saving the value it was just read from
            // or starting a check before construction ends.
            _init = false;

            try
            {
                System.Configuration.KeyValueConfigurationCollection config = GTConfiguration.GetConfig();

                //active
                this.Active = config["Active"] == null ? this.Active : config["Active"].Value == "true";

                // GtsMainServerUrl
                this.GtsMainServerUrl = config["GtsMainServerUrl"] == null ? string.Empty : config["GtsMainServerUrl"].Value;

                // Servers 
                if (config["Servers"] != null)
                {
                    // The stored format is "url;features|url;features|". The trailing "|" yields
                    // an empty last piece, which splits into one part and is skipped by the length
                    // check.
                    string[] servers = config["Servers"].Value.Split('|');
                    foreach (string s in servers)
                    {
                        string[] pair = s.Split(';');
                        if (pair.Length >= 2)
                        {
                            Servers.Add(new GTserver(pair[0], pair[1]));
                        }
                    }
                }

                // Any exception while reading the configuration jumps straight to the catch, so in
                // that case this default entry is not added either.
                if (Servers.Count == 0) { Servers.Add(new GTserver("7766@localhost", "gts_creo")); }
            }
            catch(Exception) 
            {}

            _init = true;

            _ctsServerFeedback = new CancellationTokenSource();
            // The first run happens at once on a pool thread, then one run every 14400 s.
            RunRepeatedly(() => { UpdateServerFeedback(); }, 14400, _ctsServerFeedback.Token);

            _ctsGtsSatellites = new CancellationTokenSource();
            RunRepeatedlyGts(() => { UpdateGtsSatellites(); }, _ctsGtsSatellites.Token);
        }

        ~GTGlobalServers()
        {
            // Persists the server list and cancels both loops; a cancelled token ends each loop's
            // pending delay.
            saveServers();

            _ctsServerFeedback?.Cancel();
            _ctsServerFeedback?.Dispose();

            _ctsGtsSatellites?.Cancel();
            _ctsGtsSatellites?.Dispose();
        }
        
        public event PropertyChangedEventHandler PropertyChanged;

        public void UpdateGtsSatellites()
        {
            // With no url configured the flags are left untouched and no connection is made.
            if (string.IsNullOrWhiteSpace(GtsMainServerUrl)) return;

            GtsHasWarning = false;
            GtsMainNotReachable = false;
            // Cleared before the new request so the 15-second check in CheckGtsMainReachable
            // judges only this request's reply.
            _receivedResponse = false;
            try
            {
                // The connection of an earlier check is stopped before it is replaced.
                _connection?.StopAsync();
                HubConnection connection = _connection = new HubConnectionBuilder()
                    .WithUrl(string.Format("{0}/satInfo", GtsMainServerUrl.TrimEnd('/')), options =>
                    {
                        // The API key header that the GTS main server expects.
                        options.Headers.Add(GTSecurityConsts.ApiKeyHeaderName, GTSecurityConsts.SignalRApiKey);
                    })
                    .Build();

                // Blocks until the connection is open; a failure to connect lands in the catch,
                // which marks the main server as not reachable.
                connection.StartAsync().ConfigureAwait(true).GetAwaiter().GetResult();
                // The handler receives the connection it belongs to, so a reply stops that
                // connection rather than whatever _connection holds by then.
                connection.On<string>("ReceiveSatellitesInfo", satInfo => OnReceiveSatellitesInfo(connection, satInfo));
                // Not awaited: the reply comes back through the ReceiveSatellitesInfo handler, and
                // CheckGtsMainReachable covers the case where it never arrives.
                connection.InvokeAsync("GetSatellitesInfo");

                SetMouseCursor(Cursors.Wait);
                CheckGtsMainReachable();

                LastCheckGts = "Last check: " + DateTime.Now.ToString();
            }
            catch
            { 
                GtsMainNotReachable = true;
                _receivedResponse = false;
            }
        }

        public void UpdateServerFeedback()
        {
            string lmutilPath;
            try
            {
                // Resolving lmutil.exe can throw when the extracted or existing file fails the
                // hash check; then no server is queried and the message is shown in LastCheck.
                lmutilPath = GetLmutilPath();
            }
            catch (Exception ex)
            {
                LastCheck = "lmutil.exe validation failed: " + ex.Message;
                ServerHasWarning = true;
                return;
            }

            try
            {
                // Entries with an empty URL are skipped; an exception from any server stops the
                // loop, and the remaining servers go unchecked this round.
                foreach (GTserver serv in Servers) { if (serv.URL != "") { serv.RequestServer(lmutilPath, true); } }
                LastCheck = "Last check: " + DateTime.Now.ToString();
            }
            catch(Exception ex) 
            { 
                LastCheck = "lmutil.exe execution failed: " + ex.Message; 
            }

            // Computed even after a failure, from each server's own Failure flag; whitespace-only
            // URLs are ignored here as well.
            ServerHasWarning = Servers.Any(x => x.Failure && !string.IsNullOrWhiteSpace(x.URL));
        }

        private void CheckGtsMainReachable()
        {
            // A watchdog: after 15 s it restores the cursor, and if no reply has set
            // _receivedResponse it reports the main server as not reachable.
            Task.Run(async () =>
            {
                await Task.Delay(15000);
                SetMouseCursor(null);

                if (_receivedResponse == false)
                {
                    GtsMainNotReachable = true;
                }
            });
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void OnReceiveSatellitesInfo(HubConnection connection, string satInfo)
        {
            // Each connection serves one request, so it is stopped (not awaited) as soon as the
            // reply arrives.
            SetMouseCursor(null);
            connection.StopAsync();
            _receivedResponse = true;

            GTDispatcherHelper.CheckBeginInvokeOnUI(() => 
            { 
                // The old list is cleared even when the reply is empty, so an empty or null
                // payload leaves Satellites empty.
                Satellites.Clear(); 
            });

            if (string.IsNullOrWhiteSpace(satInfo)) return;

            // The payload is a JSON array of strings, each of which is itself a JSON-serialized
            // GTSatellite, hence the second deserialization per item.
            var list = JsonConvert.DeserializeObject<List<string>>(satInfo);
            if (list == null) return;

            var satInfoObjs = new List<GTSatellite>();
            foreach (string s in list)
            {
                satInfoObjs.Add(JsonConvert.DeserializeObject<GTSatellite>(s));
            }

            GTDispatcherHelper.CheckBeginInvokeOnUI(() => 
            {
                foreach (GTSatellite s in satInfoObjs) { Satellites.Add(s); }

                // A satellite with any of the three down flags raises GtsHasWarning; it is reset
                // only at the start of the next UpdateGtsSatellites.
                if (Satellites.Any(x => x.IsDownState || x.IsDownTime || x.IsDownSyncInterval))
                {
                    GtsHasWarning = true;
                    WeakReferenceMessenger.Default.Send(new GTMessage("Warning", "Satellites have warnings."));
                }
            });
        }

        private static void RunRepeatedly(Action action, int seconds, CancellationToken token)
        {
            if (action == null) return;

            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    // While inactive the loop keeps waiting and checking, so setting Active back
                    // to true resumes work at the next turn without restarting the loop.
                    if (_Active) { action.Invoke(); }

                    // Cancelling the token during the delay throws, which ends the loop task.
                    await Task.Delay(TimeSpan.FromSeconds(seconds), token);
                }
            });
        }

        private void RunRepeatedlyGts(Action action, CancellationToken token)
        {
            if (action == null) return;

            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    if (_Active) { action.Invoke(); }

                    await Task.Delay(TimeSpan.FromMinutes(GtsCheckInterval), token);
                }
            });
        }

        private void saveServers()
        {
            // Example: servers "a;f" and "b;g" plus a second "a;f" produce "a;f|b;g|"; the
            // duplicate is found as "|a;f|" in "|a;f|b;g|" and skipped.
            string serv = "";
            foreach (GTserver x in Servers)
            {
                if (x.URL != "")
                {
                    // The same url and features pair is written only once: a whole entry is matched,
                    // not a suffix of another. The trailing "|" matches what the loader expects.
                    if (!("|" + serv).Contains("|" + x.URL + ";" + x.Features + "|"))
                    {
                        serv += x.URL + ";" + x.Features + "|";
                    }
                }
            }

            GTConfiguration.SaveConfig("Servers", serv);
        }

        private void SetMouseCursor(Cursor c)
        {
            GTDispatcherHelper.CheckBeginInvokeOnUI(() => { System.Windows.Input.Mouse.OverrideCursor = c; });
        }

        private static string GetLmutilPath()
        {
            string binDirectory = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GALRORA",
                "GENIUS_TOOLS_FlexNet_Watcher",
                "bin");
            // A fixed path under the user's local application data, created on first use.
            string lmutilPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(binDirectory, "lmutil.exe"));

            Directory.CreateDirectory(binDirectory);

            if (!File.Exists(lmutilPath))
            {
                // The resource is written to a uniquely named temp file and moved into place only
                // after it passes the hash check, so lmutil.exe never exists half-written or
                // unverified.
                string tempPath = lmutilPath + "." + Guid.NewGuid().ToString("N") + ".tmp";

                try
                {
                    // CreateNew fails if the temp name already exists, and Flush(true) forces the
                    // bytes to disk before the hash is computed.
                    using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(Properties.Resources.lmutil, 0, Properties.Resources.lmutil.Length);
                        stream.Flush(true);
                    }

                    if (!LmutilIntegrity.IsValid(tempPath))
                    {
                        throw new InvalidDataException("Extracted lmutil.exe has an invalid hash.");
                    }

                    // Throws if lmutil.exe appeared in the meantime; the finally block then
                    // removes the temp file.
                    File.Move(tempPath, lmutilPath);
                }
                finally
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
            }

            // The final file is re-verified on every call, so one that was replaced or altered
            // after extraction is rejected.
            if (!LmutilIntegrity.IsValid(lmutilPath))
            {
                throw new InvalidDataException("lmutil.exe has an invalid hash.");
            }

            return lmutilPath;
        }

        private static bool _Active = true;
        
        private HubConnection _connection;
        private static bool _GtsMainNotReachable = false;
        private static bool _GtsHasWarning = false;
        private static string _GtsMainServerUrl = string.Empty;
        /// <summary>
        /// Readonly yet assigned twice in the constructor: false while loading configuration, true
        /// before the loops start.
        /// </summary>
        private readonly bool _init;
        private static bool _ServerHasWarning = false;
        /// <summary>
        /// Set only by OnReceiveSatellitesInfo, reset at the start of each request and read by the
        /// 15-second watchdog.
        /// </summary>
        private bool _receivedResponse;
        private CancellationTokenSource _ctsServerFeedback;
        private CancellationTokenSource _ctsGtsSatellites;
    }
}
