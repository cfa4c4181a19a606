/*
 * Exercises the data layer without the form: what each processing outcome does to a file's state,
 * and how moves and copies between inboxes and outboxes treat the file and its info file. Each
 * test gets two profiles, A and B, in its own temporary folder, sharing the first configuration
 * set of one engine. Process copies a file into A's inbox through the same call the UI uses, finds
 * it among A's unprocessed files by path, and processes it, so each test builds its state in
 * calling order.
 */
using NationalInstruments.TestStand.Interop.API;
using ResultProcessingToolData;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ResultProcessingTool.Tests
{
    /// <summary>
    /// The data layer's rules that the jobs rest on: processing states, moves and copies.
    /// </summary>
    public class ProcessingRulesTests : IDisposable
    {
        /// <summary>
        /// A GUID folder per test instance, deleted in Dispose.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "rpt-" + Guid.NewGuid().ToString("N"));
        private readonly DeserializationProfile mProfile, mOther;

        public ProcessingRulesTests()
        {
            Engine engine = new Engine();
            // Both profiles share the first configuration set the engine reports.
            ConfigurationSet configurationSet = new OfflineProcessingUtilities(engine).GetConfigurationSets()[0];
            mProfile = new DeserializationProfile(engine, "A", Path.Combine(mFolder, "A", "Inbox"), Path.Combine(mFolder, "A", "Outbox"), configurationSet);
            mOther = new DeserializationProfile(engine, "B", Path.Combine(mFolder, "B", "Inbox"), Path.Combine(mFolder, "B", "Outbox"), configurationSet);
        }

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        private UnprocessedFile Process(string name, string content, bool forceStart = false)
        {
            // The returned path is the copy in the inbox, which is how the file is found among
            // UnprocessedFiles; Single throws if it is missing or listed twice.
            string path = OfflineProcessingUtilities.CopyRawResultFileToInbox(mProfile, Harness.WriteTsr(mFolder, name, content));
            UnprocessedFile file = mProfile.UnprocessedFiles.Single(candidate => candidate.FilePath == path);
            mProfile.Process(file, forceStart);
            return file;
        }

        /// <summary>
        /// One file per outcome, each traced through Process: empty, missing END, missing ID, name
        /// already taken in the outbox, and forced through.
        /// </summary>
        [Fact]
        public void EachOutcomeOfProcessingSetsItsState()
        {
            UnprocessedFile empty = Process("empty.tsr", "");
            // An empty file is treated as still being written: it waits and is not marked as an
            // error.
            Assert.Equal(ProcessingState.WaitingForReady, empty.ProcessingState);
            Assert.False(empty.HasError);

            // An ID with no END line is missing data, is flagged as an error, and stays in the
            // inbox.
            UnprocessedFile partial = Process("partial.tsr", "ID=P\nStep 1 Passed\n");
            Assert.Equal(ProcessingState.MissingData, partial.ProcessingState);
            Assert.True(partial.HasError);
            Assert.True(File.Exists(partial.FilePath));

            UnprocessedFile bad = Process("bad.tsr", "no id\nEND\n");
            Assert.Equal(ProcessingState.Error, bad.ProcessingState);
            Assert.Contains("bad.tsr", bad.SerializedResultsProcessor.Exception.Message);

            // A file of the same name is put into the outbox first, so moving the processed file
            // there fails with a reason attached.
            File.WriteAllText(Path.Combine(mProfile.OutboxDirectory, "taken.tsr"), "ID=T\nEND\n");
            UnprocessedFile taken = Process("taken.tsr", "ID=T2\nEND\n");
            Assert.Equal(ProcessingState.ErrorFileMove, taken.ProcessingState);
            Assert.NotEmpty(taken.AdditionalProcessingStateInformation);

            // forceStart true processes the incomplete file anyway; its info file holds one line,
            // the report's path in the outbox, and the report mentions the ID.
            Process("forced.tsr", "ID=F\nStep 1 Passed\n", true);
            string info = Path.Combine(mProfile.OutboxDirectory, "forced.info");
            string report = File.ReadAllLines(info).Single();
            Assert.Equal(mProfile.OutboxDirectory, Path.GetDirectoryName(report));
            Assert.Contains("F", File.ReadAllText(report));
            Assert.False(File.Exists(Path.Combine(mProfile.InboxDirectory, "forced.tsr")));
            // The taken.tsr written straight into the outbox counts as processed as well, so two
            // files are listed, ordered by name.
            Assert.Equal(new[] { "forced.tsr", "taken.tsr" }, mProfile.ProcessedFiles.Select(file => Path.GetFileName(file.FilePath)));
        }

        /// <summary>
        /// A processed file moved to another profile's outbox keeps its info file; moved back into
        /// an inbox, the info file goes and the file is queued again.
        /// </summary>
        [Fact]
        public void MovesKeepTheInfoFileOnlyIntoAnOutboxAndCopiesSkipTheInboxItself()
        {
            Process("a.tsr", "ID=A\nEND\n");
            mProfile.ProcessedFiles.Single().MoveToOutbox(mOther);
            Assert.True(File.Exists(Path.Combine(mOther.OutboxDirectory, "a.info")));
            Assert.Empty(mProfile.ProcessedFiles);

            mOther.ProcessedFiles.Single().MoveToInbox(mProfile);
            Assert.False(File.Exists(Path.Combine(mOther.OutboxDirectory, "a.info")));
            Assert.False(File.Exists(Path.Combine(mProfile.InboxDirectory, "a.info")));
            Assert.Equal(ProcessingState.Queued, mProfile.UnprocessedFiles.Single().ProcessingState);

            string inboxPath = Path.Combine(mProfile.InboxDirectory, "a.tsr");
            // Copying a file that already sits in the target inbox returns its own path; copying
            // it to B's inbox makes a copy there and leaves the source in place.
            Assert.Equal(inboxPath, OfflineProcessingUtilities.CopyRawResultFileToInbox(mProfile, inboxPath));
            Assert.Equal(Path.Combine(mOther.InboxDirectory, "a.tsr"), OfflineProcessingUtilities.CopyRawResultFileToInbox(mOther, inboxPath));
            Assert.True(File.Exists(inboxPath));
            Assert.Single(mOther.UnprocessedFiles);
        }
    }
}
