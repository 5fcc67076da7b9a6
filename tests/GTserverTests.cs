/*
 * Runs GTserver.RequestServer against an lmutil whose answers are fixed, covering a listed
 * feature, an unreachable server, an unlisted feature and an lmutil that cannot start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CommunityToolkit.Mvvm.Messaging;
using Xunit;

namespace FlexNetWatcher.Tests
{
    public class GTserverTests
    {
        // stubs/lmutil, with its sample state "7766@localhost gts_creo 10 3".
        static readonly string Lmutil = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "lmutil"));

        [Fact]
        public void ListedFeatureGivesItsCounts()
        {
            // The sample state lists gts_creo with 10 issued and 3 in use.
            var server = new GTserver("7766@localhost", "gts_creo");
            server.RequestServer(Lmutil, true);

            Assert.Equal("gts_creo: 3 of 10 licenses in use", server.Status);
            Assert.False(server.Failure);
        }

        [Fact]
        public void UnreachableServerOrMissingFeatureFailsAndWarns()
        {
            var warnings = new List<string>();
            var recipient = new object();
            // Each warning is kept as "Title: Message" so the checks can test both parts.
            WeakReferenceMessenger.Default.Register<GTMessage>(recipient, (r, m) => { lock (warnings) warnings.Add(m.Title + ": " + m.Message); });
            try
            {
                var unknown = new GTserver("1@unknown.invalid", "gts_creo");
                // An unknown host makes lmutil report "Cannot connect", and warn is on, so a
                // warning naming the URL is expected.
                unknown.RequestServer(Lmutil, true);
                Assert.True(unknown.Failure);
                Assert.Contains("Cannot connect", unknown.Status);
                Assert.Contains(warnings, w => w.StartsWith("Warning: ") && w.Contains("1@unknown.invalid"));

                var missing = new GTserver("7766@localhost", "gts_creo, gts_other");
                // warn is off, so the failing gts_other check must send no warning.
                missing.RequestServer(Lmutil, false);
                Assert.True(missing.Failure);
                Assert.Equal("gts_creo: 3 of 10 licenses in use; gts_other: not listed", missing.Status);
                Assert.DoesNotContain(warnings, w => w.Contains("gts_other"));

                var noLmutil = new GTserver("7766@localhost", "gts_creo");
                // A path that doesn't exist takes the exception branch and still counts as
                // failure.
                noLmutil.RequestServer(Lmutil + ".missing", false);
                Assert.True(noLmutil.Failure);
            }
            finally
            {
                // The messenger is static, so the recipient is removed even when an assertion
                // fails.
                WeakReferenceMessenger.Default.UnregisterAll(recipient);
            }
        }
    }
}
