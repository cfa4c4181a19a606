using ResultProcessingToolData;
using System;
using System.Collections.Generic;
namespace ResultProcessingTool
{
    /// <summary>
    /// Event data for displaying a report.
    /// </summary>
    public class ShowReportEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes the event data.
        /// </summary>
        /// <param name="reportPath"> The path to the report. </param>
        public ShowReportEventArgs(string reportPath)
        {
            // No check is made here; the path is passed on as given, including null.
            ReportPath = reportPath;
        }

        /// <summary>
        /// Gets the path to the report.
        /// </summary>
        public string ReportPath { get; private set; }
    }

    /// <summary>
    /// Event data for displaying the <see cref="ConfigurationDialog"/>.
    /// </summary>
    public class ShowConfigurationDialogEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes the event data.
        /// </summary>
        /// <param name="profile"> The <see cref="DeserializationProfile"/> of the configuration to edit. </param>
        /// <param name="configurationName">
        /// The name of the configuration to edit, or null to add a new configuration. If a name is specified, then the
        /// <paramref name="profile"/> should have a matching configuration.
        /// </param>
        public ShowConfigurationDialogEventArgs(DeserializationProfile profile, string configurationName)
        {
            Profile = profile;
            // A null name means a new configuration is to be added; a non-null name must match a
            // configuration in the profile.
            ConfigurationName = configurationName;
        }

        /// <summary>
        /// Gets the <see cref="DeserializationProfile"/> containing the configuration.
        /// </summary>
        public DeserializationProfile Profile { get; private set; }

        /// <summary>
        /// Gets the name of the configuration to edit, or null to add a new configuration.
        /// </summary>
        public string ConfigurationName { get; private set; }
    }

    /// <summary>
    /// Event data for a move to outbox event.
    /// </summary>
    public class MoveToOutboxEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes the event data.
        /// </summary>
        /// <param name="files"> The list of files to move to the outbox. </param>
        public MoveToOutboxEventArgs(List<UnprocessedFile> files)
        {
            // The list is stored by reference; handlers and the raiser share the same instance.
            Files = files;
        }

        /// <summary>
        /// Gets the list of files to move.
        /// </summary>
        public List<UnprocessedFile> Files { get; private set; }
    }

    /// <summary>
    /// Event data for a delete files event.
    /// </summary>
    public class DeleteFilesEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes the event data.
        /// </summary>
        /// <param name="files"> The list of files to delete. </param>
        public DeleteFilesEventArgs(List<string> files)
        {
            Files = files;
            // Handled starts false; a handler sets it to true to claim the event and to cancel any
            // further prompting by the raiser.
            Handled = false;
        }

        /// <summary>
        /// Gets a list of the files to delete.
        /// </summary>
        public List<string> Files { get; private set; }

        /// <summary>
        /// Gets or sets whether the event has been handled, and whether further prompting should be cancelled.
        /// </summary>
        public bool Handled { get; set; }
    }

    /// <summary>
    /// Event data with a list of deserialization profiles.
    /// </summary>
    public abstract class DeserializationProfileListEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes the event data.
        /// </summary>
        /// <param name="profiles"> The list of deserialization profiles. </param>
        public DeserializationProfileListEventArgs(List<DeserializationProfile> profiles)
        {
            // The list is stored as given, not copied, so changes the raiser makes afterwards are
            // seen by handlers.
            Profiles = profiles;
        }

        /// <summary>
        /// Gets a list of deserialization profiles.
        /// </summary>
        public List<DeserializationProfile> Profiles { get; private set; }
    }

    /// <summary>
    /// Event data for a new profile event.
    /// </summary>
    public class NewProfileEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes the event data.
        /// </summary>
        public NewProfileEventArgs()
        {
            // -1 means no profile was added, so a raiser can tell that no handler set an index and
            // skip selecting a new row.
            AddedIndex = -1;
        }

        /// <summary>
        /// Gets or sets the index of the newly added profile.
        /// </summary>
        public int AddedIndex { get; set; }
    }

    /// <summary>
    /// Event data for a delete profile event.
    /// </summary>
    public class DeleteProfilesEventArgs : DeserializationProfileListEventArgs
    {
        /// <summary>
        /// Initializes the event data.
        /// </summary>
        /// <param name="profiles"> The selected deserialization profiles. </param>
        /// <param name="prompt"> Whether to prompt before deleting. </param>
        public DeleteProfilesEventArgs(List<DeserializationProfile> profiles, bool prompt)
            : base(profiles)
        {
            // Prompt is settable, so a handler may switch off the confirmation even when the
            // raiser asked for one.
            Prompt = prompt;
            // Handled starts false so that an event nobody answers still lets the raiser go on
            // with its own confirmation and deletion.
            Handled = false;
        }

        /// <summary>
        /// Gets or sets whether to prompt the user before deleting. This is set to false when the user attempts to
        /// delete a control row from the grid. In this case, the OK/Cancel confirmation dialog does not appear.
        /// </summary>
        public bool Prompt { get; set; }

        /// <summary>
        /// Gets or sets whether the event has been handled, and whether further prompting should be cancelled.
        /// </summary>
        public bool Handled { get; set; }
    }

    /// <summary>
    /// Event data for a copy profiles event.
    /// </summary>
    public class CopyProfilesEventArgs : DeserializationProfileListEventArgs
    {
        /// <summary>
        /// Initializes the event data.
        /// </summary>
        /// <param name="profiles"> The copied set of deserialization profiles. </param>
        public CopyProfilesEventArgs(List<DeserializationProfile> profiles)
            : base(profiles)
        {
        }
    }

    /// <summary>
    /// Event data for a paste profiles event.
    /// </summary>
    public class PasteProfileEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes the event data.
        /// </summary>
        /// <param name="afterProfileName">
        /// The name of the profile to paste after. See <see cref="OfflineResultsProcessingUtilityControl.PasteProfile"/>
        /// for more information.
        /// </param>
        public PasteProfileEventArgs(string afterProfileName)
        {
            AfterProfileName = afterProfileName;
            // The list starts empty rather than null, so handlers can add indices directly and an
            // unhandled paste reports no insertions.
            AddedIndices = new List<int>();
        }

        /// <summary>
        /// Gets the name of the profile to paste after.
        /// </summary>
        public string AfterProfileName { get; set; }

        /// <summary>
        /// Gets or sets indices referring to the positions at which the pasted <see cref="DeserializationProfile"/>
        /// objects were inserted into the <see cref="DeserializationProfileHandler.Profiles"/> collection.
        /// </summary>
        public IList<int> AddedIndices { get; set; }
    }

    /// <summary>
    /// This ColumnId belongs to the ResultProcessingTool namespace; the log viewer has its own
    /// ColumnId with overlapping values 100 and 101, so the two enums must not be mixed.
    /// </summary>
    internal enum ColumnId
    {
        /// <summary>
        /// The column representing the name.
        /// </summary>
        Name = 100,

        /// <summary>
        /// The column representing the value.
        /// </summary>
        Value = 101
    }

    /// <summary>
    /// Handles a copy profiles event.
    /// </summary>
    public delegate void CopyProfilesEventHandler(object sender, CopyProfilesEventArgs e);

    /// <summary>
    /// Handles a delete files event.
    /// </summary>
    public delegate void DeleteFilesEventHandler(object sender, DeleteFilesEventArgs e);

    /// <summary>
    /// Handles a delete profile event.
    /// </summary>
    public delegate void DeleteProfileEventHandler(object sender, DeleteProfilesEventArgs e);

    /// <summary>
    /// Handles a move to outbox event.
    /// </summary>
    public delegate void MoveToOutboxEventHandler(object sender, MoveToOutboxEventArgs e);

    /// <summary>
    /// Handles a new profile event.
    /// </summary>
    public delegate void NewProfileEventHandler(object sender, NewProfileEventArgs e);

    /// <summary>
    /// Handles a paste profile event.
    /// </summary>
    public delegate void PasteProfileEventHandler(object sender, PasteProfileEventArgs e);

    /// <summary>
    /// Handles a request to show the configurations dialog.
    /// </summary>
    public delegate void ShowConfigurationsDialogEventHandler(object sender, ShowConfigurationDialogEventArgs e);

    /// <summary>
    /// Handles a request to show the edit configuration dialog.
    /// </summary>
    public delegate void ShowEditConfigurationDialogEventHandler(object sender, ShowConfigurationDialogEventArgs e);

    /// <summary>
    /// Handles a request to show a report.
    /// </summary>
    public delegate void ShowReportEventHandler(object sender, ShowReportEventArgs e);
}
