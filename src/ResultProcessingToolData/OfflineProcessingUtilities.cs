using NationalInstruments.TestStand.Interop.API;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ResultProcessingToolData
{
    /// <summary>
    /// Translation, message boxes, dialogs, file operations and configuration sets for the controls.
    /// </summary>
    public class OfflineProcessingUtilities
    {
        private const string CATEGORY = "RESULTS_SERIALIZER";

        public OfflineProcessingUtilities(Engine engine)
        {
            Engine = engine;
        }

        public Engine Engine { get; }

        /// <summary>
        /// The engine's string for a key, with {0}-style arguments filled in.
        /// </summary>
        public string Translate(string key, params object[] args)
        {
            return Translate(Engine, key, args);
        }

        public static string Translate(Engine engine, string key)
        {
            return Translate(engine, key, new object[0]);
        }

        internal static string Translate(Engine engine, string key, params object[] args)
        {
            string text = engine.GetResourceString(CATEGORY, key) ?? key;
            return args.Length > 0 ? string.Format(text, args) : text;
        }

        public void ShowErrorMessageBox(string message, IWin32Window owner)
        {
            MessageBox.Show(owner, message, Translate("ERROR_CAPTION"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Shows one error box listing the errors under the key's text; nothing when there are none.
        /// </summary>
        public void ShowErrorMessageBoxIfErrors(string key, List<string> errors)
        {
            if (errors.Count > 0)
            {
                ShowErrorMessageBox(Translate(key, string.Join("\n", errors)), null);
            }
        }

        public DialogResult ShowWarningMessageBox(string message, MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton)
        {
            return MessageBox.Show(message, Translate("WARNING_CAPTION"), buttons, MessageBoxIcon.Warning, defaultButton);
        }

        public string[] DisplayBrowseMultipleFilesDialog(string folder, string extension, string filterKey)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { InitialDirectory = folder, Multiselect = true, DefaultExt = extension, Filter = Translate(filterKey) })
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileNames : null;
            }
        }

        public string DisplayBrowseFileDialog(string path, string extension, string filterKey)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { FileName = path, DefaultExt = extension, Filter = Translate(filterKey) })
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
            }
        }

        public string DisplayBrowseFolderDialog(string path)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = path })
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        /// <summary>
        /// Deletes the files, after a confirmation when asked; failures are listed in one error box. Returns
        /// false when there was nothing to delete or the deletion was cancelled.
        /// </summary>
        public bool DeleteFiles(IEnumerable<string> paths, bool prompt)
        {
            List<string> files = paths.ToList();
            if (files.Count == 0)
            {
                return false;
            }
            if (prompt && ShowWarningMessageBox(Translate("CONFIRM_DELETE_FILES", files.Count, string.Join("\n", files)), MessageBoxButtons.OKCancel, MessageBoxDefaultButton.Button2) != DialogResult.OK)
            {
                return false;
            }
            List<string> failedFiles = new List<string>();
            foreach (string file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception e)
                {
                    failedFiles.Add(file + ": " + e.Message);
                }
            }
            ShowErrorMessageBoxIfErrors("ERR_DELETE_FILES", failedFiles);
            return true;
        }

        /// <summary>
        /// Opens each distinct folder of the paths with the desktop's file browser.
        /// </summary>
        public void BrowseToFiles(IEnumerable<string> paths)
        {
            List<string> failedFolders = new List<string>();
            foreach (string folder in paths.Select(path => Directory.Exists(path) ? path : Path.GetDirectoryName(path)).Distinct())
            {
                try
                {
                    string browser = Environment.OSVersion.Platform == PlatformID.Unix ? "xdg-open" : "explorer.exe";
                    Process.Start(new ProcessStartInfo(browser, "\"" + folder + "\"") { UseShellExecute = false });
                }
                catch (Exception e)
                {
                    failedFolders.Add(folder + ": " + e.Message);
                }
            }
            ShowErrorMessageBoxIfErrors("ERR_BROWSE_TO_FOLDER", failedFolders);
        }

        /// <summary>
        /// Puts the strings on the clipboard, one a line.
        /// </summary>
        public void CopyStringsToClipboard(IEnumerable<string> strings)
        {
            string text = string.Join(Environment.NewLine, strings);
            if (text.Length > 0)
            {
                Clipboard.SetText(text);
            }
        }

        /// <summary>
        /// The configuration sets of the file shipped beside this assembly, a set a line: name|GUID|whether it has
        /// an offline results configuration.
        /// </summary>
        public IList<ConfigurationSet> GetConfigurationSets()
        {
            string file = Path.Combine(Path.GetDirectoryName(typeof(ConfigurationSet).Assembly.Location), "ConfigurationSets.txt");
            return File.ReadAllLines(file)
                .Select(line => line.Split('|'))
                .Where(fields => fields.Length == 3)
                .Select(fields => new ConfigurationSet(fields[0], fields[1], bool.Parse(fields[2])))
                .ToList();
        }

        /// <summary>
        /// Copies a raw results file into the profile's inbox, then processes it.
        /// </summary>
        public static void ProcessFile(DeserializationProfile profile, string path, bool forceStart)
        {
            string inboxPath = CopyRawResultFileToInbox(profile, path);
            profile.Process(profile.UnprocessedFiles.First(file => file.FilePath == inboxPath), forceStart);
        }

        /// <summary>
        /// Copies a raw results file into the profile's inbox, unless it is there already; returns its inbox path.
        /// </summary>
        public static string CopyRawResultFileToInbox(DeserializationProfile profile, string path)
        {
            string inboxPath = Path.Combine(profile.InboxDirectory, Path.GetFileName(path));
            if (Path.GetFullPath(path) != Path.GetFullPath(inboxPath))
            {
                File.Copy(path, inboxPath);
            }
            profile.RefreshFiles();
            return inboxPath;
        }

        /// <summary>
        /// The ID of a raw results file, or an empty string when it can't be read.
        /// </summary>
        public static string GetRawResultsFileID(Engine engine, string path)
        {
            try
            {
                return engine.ReadRawResultsFile(path).ID ?? string.Empty;
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }
    }
}
