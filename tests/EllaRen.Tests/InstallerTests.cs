/*
 * Raises the installer's Committed step, with Mono's event log redirected to files in a fresh
 * temporary folder, and checks that it returns without throwing and leaves exactly one Error entry
 * from source EllaRen in the Application log.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace EllaRen.Tests
{
    /// <summary>
    /// Sharing the "event log" collection with ServiceTests keeps xUnit from running the two
    /// classes in parallel, since both set the same process-wide environment variable.
    /// </summary>
    [Collection("event log")]
    public class InstallerTests
    {
        /// <summary>
        /// Raises Committed as the Windows installer does after a successful install.
        /// </summary>
        private class CommittingInstaller : PCIeServiceInstaller
        {
            public void RaiseCommitted()
            {
                OnCommitted(new Hashtable());
            }
        }

        [Fact]
        public void CommitLogsTheRecoveryFailureWithoutThrowing()
        {
            string logFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + logFolder);

            new CommittingInstaller().RaiseCommitted();

            // Single throws on zero or several entries, so this also proves that nothing else was
            // logged.
            EventLogEntry entry = new EventLog("Application").Entries.Cast<EventLogEntry>().Single();
            Assert.Equal("EllaRen", entry.Source);
            Assert.Equal(EventLogEntryType.Error, entry.EntryType);
        }
    }
}
