/*
 * Runs an opt-in update check: a marker file under roaming application data switches it on, and
 * construction starts a background thread that sends the network hardware addresses and the
 * running assembly version to the update address. When the dotted reply names a newer version, a
 * GTUpdateQuestion goes out through the default WeakReferenceMessenger. GTMessage is a plain
 * title-and-message pair.
 */
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;

namespace FlexNetWatcher
{
    class GTUpdateQuestion
    {
        public string Title { get; set; }
        public string Message { get; set; }

        public GTUpdateQuestion(string _title, string _message)
        {
            Title = _title;
            Message = _message;
        }
    }

    class GTMessage
    {
        public string Title { get; set; }
        public string Message { get; set; }

        public GTMessage(string _title, string _message)
        {
            Title = _title;
            Message = _message;
        }
    }

    class GTupdater
    {
        /// <summary>
        /// The presence of this file is the on/off switch; the GALRORA folder must already exist
        /// for setting IsActive to true to succeed.
        /// </summary>
        static readonly string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\GALRORA\GENIUS_TOOLS_FlexNetWatcher_update.txt";

        public bool IsActive
        {
            get { return File.Exists(path); }
            set
            {
                // The empty marker is created and its stream closed at once, so the file is not
                // left locked.
                if (value)
                {
                    using (File.Create(path))
                    { }
                }
                else
                    File.Delete(path);
            }
        }

        /// <summary>
        /// The address that the update check asks: the setting UpdateUrl, else the update site.
        /// </summary>
        public string UpdateUrl
        {
            get
            {
                var config = GTConfiguration.GetConfig();
                return config["UpdateUrl"] == null ? "https://mp.example/FlexNetWatcherUpdate.php" : config["UpdateUrl"].Value;
            }
        }

        public GTupdater()
        {
            StartCheck();
        }

        public void StartCheck()
        {
            if (IsActive)
            {
                Thread thread = new Thread(this.DoWork);
                thread.SetApartmentState(ApartmentState.STA);
                // A background thread does not keep the process alive at exit.
                thread.IsBackground = true;
                thread.Start();
            }
        }

        void DoWork()
        {
            StringBuilder anon = new StringBuilder();
            bool update = false;

            // Builds the id value by appending each interface's address plus a dot, skipping empty
            // ones and one fixed value; two adapters give e.g. "AAAAAAAAAAAA.BBBBBBBBBBBB.".
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                PhysicalAddress adr = nic.GetPhysicalAddress();
                if (adr.ToString() != "00000000000000E0" && adr.ToString() != "")
                    anon.Append(adr?.ToString() + ".");
            }

            try
            {
                var version = typeof(GTupdater).Assembly.GetName().Version;
                using (WebClient client = new WebClient())
                {
                    // The request has the form
                    // <UpdateUrl>?id=<addresses>&version=Major.Minor.Build.Revision, and the reply
                    // is decoded as UTF-8 and split on dots.
                    var result = client.DownloadData(String.Format("{0}?id={1}&version={2}.{3}.{4}.{5}", UpdateUrl, anon, version.Major, version.Minor, version.Build, version.Revision));
                    var parts = Encoding.UTF8.GetString(result).Split('.');

                    if (parts.Length >= 4 && int.TryParse(parts[0], out var number))
                    {
                        if (version.Major == number)
                        {
                            if (int.TryParse(parts[1], out number))
                            {
                                if (version.Minor == number)
                                {
                                    if (int.TryParse(parts[2], out number))
                                    {
                                        if (version.Build == number)
                                        {
                                            if (int.TryParse(parts[3], out number))
                                                update = (version.Revision < number);
                                        }
                                        else
                                            update = (version.Build < number);
                                    }
                                }
                                else
                                    update = (version.Minor < number);
                            }
                        }
                        else
                            update = (version.Major < number);
                    }
                }
            }

            catch (Exception)
            { }

            // Network and parse failures were swallowed above, leaving update false; Send calls
            // receivers on this worker thread, so UI handlers must marshal to the dispatcher.
            if (update)
                WeakReferenceMessenger.Default.Send(new GTUpdateQuestion("Update available!", "There is a new version available. Do you want to update?"));
        }
    }
}
