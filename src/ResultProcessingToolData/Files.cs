using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ResultProcessingToolData
{
    public enum ProcessingState
    {
        Queued,
        QueuedForceStart,
        Processing,
        ProcessingReports,
        ForceProcessing,
        PostProcessCallbackFailed,
        WaitingForReady,
        MissingData,
        Error,
        SequenceFailedToExecute,
        ErrorFileMove,
        TimedOut
    }

    /// <summary>
    /// A raw results file that can move between the inboxes and outboxes of profiles.
    /// </summary>
    public interface IMovableFile
    {
        string FilePath { get; }
        void MoveToInbox(DeserializationProfile profile);
        void MoveToOutbox(DeserializationProfile profile);
    }

    public abstract class MovableFile : IMovableFile
    {
        protected MovableFile(DeserializationProfile profile, string filePath)
        {
            Profile = profile;
            FilePath = filePath;
        }

        public string FilePath { get; }
        public DeserializationProfile Profile { get; }

        /// <summary>
        /// The info file beside the raw results file, listing its reports.
        /// </summary>
        public string InfoPath
        {
            get { return Path.ChangeExtension(FilePath, ".info"); }
        }

        /// <summary>
        /// Moves the file to the profile's inbox; its info file is dropped.
        /// </summary>
        public void MoveToInbox(DeserializationProfile profile)
        {
            Move(profile, profile.InboxDirectory, false);
        }

        /// <summary>
        /// Moves the file, with its info file where it has one, to the profile's outbox.
        /// </summary>
        public void MoveToOutbox(DeserializationProfile profile)
        {
            Move(profile, profile.OutboxDirectory, true);
        }

        private void Move(DeserializationProfile profile, string folder, bool keepInfo)
        {
            string target = Path.Combine(folder, Path.GetFileName(FilePath));
            if (target != FilePath)
            {
                File.Move(FilePath, target);
                if (File.Exists(InfoPath) && keepInfo)
                {
                    File.Move(InfoPath, Path.ChangeExtension(target, ".info"));
                }
                else if (File.Exists(InfoPath))
                {
                    File.Delete(InfoPath);
                }
            }
            Profile.RefreshFiles();
            profile.RefreshFiles();
        }
    }

    public class SerializedResultsProcessor
    {
        public Exception Exception { get; internal set; }
        public string LastProgressDisplayText { get; internal set; }
    }

    /// <summary>
    /// A raw results file in a profile's inbox.
    /// </summary>
    public class UnprocessedFile : MovableFile
    {
        internal UnprocessedFile(DeserializationProfile profile, string filePath)
            : base(profile, filePath)
        {
            AdditionalProcessingStateInformation = string.Empty;
        }

        public ProcessingState ProcessingState { get; internal set; }
        public SerializedResultsProcessor SerializedResultsProcessor { get; internal set; }
        public string AdditionalProcessingStateInformation { get; internal set; }

        public bool HasError
        {
            get
            {
                switch (ProcessingState)
                {
                    case ProcessingState.MissingData:
                    case ProcessingState.Error:
                    case ProcessingState.SequenceFailedToExecute:
                    case ProcessingState.ErrorFileMove:
                    case ProcessingState.PostProcessCallbackFailed:
                    case ProcessingState.ProcessingReports:
                    case ProcessingState.TimedOut:
                        return true;
                }
                return false;
            }
        }
    }

    /// <summary>
    /// A raw results file in a profile's outbox, with the reports that its info file lists.
    /// </summary>
    public class ProcessedFile : MovableFile
    {
        internal ProcessedFile(DeserializationProfile profile, string filePath)
            : base(profile, filePath)
        {
            ReportLocations = new List<string>();
        }

        public bool ReportLocationsInitialized { get; private set; }
        public IList<string> ReportLocations { get; private set; }

        public void InitializeReportLocations()
        {
            if (!ReportLocationsInitialized)
            {
                ReportLocations = File.Exists(InfoPath) ? File.ReadAllLines(InfoPath).Where(line => line.Length > 0).ToList() : new List<string>();
                ReportLocationsInitialized = true;
            }
        }
    }

    /// <summary>
    /// The files of an inbox or an outbox as they stood at one scan. An index past the end gives null.
    /// </summary>
    public class FileList<T> : IEnumerable<T> where T : MovableFile
    {
        private readonly List<T> mFiles;

        internal FileList(object syncRoot, List<T> files)
        {
            SyncRoot = syncRoot;
            mFiles = files;
        }

        public object SyncRoot { get; }

        public int Count
        {
            get { return mFiles.Count; }
        }

        public T this[int index]
        {
            get { return index >= 0 && index < mFiles.Count ? mFiles[index] : null; }
        }

        public bool TryGetIndex(string filePath, out int index)
        {
            index = mFiles.FindIndex(file => file.FilePath == filePath);
            return index >= 0;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return mFiles.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
