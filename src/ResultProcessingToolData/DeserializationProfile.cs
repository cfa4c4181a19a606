/*
 * Keeps a processing profile's inbox and outbox folders, each watched by a FileSystemWatcher,
 * along with lists of the .tsr files in each, which RefreshFiles rebuilds under mInboxSync and
 * mOutboxSync. Activating starts one background worker (ProcessInbox) that refreshes, takes the
 * first Queued file and calls Process; folder events and Active changes wake it through mWake, and
 * otherwise it rescans every second. Process runs one file at a time under mProcessLock and counts
 * calls in mProcessing, so manual and worker processing never overlap, and ActiveOrProcessing
 * blocks folder changes while either is going on. State changes go to the owning collection, if
 * any, through NotifyChanged, and log text is translated from a key.
 */
using NationalInstruments.TestStand.Interop.API;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ResultProcessingToolData
{
    /// <summary>
    /// A processing profile: raw results files (.tsr) arrive in its inbox and, once processed with its
    /// configuration set, move to its outbox beside their reports. An active profile processes each ready inbox
    /// file by itself on a worker thread.
    /// </summary>
    public class DeserializationProfile
    {
        /// <summary>
        /// Guards the unprocessed list and any state change that takes a file out of Queued; it is
        /// shared with the FileList built from it.
        /// </summary>
        private readonly object mInboxSync = new object();
        private readonly object mOutboxSync = new object();
        /// <summary>
        /// Held for the whole of one file's processing, so calls from the worker and from the UI
        /// run one after the other.
        /// </summary>
        private readonly object mProcessLock = new object();
        /// <summary>
        /// mActive and mWorkerRunning are changed together under this lock, so an activation either
        /// sees the old worker still running, which then keeps going, or starts a new one; there is
        /// never a second worker.
        /// </summary>
        private readonly object mWorkerLock = new object();
        /// <summary>
        /// A Set while the worker isn't waiting stays signalled until its next WaitOne, so no wake
        /// is lost.
        /// </summary>
        private readonly AutoResetEvent mWake = new AutoResetEvent(false);
        private FileList<UnprocessedFile> mUnprocessedFiles;
        private FileList<ProcessedFile> mProcessedFiles;
        private FileSystemWatcher mInboxWatcher, mOutboxWatcher;
        private ConfigurationSet mConfigurationSet;
        private CallbacksFile mCallbacksFile;
        private string mName, mInboxDirectory, mOutboxDirectory;
        /// <summary>
        /// Volatile because the properties below read these without the lock, from other threads.
        /// </summary>
        private volatile bool mActive, mWorkerRunning;
        /// <summary>
        /// The number of Process calls in progress; it changes through Interlocked because the
        /// worker and UI threads both call Process.
        /// </summary>
        private int mProcessing;

        public DeserializationProfile(Engine engine, string name, string inboxDirectory, string outboxDirectory, ConfigurationSet configurationSet)
        {
            Engine = engine;
            mName = name;
            // A new GUID for each instance, in "B" format with braces, so a pasted copy never
            // shares its source's GUID.
            GUID = Guid.NewGuid().ToString("B");
            mConfigurationSet = configurationSet;
            mCallbacksFile = new CallbacksFile(engine, string.Empty);
            // The lists must exist before the folders are set, because SetFolder calls
            // RefreshFiles, which reads them.
            mUnprocessedFiles = new FileList<UnprocessedFile>(mInboxSync, new List<UnprocessedFile>());
            mProcessedFiles = new FileList<ProcessedFile>(mOutboxSync, new List<ProcessedFile>());
            // Nothing is active or processing yet, so these setters don't throw; they create the
            // folders and watchers. While the inbox is set, OutboxDirectory is still null, and
            // Directory.Exists(null) is false, so the outbox scans as empty.
            InboxDirectory = inboxDirectory;
            OutboxDirectory = outboxDirectory;
        }

        public Engine Engine { get; }
        public string GUID { get; }
        public ProfileCollection Collection { get; internal set; }

        /// <summary>
        /// The profile's name: not empty, and unique in its collection.
        /// </summary>
        public string Name
        {
            get { return mName; }
            set
            {
                // With no collection yet, only emptiness is checked.
                ValidateName(value, Collection);
                mName = value;
                NotifyChanged();
            }
        }

        public ConfigurationSet ResultProcessingConfigurationSet
        {
            get { return mConfigurationSet; }
            set { mConfigurationSet = value; NotifyChanged(); }
        }

        public CallbacksFile CallbacksFile
        {
            get { return mCallbacksFile; }
            set { mCallbacksFile = value; NotifyChanged(); }
        }

        public string InboxDirectory
        {
            get { return mInboxDirectory; }
            set { SetFolder(value, ref mInboxDirectory, ref mInboxWatcher); }
        }

        public string OutboxDirectory
        {
            get { return mOutboxDirectory; }
            set { SetFolder(value, ref mOutboxDirectory, ref mOutboxWatcher); }
        }

        public FileList<UnprocessedFile> UnprocessedFiles
        {
            get { return mUnprocessedFiles; }
        }

        public FileList<ProcessedFile> ProcessedFiles
        {
            get { return mProcessedFiles; }
        }

        /// <summary>
        /// An active profile processes each ready inbox file by itself; pausing lets the file in hand finish.
        /// Activating fails when a folder is missing.
        /// </summary>
        public bool Active
        {
            get { return mActive; }
            set
            {
                // Setting the current value does nothing: no worker, log or notification.
                if (value == mActive)
                {
                    return;
                }
                if (value)
                {
                    // Both folders are checked before any state changes, and the first missing one
                    // is named in the error.
                    string missing = new[] { InboxDirectory, OutboxDirectory }.FirstOrDefault(folder => !Directory.Exists(folder));
                    if (missing != null)
                    {
                        throw new DirectoryNotFoundException(OfflineProcessingUtilities.Translate(Engine, "ERR_ACTIVATE_FOLDER_MISSING", Name, missing));
                    }
                }
                lock (mWorkerLock)
                {
                    mActive = value;
                    // A worker still finishing after a pause (ShuttingDown) sees mActive true
                    // again at its next check and carries on, so no second thread starts.
                    if (value && !mWorkerRunning)
                    {
                        mWorkerRunning = true;
                        new Thread(ProcessInbox) { IsBackground = true, Name = "Profile " + Name }.Start();
                    }
                }
                // Wakes a waiting worker either way: on activation it scans now, and on pause it
                // sees mActive false without waiting up to a second.
                mWake.Set();
                Log(LoggingLevel.Information, value ? "LOG_PROFILE_ACTIVATED" : "LOG_PROFILE_PAUSED", Name);
                NotifyChanged();
            }
        }

        public bool ActiveOrProcessing
        {
            // Includes mWorkerRunning, so a paused profile still counts until its worker has
            // exited.
            get { return mActive || mProcessing > 0 || mWorkerRunning; }
        }

        public bool ShuttingDown
        {
            get { return !mActive && mWorkerRunning; }
        }

        public bool FilesProcessing
        {
            get { return UnprocessedFiles.Any(file => file.ProcessingState == ProcessingState.Processing); }
        }

        public bool FilesWithErrors
        {
            get { return UnprocessedFiles.Any(file => file.HasError); }
        }

        /// <summary>
        /// Processes one inbox file now. A file that is not ready waits; one with missing data waits unless
        /// forced; otherwise its report is written into the outbox and the file moves there with its info file.
        /// </summary>
        public void Process(UnprocessedFile file, bool forceStart)
        {
            // Counted before the lock is taken, so a call still waiting for the lock already
            // blocks folder changes.
            Interlocked.Increment(ref mProcessing);
            try
            {
                lock (mProcessLock)
                {
                    ProcessFile(file, forceStart);
                }
            }
            finally
            {
                Interlocked.Decrement(ref mProcessing);
                // Notifies after the count drops, so listeners see the new ActiveOrProcessing.
                NotifyChanged();
            }
        }

        private void ProcessFile(UnprocessedFile file, bool forceStart)
        {
            string name = Path.GetFileName(file.FilePath);
            RawResultsFile rawResultsFile = Engine.ReadRawResultsFile(file.FilePath);
            if (!rawResultsFile.IsReady)
            {
                // A refresh later sets a non-empty file back to Queued, so the worker reads a file
                // that isn't ready again on a later pass.
                file.ProcessingState = ProcessingState.WaitingForReady;
                Log(LoggingLevel.Warning, "LOG_FILE_NOT_READY", name);
                return;
            }
            // A state that leaves Queued is set under the inbox lock, so that a concurrent RefreshFiles can't undo it.
            if (!rawResultsFile.IsComplete && !forceStart)
            {
                // Skipped when forceStart is set. MissingData is left alone by RefreshFiles and
                // the worker only takes Queued files, so such a file waits until someone processes
                // it with forceStart.
                lock (mInboxSync)
                {
                    file.ProcessingState = ProcessingState.MissingData;
                }
                Log(LoggingLevel.Warning, "LOG_FILE_MISSING_DATA", name);
                return;
            }
            // Each attempt gets a new processor, which holds the progress text and any exception.
            file.SerializedResultsProcessor = new SerializedResultsProcessor
            {
                LastProgressDisplayText = OfflineProcessingUtilities.Translate(Engine, "PROCESSING_STATUS_PROCESSING")
            };
            lock (mInboxSync)
            {
                file.ProcessingState = ProcessingState.Processing;
            }
            NotifyChanged();
            string reportPath;
            try
            {
                // The report is written into the outbox, and its path is returned for the .info
                // file.
                reportPath = Engine.ProcessRawResultsFile(file.FilePath, ResultProcessingConfigurationSet.Name, OutboxDirectory);
            }
            catch (Exception e)
            {
                file.SerializedResultsProcessor.Exception = e;
                // Error is not reset by RefreshFiles, so the worker doesn't retry this file; it
                // stays in the inbox.
                file.ProcessingState = ProcessingState.Error;
                Log(LoggingLevel.Error, "LOG_FILE_PROCESSING_FAILED", name, e.Message);
                return;
            }
            try
            {
                string target = Path.Combine(OutboxDirectory, name);
                File.Move(file.FilePath, target);
                // The info file sits beside the moved file and holds the report path; for example,
                // outbox/a.tsr gets outbox/a.info.
                File.WriteAllLines(Path.ChangeExtension(target, ".info"), new[] { reportPath });
            }
            catch (Exception e)
            {
                file.AdditionalProcessingStateInformation = e.Message;
                file.ProcessingState = ProcessingState.ErrorFileMove;
                Log(LoggingLevel.Error, "LOG_FILE_MOVE_FAILED", name, e.Message);
                return;
            }
            // Moves the file from the inbox list into the outbox list right away, without waiting
            // for watcher events.
            RefreshFiles();
            Log(LoggingLevel.Information, "LOG_FILE_PROCESSED", name, reportPath);
        }

        private void ProcessInbox()
        {
            while (true)
            {
                lock (mWorkerLock)
                {
                    // The decision to exit and the clearing of mWorkerRunning happen under the
                    // same lock the Active setter uses.
                    if (!mActive)
                    {
                        mWorkerRunning = false;
                        break;
                    }
                }
                RefreshFiles();
                // The first Queued file in ordinal path order, since Scan sorts the paths.
                UnprocessedFile file = UnprocessedFiles.FirstOrDefault(candidate => candidate.ProcessingState == ProcessingState.Queued);
                if (file == null)
                {
                    // The timeout makes the loop rescan at least once a second even when no
                    // watcher event arrives.
                    mWake.WaitOne(1000);
                    continue;
                }
                try
                {
                    Process(file, false);
                }
                catch (Exception e)
                {
                    // A failure is logged and the loop goes on with the next pass.
                    Log(LoggingLevel.Error, "LOG_FILE_PROCESSING_FAILED", Path.GetFileName(file.FilePath), e.Message);
                }
            }
            // Sent after the worker has stopped, so ShuttingDown and ActiveOrProcessing read false
            // afterwards.
            NotifyChanged();
        }

        /// <summary>
        /// Scans both folders for raw results files; files already known keep their state.
        /// </summary>
        internal void RefreshFiles()
        {
            bool changed;
            lock (mInboxSync)
            {
                FileList<UnprocessedFile> old = mUnprocessedFiles;
                // Paths already listed keep their existing objects, and so their states; only new
                // paths get a new UnprocessedFile.
                List<UnprocessedFile> files = Scan(InboxDirectory, path => old.FirstOrDefault(file => file.FilePath == path) ?? new UnprocessedFile(this, path));
                changed = !files.SequenceEqual(old);
                // Only Queued and WaitingForReady are recomputed: an empty file waits and a
                // non-empty one is queued. A newly created empty file becomes Queued once data is
                // written, while Processing, MissingData and error states are kept.
                foreach (UnprocessedFile file in files.Where(file => file.ProcessingState == ProcessingState.Queued || file.ProcessingState == ProcessingState.WaitingForReady))
                {
                    ProcessingState state = new FileInfo(file.FilePath).Length == 0 ? ProcessingState.WaitingForReady : ProcessingState.Queued;
                    changed |= state != file.ProcessingState;
                    file.ProcessingState = state;
                }
                // The list is replaced rather than changed in place, so anyone holding the
                // previous list never sees it change.
                mUnprocessedFiles = new FileList<UnprocessedFile>(mInboxSync, files);
            }
            // The outbox is scanned under its own lock after the inbox lock is released, so the
            // two locks are never held together here.
            lock (mOutboxSync)
            {
                FileList<ProcessedFile> old = mProcessedFiles;
                List<ProcessedFile> files = Scan(OutboxDirectory, path => old.FirstOrDefault(file => file.FilePath == path) ?? new ProcessedFile(this, path));
                changed |= !files.SequenceEqual(old);
                mProcessedFiles = new FileList<ProcessedFile>(mOutboxSync, files);
            }
            // Notifies only on an actual change, since watcher events can come often.
            if (changed)
            {
                NotifyChanged();
            }
        }

        private static List<T> Scan<T>(string folder, Func<string, T> getFile)
        {
            // A missing folder gives an empty list rather than an error.
            if (!Directory.Exists(folder))
            {
                return new List<T>();
            }
            // Only *.tsr files count, so .info files and reports in the outbox are ignored;
            // ordinal sorting gives a stable order.
            return Directory.GetFiles(folder, "*.tsr").OrderBy(path => path, StringComparer.Ordinal).Select(getFile).ToList();
        }

        /// <summary>
        /// Changes a folder, created if missing; not while the profile is active or processing.
        /// </summary>
        private void SetFolder(string folder, ref string field, ref FileSystemWatcher watcher)
        {
            if (ActiveOrProcessing)
            {
                throw new InvalidOperationException(OfflineProcessingUtilities.Translate(Engine, "ERR_CANNOT_CHANGE_FOLDER_WHILE_RUNNING", Name));
            }
            Directory.CreateDirectory(folder);
            // The old watcher is disposed, so the previous folder raises no more refreshes.
            watcher?.Dispose();
            watcher = new FileSystemWatcher(folder);
            watcher.Created += OnFolderChanged;
            watcher.Changed += OnFolderChanged;
            watcher.Deleted += OnFolderChanged;
            watcher.Renamed += OnFolderChanged;
            // Events are enabled only after all the handlers are attached.
            watcher.EnableRaisingEvents = true;
            field = folder;
            // The field is set before the refresh, so the refresh scans the new folder.
            RefreshFiles();
            NotifyChanged();
        }

        private void OnFolderChanged(object sender, FileSystemEventArgs e)
        {
            // Watcher events arrive on worker threads; each one rescans and wakes the worker.
            RefreshFiles();
            mWake.Set();
        }

        internal void ValidateName(string name, ProfileCollection collection)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException(OfflineProcessingUtilities.Translate(Engine, "ERR_PROFILE_NAME_EMPTY"));
            }
            // The profile itself is excluded, so giving it its own name is allowed; names are
            // compared exactly, with case.
            if (collection != null && collection.Profiles.Any(profile => profile != this && profile.Name == name))
            {
                throw new ArgumentException(OfflineProcessingUtilities.Translate(Engine, "ERR_PROFILE_NAME_EXISTS", name));
            }
        }

        private void NotifyChanged()
        {
            // A profile without a collection sends no notification.
            Collection?.RaiseChanged();
        }

        private void Log(LoggingLevel level, string key, params object[] args)
        {
            // Translated here, on the calling thread; with a collection, only the logging call is
            // handed to its Post.
            string message = OfflineProcessingUtilities.Translate(Engine, key, args);
            if (Collection != null)
            {
                Collection.Post(() => Logger.GetInstance().Log(level, message));
            }
            else
            {
                Logger.GetInstance().Log(level, message);
            }
        }
    }
}
