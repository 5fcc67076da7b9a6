/*
 * Extracts an embedded PDF to the temp folder and opens it through Process.Start. Any exception is
 * swallowed, so failures pass silently.
 */
using FlexNetWatcher.Properties;
using System;
using System.Diagnostics;
using System.IO;

namespace FlexNetWatcher
{
    static class GTHelp
    {
        public static void StartHelp()
        {
            try
            {
                byte[] buffer = Resources.GENIUS_TOOLS_FlexnetWatcher_EN;
                string path = Path.Combine(Path.GetTempPath(), "GENIUS_TOOLS_FlexNet_Watcher_Reference_Card.pdf");

                // If a viewer still holds the old copy open, Delete throws and the call ends
                // quietly.
                if (File.Exists(path))
                    File.Delete(path);

                File.WriteAllBytes(path, buffer);

                Process.Start(path);
            }
            catch (Exception)
            { }
        }
    }
}
