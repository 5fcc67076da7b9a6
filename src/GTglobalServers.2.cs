/*
 * Keeps the app-wide lists of license servers and GTS satellites, loads and saves settings through
 * GTConfiguration, and runs two background loops that the constructor starts. One loop writes the
 * embedded lmutil tool to the temp folder and asks each server for its status through
 * GTserver.RequestServer. The other opens a SignalR connection to the main GTS server's /satInfo
 * hub, requests satellite info and refills Satellites when the reply arrives. Both loops skip
 * their work while Active is false. Warnings are raised as bindable properties and also broadcast
 * as GTMessage through WeakReferenceMessenger, and a 15-second watchdog marks the main server
 * unreachable if no reply has come.
 */
using FlexNetWatcher.Properties;
using Microsoft.AspNetCore.SignalR.Client;
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace FlexNetWatcher
{
    internal class GTglobalServers : INotifyPropertyChanged
    {
        /// <summary>
        /// These collections are static, so every instance and the UI bindings share the same
        /// lists.
        /// </summary>
        public static ObservableCollection<GTserver> Servers { get; set; } = new();
        public static ObservableCollection<GTSatellite> Satellites { get; set; } = new();
        /// <summary>
        /// This field is static so that the static RunRepeatedly loop can read it.
        /// </summary>
        private static bool _Active = true;
        private static bool _GtsMainNotReachable = false;
        private static bool _GtsHasWarning = false;
        private static bool _ServerHasWarning = false;
        private string _LastCheck = "Last check: None";
        private string _LastCheckGts = "Last check: None";
        private HubConnection _connection;
        private bool _receivedResponse;
        /// <summary>
        /// Stays false while the constructor loads settings, so the GtsMainServerUrl setter neither
        /// saves back nor starts a query during loading.
        /// </summary>
        private bool _init;
        private static string _GtsMainServerUrl = string.Empty;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool Active
        {
            get => _Active;
            set
            {
                // Every assignment is persisted, including the one the constructor makes while
                // loading.
                _Active = value;
                GTConfiguration.SaveConfig("Active", _Active ? "true" : "false");
            }
        }
        public bool GtsMainNotReachable
        {
            get => _GtsMainNotReachable;
            set
            {
                _GtsMainNotReachable = value;
                NotifyPropertyChanged();

                // Setting this to false does not clear GtsHasWarning. Each assignment of true
                // raises the warning and sends the message again.
                if (_GtsMainNotReachable)
                {
                    GtsHasWarning = true;
                    WeakReferenceMessenger.Default.Send(new GTMessage("Warning", "GTS main server is not reachable."));
                }
            }
        }
        public bool GtsHasWarning
        {
            get => _GtsHasWarning;
            set
            {
                _GtsHasWarning = value;
                NotifyPropertyChanged();
            }
        }
        public bool ServerHasWarning
        {
            get => _ServerHasWarning;
            set
            {
                _ServerHasWarning = value;
                NotifyPropertyChanged();
            }
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public int GtsCheckInterval
        {
            get
            {
                var settings = GTConfiguration.GetConfig();
                // A missing or non-numeric setting falls back to 240 minutes.
                if (settings["GtsCheckInterval"] == null)
                {
                    return 240;
                }
                return !int.TryParse(settings["GtsCheckInterval"].Value, out var time) ? 240 : time;
            }
            set
            {
                GTConfiguration.SaveConfig("GtsCheckInterval", $"{value}");
            }
        }

        public string GtsMainServerUrl
        {
            get => _GtsMainServerUrl;
            set
            {
                _GtsMainServerUrl = value;
                NotifyPropertyChanged();

                // Values loaded in the constructor are kept in memory only, without saving or
                // querying.
                if (!_init)
                {
                    return;
                }

                GTConfiguration.SaveConfig("GtsMainServerUrl", value);
                // The query runs on the thread pool, so the setter returns at once.
                Task.Run(() =>
                {
                    UpdateGtsSatellites();
                });
            }
        }

        public string LastCheck
        {
            get => _LastCheck;
            set
            {
                _LastCheck = value;
                NotifyPropertyChanged();
                // Each update of the check time also persists the server list.
                saveServers();
            }
        }

        public string LastCheckGts
        {
            get => _LastCheckGts;
            set
            {
                _LastCheckGts = value;
                NotifyPropertyChanged();
            }
        }

        public bool OnlyNewestVersion
        {
            get
            {
                var settings = GTConfiguration.GetConfig();
                // Only the exact string "true" enables this setting.
                return settings["OnlyNewestVersion"] != null && settings["OnlyNewestVersion"].Value == "true";
            }
            set
            {
                GTConfiguration.SaveConfig("OnlyNewestVersion", value ? "true" : "false");
            }
        }

        public GTglobalServers()
        {
            _init = false;
            try
            {
                var settings = GTConfiguration.GetConfig();
                // A missing key keeps the current static value, which starts as true.
                Active = settings["Active"] == null ? Active : settings["Active"].Value == "true";
                GtsMainServerUrl = settings["GtsMainServerUrl"] == null ? string.Empty : settings["GtsMainServerUrl"].Value;

                if (settings["Servers"] != null)
                {
                    // The stored format is "url;features|url;features|". The empty piece after the
                    // trailing '|' splits into one field and is skipped by the length check, and
                    // any fields beyond the second are ignored.
                    var split = settings["Servers"].Value.Split('|');
                    foreach (var s in split)
                    {
                        var split_server = s.Split(';');
                        if (split_server.Length >= 2)
                        {
                            Servers.Add(new GTserver(split_server[0], split_server[1]));
                        }
                    }
                }
                // Falls back to a default server when no saved entry could be read.
                if (Servers.Count == 0)
                {
                    Servers.Add(new GTserver("7766@localhost", "gts_creo"));
                }
            }
            catch (Exception)
            {
            }

            // From here on, setters persist their values. Each loop runs its action first and then
            // waits, so checks start immediately.
            _init = true;
            var ctsServerFeedback = new CancellationTokenSource();
            // 14400 seconds is 4 hours between server checks.
            RunRepeatedly(() =>
            {
                UpdateServerFeedback();
            }, 14400, ctsServerFeedback.Token);

            var ctsGtsSatellites = new CancellationTokenSource();
            RunRepeatedlyGts(() =>
            {
                UpdateGtsSatellites();
            }, ctsGtsSatellites.Token);
        }

        /// <summary>
        /// Deleting first tolerates a missing or locked file. An exception from the write reaches
        /// the caller.
        /// </summary>
        private static void unpackExe(string exepath)
        {
            try
            {
                File.Delete(exepath);
            }
            catch (Exception)
            {
            }
            File.WriteAllBytes(exepath, Resources.lmutil);
        }

        /// <summary>
        /// Cursor changes are dispatched to the UI thread because this is called from background
        /// tasks.
        /// </summary>
        private void SetMouseCursor(Cursor c)
        {
            GTDispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                Mouse.OverrideCursor = c;
            });
        }
        public void UpdateGtsSatellites()
        {
            // Without a configured URL nothing is queried and the warning flags keep their values.
            if (string.IsNullOrWhiteSpace(GtsMainServerUrl))
            {
                return;
            }

            // Clears the previous result before the new query. Assigning false here sends no
            // message.
            GtsHasWarning = false;
            GtsMainNotReachable = false;
            _receivedResponse = false;

            try
            {
                // The connection of an earlier query is stopped before it is replaced.
                _connection?.StopAsync();
                var connection = _connection = new HubConnectionBuilder()
                    .WithUrl($"{GtsMainServerUrl.TrimEnd('/')}/satInfo")
                    .Build();
                connection.StartAsync()
                    .ConfigureAwait(true);

                // The handler captures this connection, so a reply stops the connection that
                // received it even if _connection has since been replaced.
                connection.On<string>("ReceiveSatellitesInfo", satInfo => OnReceiveSatellitesInfo(connection, satInfo));

                connection.InvokeAsync("GetSatellitesInfo");
                SetMouseCursor(Cursors.Wait);
                // Starts the 15-second watchdog that reads _receivedResponse.
                CheckGtsMainReachable();
                // The timestamp records when the query was sent, not when it was answered.
                LastCheckGts = "Last check: " + DateTime.Now.ToString();
            }
            catch
            {
                // A failure while building or starting the query marks the server unreachable at
                // once, without waiting for the watchdog.
                GtsMainNotReachable = true;
                _receivedResponse = false;
            }
        }
        private void OnReceiveSatellitesInfo(HubConnection connection, string satInfo)
        {
            SetMouseCursor(null);
            connection.StopAsync();
            // Setting this flag keeps the watchdog from reporting the server as unreachable.
            _receivedResponse = true;

            GTDispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // The list is cleared even when the reply is empty, so an empty or null payload
                // leaves no satellites shown.
                Satellites.Clear();
            });

            if (string.IsNullOrWhiteSpace(satInfo))
            {
                return;
            }

            // The payload is a JSON array of strings, each holding one satellite as its own JSON
            // object, so it is decoded twice.
            var itemsInfo = JsonConvert.DeserializeObject<List<string>>(satInfo);
            if (itemsInfo == null)
            {
                return;
            }

            var satInfoObjs = new List<GTSatellite>();
            foreach (var itemInfo in itemsInfo)
            {
                satInfoObjs.Add(JsonConvert.DeserializeObject<GTSatellite>(itemInfo));
            }

            // The bound ObservableCollection is filled on the UI thread.
            GTDispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                foreach (var satInfoObj in satInfoObjs)
                {
                    Satellites.Add(satInfoObj);
                }

                // One satellite that is stopped, shut down after its last start, or overdue on
                // sync is enough to warn.
                if (Satellites.Any(x => x.IsDownState || x.IsDownTime || x.IsDownSyncInterval))
                {
                    GtsHasWarning = true;
                    WeakReferenceMessenger.Default.Send(new GTMessage("Warning", "Satellites have warnings."));
                }
            });
        }

        public void UpdateServerFeedback()
        {
            // The same fixed path in the temp folder is reused on every check.
            string exepath = Path.Combine(Path.GetTempPath(), "lmutil.exe");
            try
            {
                unpackExe(exepath);
            }
            catch (Exception)
            {
            }
            // If the write failed but an earlier copy is still present, that copy is used.
            if (File.Exists(exepath))
            {
                try
                {
                    // Each server has its own try, so an exception on one server marks that server
                    // failed and the rest are still checked.
                    foreach (GTserver s in Servers)
                    {
                        // Entries with an empty URL are not queried.
                        if (s.URL != "")
                        {
                            try
                            {
                                s.RequestServer(exepath, true);
                            }
                            catch (Exception)
                            {
                                s.Failure = true;
                            }
                        }                        
                    }
                }
                catch (Exception)
                {
                }
                LastCheck = "Last check: " + DateTime.Now.ToString();
            }
            else
            {
                LastCheck = "Last check: Can't write lmutil to temp folder";
            }

            // Only servers with a URL count toward the warning.
            ServerHasWarning = Servers.Any(x => x.Failure && !string.IsNullOrWhiteSpace(x.URL));
        }

        /// <summary>
        /// The loop keeps running while Active is false but skips the action. Cancelling the token
        /// ends it, because Task.Delay throws inside the task.
        /// </summary>
        private static void RunRepeatedly(Action action, int seconds, CancellationToken token)
        {
            if (action == null)
            {
                return;
            }

            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    if (_Active)
                    {
                        action();
                    }
                    await Task.Delay(TimeSpan.FromSeconds(seconds), token);
                }
            });
        }

        private void RunRepeatedlyGts(Action action, CancellationToken token)
        {
            if (action == null)
            {
                return;
            }

            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    if (_Active)
                    {
                        action();
                    }
                    // The interval is read again on every pass, so a changed GtsCheckInterval
                    // applies from the next wait on. With the default of 240 this is 4 hours.
                    await Task.Delay(TimeSpan.FromMinutes(GtsCheckInterval), token);
                }
            });
        }

        private void CheckGtsMainReachable()
        {
            Task.Run(async () =>
            {
                // The cursor is reset after 15 seconds whether or not a reply arrived.
                await Task.Delay(15000);
                SetMouseCursor(null);
                if (!_receivedResponse)
                {
                    GtsMainNotReachable = true;
                }
            });
        }

        /// <summary>
        /// Example: servers "a;x", "a;x" and "b;y" are saved as "a;x|b;y|".
        /// </summary>
        private void saveServers()
        {
            string temp = "";
            foreach (var s in Servers)
            {
                // Duplicates are dropped by matching a whole "url;features|" entry, not a suffix of
                // another, and entries with an empty URL are never saved.
                if ((s.URL != "") && !("|" + temp).Contains("|" + s.URL + ";" + s.Features + "|"))
                {
                    temp = temp + s.URL + ";" + s.Features + "|";
                }
            }

            GTConfiguration.SaveConfig("Servers", temp);
        }

        /// <summary>
        /// The finalizer saves the server list again when the object is collected.
        /// </summary>
        ~GTglobalServers()
        {
            saveServers();
        }
    }
}
