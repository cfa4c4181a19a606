/*
 * Builds one DeserializationProfile for each subfolder of the folder named on the command line and
 * keeps them in a ProfileCollection that a ProfilesControl shows. Log output goes to a
 * LogViewerControl through a handler added to the shared Logger. The control raises an event for
 * each user action, and the form's handlers either edit mProfiles or only log the request. Edits
 * reach the screen through the collection's Changed event, which pushes the collection back into
 * the control. Each profile lives in <folder>/<name>, with Inbox and Outbox folders below it, and
 * every profile is paused when the form closes.
 */
using NationalInstruments.TestStand.Interop.API;
using OfflineProcessingUtilityProfilesControl;
using ResultProcessingTool;
using ResultProcessingToolData;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ProfilesExample
{
    /// <summary>
    /// The library's one example: it hosts both controls on one form, over a folder of profiles, and does the
    /// host's part for their events.
    /// </summary>
    public class ExampleForm : Form
    {
        /// <summary>
        /// Clipboard format name used by both CopyProfiles and PasteProfile; both look it up
        /// through DataFormats.GetFormat, so they write and read the same registered format.
        /// </summary>
        private const string PROFILE_FORMAT = "Profile Binary";

        /// <summary>
        /// One Engine is shared by the utilities, both controls and every profile made here.
        /// </summary>
        private readonly Engine mEngine = new Engine();
        private readonly ProfilesControl mProfilesControl = new ProfilesControl { Dock = DockStyle.Fill };
        private readonly LogViewerControl mLogViewer = new LogViewerControl { Dock = DockStyle.Bottom, Height = 170 };
        private readonly ProfileCollection mProfiles;
        private readonly OfflineProcessingUtilities mUtils;
        private readonly string mFolder;

        [STAThread]
        public static void Main(string[] args)
        {
            // Exactly one argument is required; with any other count the usage goes to stderr and
            // the process exits with code 1 before a form exists.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: ProfilesExample.exe <folder of profiles>");
                Environment.Exit(1);
            }
            Application.Run(new ExampleForm(args[0]));
        }

        /// <summary>
        /// Makes a profile for each subfolder of the folder (created if missing), or one profile "Profile 1" when
        /// there is none.
        /// </summary>
        public ExampleForm(string folder)
        {
            Text = "Result processing profiles";
            Size = new Size(900, 640);
            // Resolved against the current directory once, so every profile folder combined from
            // it is an absolute path.
            mFolder = Path.GetFullPath(folder);
            Directory.CreateDirectory(mFolder);
            mUtils = new OfflineProcessingUtilities(mEngine);
            mProfiles = new ProfileCollection();
            // Every new profile starts with the first configuration set, so at least one set must
            // exist.
            ConfigurationSet configurationSet = mUtils.GetConfigurationSets()[0];
            // Ordinal order keeps the profile order the same on every run; for example "B" sorts
            // before "a" because uppercase letters have lower code points.
            foreach (string subfolder in Directory.GetDirectories(mFolder).OrderBy(path => path, StringComparer.Ordinal))
            {
                // The subfolder's own name becomes the profile name, so NewProfile points the
                // profile back at that same subfolder and reuses any Inbox and Outbox already
                // there.
                mProfiles.Add(NewProfile(Path.GetFileName(subfolder), configurationSet));
            }
            // With no subfolders there is one profile, "Profile 1"; setting its folders creates
            // <folder>/Profile 1/Inbox and Outbox.
            if (mProfiles.Profiles.Count == 0)
            {
                mProfiles.Add(NewProfile("Profile 1", configurationSet));
            }

            // The handler is registered before the viewer is initialized with it, so messages
            // logged from here on reach the viewer.
            LogMessageHandler logMessageHandler = new LogMessageHandler();
            Logger.GetInstance().AddLogHandler(logMessageHandler);
            // In WinForms, the control added first is docked last, so the Fill control takes
            // whatever space the bottom log viewer and the splitter leave.
            Controls.Add(mProfilesControl);
            Controls.Add(new Splitter { Dock = DockStyle.Bottom });
            Controls.Add(mLogViewer);
            mProfilesControl.InitializeControl(mEngine);
            mLogViewer.InitializeControl(mEngine, logMessageHandler);
            // Every change to the collection refreshes the control, so the handlers below mostly
            // only edit mProfiles; the next line makes the first push.
            mProfiles.Changed += (sender, e) => mProfilesControl.UpdateRootProfileCollection(mProfiles);
            mProfilesControl.UpdateRootProfileCollection(mProfiles);

            mProfilesControl.OnNewProfile += (sender, e) =>
            {
                // The name is "Profile n" with the smallest n that no profile and no subfolder
                // uses; for example, with profile "Profile 1" and a folder "Profile 2" on disk,
                // the new one is "Profile 3".
                mProfiles.Add(NewProfile(UniqueName(n => "Profile " + n), configurationSet));
                // Add appends, so the new profile's index is the last one; this tells the control
                // which row was added.
                e.AddedIndex = mProfiles.Profiles.Count - 1;
            };
            mProfilesControl.OnDeleteProfiles += DeleteProfiles;
            mProfilesControl.OnDeleteFiles += (sender, e) => e.Handled = mUtils.DeleteFiles(e.Files, true);
            mProfilesControl.OnMoveToOutbox += MoveToOutbox;
            mProfilesControl.OnCopyProfiles += CopyProfiles;
            mProfilesControl.OnPasteProfile += PasteProfile;
            // These three handlers only log the request; the form opens no report or dialog.
            mProfilesControl.OnShowReport += (sender, e) => Log("Show report: " + e.ReportPath);
            mProfilesControl.OnShowConfigurationsDialog += (sender, e) => Log("New configuration set for '" + e.Profile.Name + "', from: " + e.ConfigurationName);
            mProfilesControl.OnShowEditConfigurationDialog += (sender, e) => Log("Edit configuration set '" + e.ConfigurationName + "' of '" + e.Profile.Name + "'");
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The log handler is closed first, and then each profile is paused; a paused profile
            // lets the file it has in hand finish on its background worker thread.
            mLogViewer.CloseHandler();
            foreach (DeserializationProfile profile in mProfiles.Profiles)
            {
                profile.Active = false;
            }
            base.OnFormClosing(e);
        }

        private DeserializationProfile NewProfile(string name, ConfigurationSet configurationSet)
        {
            string subfolder = Path.Combine(mFolder, name);
            // Both folders sit under <folder>/<name>, for example <folder>/Profile 1/Inbox; the
            // profile creates them when they are set.
            return new DeserializationProfile(mEngine, name, Path.Combine(subfolder, "Inbox"), Path.Combine(subfolder, "Outbox"), configurationSet);
        }

        /// <summary>
        /// The first candidate name that no profile has and no subfolder uses.
        /// </summary>
        private string UniqueName(Func<int, string> candidate)
        {
            int n = 1;
            // The candidate function is called again for each n, and n counts up until the name is
            // free both in the collection and on disk; the names are compared exactly, with case.
            while (mProfiles.Profiles.Any(profile => profile.Name == candidate(n)) || Directory.Exists(Path.Combine(mFolder, candidate(n))))
            {
                n++;
            }
            return candidate(n);
        }

        private void Log(string message)
        {
            Logger.GetInstance().Log(LoggingLevel.Information, message);
        }

        private void DeleteProfiles(object sender, DeleteProfilesEventArgs e)
        {
            string names = string.Join("\n", e.Profiles.Select(profile => profile.Name));
            // The prompt appears only when the control asks for one; Button2 (Cancel) is the
            // default, and cancelling returns with Handled still false.
            if (e.Prompt && mUtils.ShowWarningMessageBox("Delete these profiles?\n\n" + names, MessageBoxButtons.OKCancel, MessageBoxDefaultButton.Button2) != DialogResult.OK)
            {
                return;
            }
            foreach (DeserializationProfile profile in e.Profiles)
            {
                mProfiles.Remove(profile);
            }
            // Handled is set only once every profile has been removed.
            e.Handled = true;
        }

        private void MoveToOutbox(object sender, MoveToOutboxEventArgs e)
        {
            List<string> failedFiles = new List<string>();
            // Each file is moved to its own profile's outbox on its own, so one failure doesn't
            // stop the rest; failures are gathered as "path: message" and shown together in one
            // box.
            foreach (UnprocessedFile file in e.Files)
            {
                try
                {
                    file.MoveToOutbox(file.Profile);
                }
                catch (Exception exception)
                {
                    failedFiles.Add(file.FilePath + ": " + exception.Message);
                }
            }
            mUtils.ShowErrorMessageBoxIfErrors(OfflineProcessingConstants.ERR_MOVE_FILES_TO_OUTBOX, failedFiles);
        }

        /// <summary>
        /// Puts each profile's name, configuration set and callbacks file on the clipboard, a profile a line.
        /// </summary>
        private void CopyProfiles(object sender, CopyProfilesEventArgs e)
        {
            // One line per profile, with tab-separated fields: name, configuration set GUID and
            // callbacks file path; PasteProfile splits on these same characters.
            IEnumerable<string> lines = e.Profiles.Select(profile => string.Join("\t", profile.Name, profile.ResultProcessingConfigurationSet.GUID, profile.CallbacksFile.Path));
            DataObject data = new DataObject();
            data.SetData(DataFormats.GetFormat(PROFILE_FORMAT).Name, string.Join("\n", lines));
            // The second argument, true, keeps the data on the clipboard after this process exits.
            Clipboard.SetDataObject(data, true);
        }

        /// <summary>
        /// Adds a copy of each profile on the clipboard after the anchor profile, or at the end.
        /// </summary>
        private void PasteProfile(object sender, PasteProfileEventArgs e)
        {
            string text = (string)Clipboard.GetDataObject().GetData(DataFormats.GetFormat(PROFILE_FORMAT).Name);
            IList<ConfigurationSet> configurationSets = mUtils.GetConfigurationSets();
            // With no anchor, the copies go at the end; otherwise they go after the anchor, and an
            // anchor name that isn't found gives -1 + 1 = 0, so the copies go first.
            int index = e.AfterProfileName == null ? mProfiles.Profiles.Count : mProfiles.Profiles.ToList().FindIndex(profile => profile.Name == e.AfterProfileName) + 1;
            foreach (string[] fields in text.Split('\n').Select(line => line.Split('\t')))
            {
                // The copied name is tried first, then "name (2)", "name (3)" and so on; pasting
                // "Line A" while "Line A" exists gives "Line A (2)".
                DeserializationProfile profile = NewProfile(UniqueName(n => n == 1 ? fields[0] : fields[0] + " (" + n + ")"),
                    configurationSets.FirstOrDefault(set => set.GUID == fields[1]) ?? configurationSets[0]);
                profile.CallbacksFile = new CallbacksFile(mEngine, fields[2]);
                mProfiles.Insert(index, profile);
                // index++ places each later copy after the previous one, so the pasted profiles
                // keep their clipboard order and each added row is reported.
                e.AddedIndices.Add(index++);
            }
            // The control is refreshed explicitly once all the copies are inserted.
            mProfilesControl.UpdateRootProfileCollection();
        }
    }
}
