/*
 * Runs lmutil for one license server, reads its per-feature usage lines and publishes the outcome
 * through the bindable Status and Failure properties. RequestServer captures lmutil's standard
 * output, or an error text if it cannot start, and looks for an error line first. Only when there
 * is none does it match each watched feature against the usage lines. Each property setter raises
 * PropertyChanged under its own name, and a failed check with warn set also sends a warning
 * GTMessage on the default WeakReferenceMessenger.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.Messaging;

namespace FlexNetWatcher
{
    /// <summary>
    /// One license server, port@host, and the comma separated features watched on it.
    /// </summary>
    internal class GTserver : INotifyPropertyChanged
    {
        /// <summary>
        /// True after a check that found an error line or an unlisted feature; only RequestServer
        /// sets it here.
        /// </summary>
        public bool Failure
        {
            get { return _Failure; }
            set { _Failure = value; NotifyPropertyChanged(); }
        }
        public string Features
        {
            get { return _Features; }
            set { _Features = value; NotifyPropertyChanged(); }
        }
        public string Status
        {
            get { return _Status; }
            set { _Status = value; NotifyPropertyChanged(); }
        }
        public string URL
        {
            get { return _URL; }
            set { _URL = value; NotifyPropertyChanged(); }
        }

        // The server list's grid adds its new rows through this constructor.
        public GTserver() : this("", "") { }

        /// <summary>
        /// Assigning through the properties raises PropertyChanged, though no handler can be
        /// attached yet at this point.
        /// </summary>
        public GTserver(string url, string features)
        {
            URL = url;
            Features = features;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Runs "lmutil lmstat -a -c URL" and reads its "Users of FEATURE:  (Total of N licenses
        /// issued;  Total of M licenses in use)" lines. It fails when lmutil can't be run, reports
        /// an error, or does not list a watched feature.
        /// </summary>
        public void RequestServer(string lmutilPath, bool warn)
        {
            string output;
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(lmutilPath, "lmstat -a -c " + URL)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using (Process lmutil = Process.Start(info))
                {
                    // The output is read to the end before WaitForExit, since waiting first can
                    // stall once the redirected pipe's buffer fills.
                    output = lmutil.StandardOutput.ReadToEnd();
                    lmutil.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                // This text contains "Error", so the error search below catches it; a missing
                // lmutil path fails the check this way.
                output = "Error running lmutil: " + ex.Message;
            }

            // Splitting on both CR and LF with empty entries dropped handles CRLF and LF output
            // alike.
            string[] lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The first line with "Error" or "Cannot connect" (case-sensitive) becomes the status
            // as it stands, and the feature counts are skipped.
            string error = lines.FirstOrDefault(l => l.Contains("Error") || l.Contains("Cannot connect"));
            bool failure = error != null;
            string status = error;

            if (error == null)
            {
                var usage = lines.Select(l => _usersOf.Match(l)).Where(m => m.Success).ToList();
                var texts = new List<string>();
                // Names are trimmed and blanks skipped, so "gts_creo, gts_other" gives two
                // features; an empty list gives an empty status with no failure.
                foreach (string f in Features.Split(',').Select(f => f.Trim()).Where(f => f != ""))
                {
                    // A feature needs an exact name match; group 3 is shown as in use and group 2
                    // as issued, giving "gts_creo: 3 of 10 licenses in use".
                    Match m = usage.FirstOrDefault(u => u.Groups[1].Value == f);
                    if (m == null)
                    {
                        failure = true;
                        texts.Add(f + ": not listed");
                    }
                    else
                        texts.Add(string.Format("{0}: {1} of {2} licenses in use", f, m.Groups[3].Value, m.Groups[2].Value));
                }
                status = string.Join("; ", texts);
            }

            // Status is set before Failure, so a listener reacting to Failure already sees the new
            // status.
            Status = status;
            Failure = failure;

            // warn only decides whether the message is sent; Status and Failure are updated either
            // way.
            if (warn && failure)
            {
                WeakReferenceMessenger.Default.Send(new GTMessage("Warning", string.Format("License server {0}: {1}", URL, status)));
            }
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// "Users of gts_creo:  (Total of 10 licenses issued;  Total of 3 licenses in use)" gives
        /// gts_creo, 10 and 3; "licenses?" also accepts the singular.
        /// </summary>
        private static readonly Regex _usersOf = new Regex(@"Users of ([^:]+):\s*\(Total of (\d+) licenses? issued;\s*Total of (\d+) licenses? in use\)");

        private bool _Failure;
        private string _Features;
        /// <summary>
        /// Starts empty so a server not yet checked shows no text rather than null.
        /// </summary>
        private string _Status = "";
        private string _URL;
    }
}
