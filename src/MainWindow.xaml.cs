/*
 * Binds the window to the static Servers and Satellites collections and the update box to a
 * GTupdater, and starts server and satellite checks on thread pool tasks. The satellite list goes
 * through its default collection view, whose filter hides older versions while the Newest box is
 * checked. Warnings and update questions arrive as messages from other threads and are shown as
 * dialogs on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.Messaging;

namespace FlexNetWatcher
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            _servers = new GTGlobalServers();
            _updater = new GTupdater();
            DataContext = _servers;
            UpdateBox.DataContext = _updater;
            ServersGrid.ItemsSource = GTGlobalServers.Servers;
            SatellitesList.ItemsSource = GTGlobalServers.Satellites;

            ICollectionView satellites = CollectionViewSource.GetDefaultView(GTGlobalServers.Satellites);
            // The box is read each time the filter runs, so a change in it only shows after
            // Newest_Click refreshes the view.
            satellites.Filter = o => NewestBox.IsChecked != true || IsNewest((GTSatellite)o);
            // The refresh is queued on the Dispatcher, so it runs on the UI thread whichever
            // thread changed the collection.
            GTGlobalServers.Satellites.CollectionChanged += (s, e) => Dispatcher.BeginInvoke(new Action(satellites.Refresh));

            // Messages come from worker threads, so they are shown on the UI thread.
            WeakReferenceMessenger.Default.Register<GTMessage>(this, (r, m) => GTDispatcherHelper.CheckBeginInvokeOnUI(() =>
                MessageBox.Show(this, m.Message, m.Title, MessageBoxButton.OK, MessageBoxImage.Warning)));
            WeakReferenceMessenger.Default.Register<GTUpdateQuestion>(this, (r, m) => GTDispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                if (MessageBox.Show(this, m.Message, m.Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    Process.Start(new Uri(_updater.UpdateUrl).GetLeftPart(UriPartial.Authority));
            }));
        }

        /// <summary>
        /// A satellite is kept if no entry of the same name has a greater version; equal versions
        /// all stay.
        /// </summary>
        private static bool IsNewest(GTSatellite satellite)
        {
            return !GTGlobalServers.Satellites.Any(x => x.Name == satellite.Name && CompareVersions(x.Version, satellite.Version) > 0);
        }

        /// <summary>
        /// "1.10" and "1.9" both parse, so 1.10 is newer; if either fails to parse, ordinal
        /// comparison puts "1.10" before "1.9".
        /// </summary>
        private static int CompareVersions(string a, string b)
        {
            if (Version.TryParse(a, out Version va) && Version.TryParse(b, out Version vb))
                return va.CompareTo(vb);
            return string.CompareOrdinal(a, b);
        }

        private void CheckSatellites_Click(object sender, RoutedEventArgs e)
        {
            // Run off the UI thread so the window stays responsive.
            Task.Run(() => { _servers.UpdateGtsSatellites(); });
        }

        private void CheckServers_Click(object sender, RoutedEventArgs e)
        {
            Task.Run(() => { _servers.UpdateServerFeedback(); });
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            GTHelp.StartHelp();
        }

        private void Newest_Click(object sender, RoutedEventArgs e)
        {
            CollectionViewSource.GetDefaultView(GTGlobalServers.Satellites).Refresh();
        }

        private readonly GTGlobalServers _servers;
        private readonly GTupdater _updater;
    }
}
