/*
 * Checks the profile tree through the example form: how rows are built and kept over rebuilds, the
 * context menu for each selection, every menu, key, button and drag action, tooltips, in-place
 * editing and the queries a host asks of the control. Each test makes a Harness with named
 * profiles, writes result files into their inboxes or runs them to the outbox, rebuilds, selects
 * rows by their text and then acts and checks files, rows, selection or log messages. Modal
 * prompts are answered through Dialogs, whose returned texts are what the error and warning checks
 * read. ImageKey, Enabled and Drop read or drive panel cells at the level the panel itself uses.
 */
using DragonNet;
using NationalInstruments.TestStand.TSUtils;
using ResultProcessingToolData;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ResultProcessingTool.Tests
{
    /// <summary>
    /// One test a job of the profile tree, through the example's form.
    /// </summary>
    public class ProfilesControlTests
    {
        private static readonly MouseEventArgs LeftClick = new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0);

        /// <summary>
        /// GetImages fills the index list; the first index is turned into its key in the shared
        /// image list, and a cell with no image gives null.
        /// </summary>
        internal static string ImageKey(Data data, int column, int element)
        {
            TIWImageArgs args = new TIWImageArgs { columnId = column, ctlId = (ElementId)element };
            data.GetImages(args);
            return args.ImageIndices.Count == 0 ? null : TSImages.ImageList.Images.Keys[args.ImageIndices[0]];
        }

        private static bool Enabled(Data data, int column, int element)
        {
            return data.GetEnabled(new TIWEnabledAttributes { columnId = column, ControlID = (ElementId)element });
        }

        private static void ClearClipboard()
        {
            // Clipboard.SetText rejects an empty string, so a single space is used to make sure no
            // copied profile from an earlier test is left to paste.
            Clipboard.SetText(" ");
        }

        /// <summary>
        /// Builds two profiles, one with a queued and a processed file, then checks the visible
        /// rows, their texts and values, and that selection and expansion survive rebuilds.
        /// </summary>
        [Fact]
        public void TreeShowsEachProfileWithItsBoxesFilesAndReportsAndKeepsStateOverARebuild()
        {
            using (Harness h = new Harness("Line1", "Line2"))
            {
                h.Good("a.tsr");
                string processed = h.Processed("b.tsr");
                h.Rebuild();
                // "Inbox (1)" counts the queued a.tsr and "Outbox (1)" the processed b.tsr; the
                // second profile's empty boxes show (0).
                Assert.Equal(new[] { "Line1", "Configuration Set", "Inbox (1)", "Outbox (1)", "Callbacks File", "Line2", "Configuration Set", "Inbox (0)", "Outbox (0)", "Callbacks File" }, h.Rows());
                TIWTextAttributes attributes = new TIWTextAttributes();
                h.Data("Line1").GetTextAttributes(attributes);
                Assert.Equal(FontStyle.Bold, attributes.fStyle);
                Assert.Equal("Default", Harness.Text(h.Data("Configuration Set"), Harness.Value));
                Assert.Equal(h.Inbox(), Harness.Text(h.Data("Inbox (1)"), Harness.Value));

                // "Inbox (0)" can only match the second profile's inbox, since the first reads
                // "Inbox (1)".
                h.Data("Inbox (0)").Expand();
                h.Data("b.tsr").Expand();
                Assert.Contains("No results files", h.Rows());
                Assert.Contains("<Queued> a.tsr", h.Rows());
                // The report row is selected, and after the rebuild the same report must still be
                // the only selection.
                h.Click("b_Report.txt");
                h.Rebuild();
                Assert.Equal("b_Report.txt", h.Text(h.Selected.Single()));
                Assert.Contains("No results files", h.Rows());
                // The second profile's inbox was expanded earlier; collapsing the profile,
                // rebuilding and expanding it again must bring the inbox back expanded.
                h.Data("Line2").Collapse();
                h.Rebuild();
                h.Data("Line2").Expand();
                Assert.True(h.Data("Inbox (0)").IsExpanded());

                // A wheel event must leave the scroll position at the top.
                Harness.Invoke(h.Panel, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 40, 40, -120));
                Assert.Equal(0, h.Panel.ScrollPosition.Y);
                // A second control over the same engine is built and disposed; the first profile's
                // icon must be unchanged afterwards.
                using (ProfilesControl other = new ProfilesControl())
                {
                    other.InitializeControl(h.Profile().Engine);
                }
                Assert.Equal("NI_OfflineProcessingUtility\\profile_paused.ico", ImageKey(h.Data("Line1"), Harness.Name, 10));
            }
        }

        /// <summary>
        /// With nothing selected only "New Profile" is offered; one profile, two profiles, an inbox
        /// file, a mixed pair of files and a single processed file each bring their own items.
        /// </summary>
        [Fact]
        public void ContextMenuFollowsTheSelection()
        {
            using (Harness h = new Harness("Line1", "Line2"))
            {
                ClearClipboard();
                h.Good("a.tsr");
                h.Processed("b.tsr");
                h.Rebuild();
                h.Panel.SelectedRows.Clear();
                Assert.Equal(new[] { "New Profile" }, h.MenuTexts());

                h.Click("Line1");
                Assert.Equal(new[] { "Process Files for 'Line1'...", "Clear Inbox of 'Line1'", "Clear Outbox of 'Line1'", "-", "New Profile", "Copy Profile 'Line1'",
                    "Cut Profile 'Line1'", "Activate Profile 'Line1'", "Delete Profile 'Line1'" }, h.MenuTexts());

                h.Select("Line1", "Line2");
                Assert.Equal(new[] { "New Profile", "Copy Profiles", "Cut Profiles", "Delete Selected Profiles" }, h.MenuTexts());

                h.Click("a.tsr");
                Assert.Equal(new[] { "Process Files for 'Line1'...", "Clear Inbox of 'Line1'", "Clear Outbox of 'Line1'", "-", "Process Selected Files in 'Line1'",
                    "Move to Outbox of 'Line1'", "Delete Selected Files", "-", "New Profile", "Copy Profile 'Line1'", "Cut Profile 'Line1'", "Activate Profile 'Line1'",
                    "Delete Profile 'Line1'", "-", "Browse to Folder", "Copy Paths", "Copy TSR IDs" }, h.MenuTexts());

                // a.tsr sits in the inbox and b.tsr in the outbox, so neither processing item fits
                // both, while copying IDs still does.
                h.Select("a.tsr", "b.tsr");
                Assert.DoesNotContain("Process Selected Files in 'Line1'", h.MenuTexts());
                Assert.DoesNotContain("Process Again in 'Line1'", h.MenuTexts());
                Assert.Contains("Copy TSR IDs", h.MenuTexts());

                h.Click("b.tsr");
                Assert.Contains("Process Again in 'Line1'", h.MenuTexts());
            }
        }

        /// <summary>
        /// One chosen file is copied and processed at once; two are only copied and queued;
        /// choosing the same two again fails to copy and shows one error naming the first path.
        /// </summary>
        [Fact]
        public void ProcessFilesCopiesTheChosenFilesAndProcessesASingleOneAtOnce()
        {
            using (Harness h = new Harness("Line1"))
            {
                string source = Path.Combine(h.Folder, "source");
                Directory.CreateDirectory(source);
                string single = Harness.WriteTsr(source, "single.tsr", "ID=S\nStep 1 Passed\n");
                string x = Harness.WriteTsr(source, "x.tsr", "ID=X\nEND\n");
                string y = Harness.WriteTsr(source, "y.tsr", "ID=Y\nEND\n");
                h.Click("Line1");

                Dialogs.ChooseFiles(() => h.MenuClick("Process Files"), single);
                Assert.True(File.Exists(Path.Combine(h.Outbox(), "single.tsr")));

                Dialogs.ChooseFiles(() => h.MenuClick("Process Files"), x, y);
                Assert.Equal(new[] { "x.tsr", "y.tsr" }, h.Profile().UnprocessedFiles.Select(file => Path.GetFileName(file.FilePath)));

                // Both names already sit in the inbox, yet a single error window appears, and it
                // names x.
                List<string> errors = Dialogs.ChooseFiles(() => h.MenuClick("Process Files"), x, y);
                Assert.Contains("could not be copied", errors.Single());
                Assert.Contains(x, errors.Single());
            }
        }

        /// <summary>
        /// Clearing asks first: Cancel keeps everything, OK deletes the ready inbox files but keeps
        /// the empty one, which is not ready; clearing the outbox removes each file with its info
        /// file.
        /// </summary>
        [Fact]
        public void ClearInboxAndOutboxDeleteAfterAConfirmationAndKeepNotReadyFiles()
        {
            using (Harness h = new Harness("Line1"))
            {
                string good = h.Good("a.tsr");
                string notReady = Harness.WriteTsr(h.Inbox(), "empty.tsr", "");
                string processed = h.Processed("b.tsr");
                h.Click("Line1");

                List<string> prompts = Dialogs.Answer(() => h.MenuClick("Clear Inbox"), DialogResult.Cancel);
                Assert.Contains(good, prompts.Single());
                Assert.True(File.Exists(good));

                Dialogs.Answer(() => h.MenuClick("Clear Inbox"));
                Assert.False(File.Exists(good));
                Assert.True(File.Exists(notReady));

                Dialogs.Answer(() => h.MenuClick("Clear Outbox"));
                Assert.False(File.Exists(processed));
                Assert.False(File.Exists(Path.ChangeExtension(processed, ".info")));
                // The processed list follows the folder after a delay, so the test waits for it to
                // empty.
                Assert.True(Harness.Pump(() => h.Profile().ProcessedFiles.Count == 0));
            }
        }

        /// <summary>
        /// Retry is offered only when exactly one selected file has an error; Process Selected
        /// forces files through, including one with missing data.
        /// </summary>
        [Fact]
        public void ProcessSelectedFilesForcesAndRetryIsOfferedOnlyForFilesWithErrors()
        {
            using (Harness h = new Harness("Line1", "Line2"))
            {
                Harness.WriteTsr(h.Inbox(), "partial.tsr", "ID=P\nStep 1 Passed\n");
                string bad = Harness.WriteTsr(h.Inbox(), "bad.tsr", "no id\nEND\n");
                h.Good("good.tsr");
                h.Rebuild();

                h.Click("bad.tsr");
                // Before processing, bad.tsr has no error yet, so no retry is offered.
                Assert.DoesNotContain("Retry Processing in 'Line1'", h.MenuTexts());
                h.MenuClick("Process Selected Files");
                Assert.Contains("<Error> bad.tsr", h.Rows());
                h.Select("bad.tsr", "good.tsr");
                Assert.DoesNotContain("Retry Processing in 'Line1'", h.MenuTexts());
                // A failing file in the second profile makes a selection of errors across two
                // profiles, which must not offer retry either.
                Harness.WriteTsr(h.Inbox(1), "bad2.tsr", "no id\nEND\n");
                h.Rebuild();
                h.Profile(1).Process(h.Profile(1).UnprocessedFiles.Single(), false);
                h.Select("bad.tsr", "bad2.tsr");
                Assert.DoesNotContain(h.MenuTexts(), text => text.StartsWith("Retry Processing"));
                h.Click("bad.tsr");
                // The file is made valid before retrying, so success shows that retry processed it
                // again.
                File.WriteAllText(bad, "ID=B\nEND\n");
                h.MenuClick("Retry Processing");
                Assert.True(File.Exists(Path.Combine(h.Outbox(), "bad.tsr")));

                h.Click("partial.tsr");
                h.MenuClick("Process Selected Files");
                Assert.True(File.Exists(Path.Combine(h.Outbox(), "partial.tsr")));
            }
        }

        /// <summary>
        /// Process Again moves a processed file back to the inbox, drops its info file and shows it
        /// queued.
        /// </summary>
        [Fact]
        public void ProcessAgainMovesProcessedFilesBackToTheInbox()
        {
            using (Harness h = new Harness("Line1"))
            {
                string processed = h.Processed("b.tsr");
                h.Click("b.tsr");
                h.MenuClick("Process Again");
                Assert.True(File.Exists(Path.Combine(h.Inbox(), "b.tsr")));
                Assert.False(File.Exists(Path.ChangeExtension(processed, ".info")));
                Assert.Contains("<Queued> b.tsr", h.Rows());
            }
        }

        /// <summary>
        /// The host performs the move, and the tree updates later, so the outbox row count is
        /// awaited.
        /// </summary>
        [Fact]
        public void MoveToOutboxHandsTheSelectedInboxFilesToTheHost()
        {
            using (Harness h = new Harness("Line1"))
            {
                h.Good("a.tsr");
                h.Rebuild();
                h.Click("a.tsr");
                h.MenuClick("Move to Outbox");
                Assert.True(File.Exists(Path.Combine(h.Outbox(), "a.tsr")));
                Assert.True(Harness.Pump(() => h.Rows().Contains("Outbox (1)")));
            }
        }

        /// <summary>
        /// A processed file is deletable together with its info file; a selection including a
        /// not-ready file has no deletable paths and no delete item; deleting moves the selection
        /// to a neighbour.
        /// </summary>
        [Fact]
        public void DeleteSelectedFilesDeletesDeletablePathsAndSelectsANeighbour()
        {
            using (Harness h = new Harness("Line1"))
            {
                h.Good("a.tsr");
                h.Good("b.tsr");
                string processed = h.Processed("c.tsr");
                Harness.WriteTsr(h.Inbox(), "d.tsr", "");
                h.Rebuild();

                h.Select("c.tsr");
                // Sorting puts the ".info" path before the ".tsr" path, giving a fixed order to
                // compare.
                Assert.Equal(new[] { Path.ChangeExtension(processed, ".info"), processed }, h.Control.AllSelectedDeletablePaths.OrderBy(path => path));
                h.Select("b.tsr", "<Not ready> d.tsr");
                Assert.Null(h.Control.AllSelectedDeletablePaths);
                Assert.DoesNotContain("Delete Selected Files", h.MenuTexts());

                h.Click("b.tsr");
                // The Delete key asks for confirmation, which Answer accepts.
                Dialogs.Answer(() => h.Key(Keys.Delete));
                Assert.False(File.Exists(Path.Combine(h.Inbox(), "b.tsr")));
                // The inbox held a, b and d; with b gone, the selection moves to d, the row that
                // followed it.
                Assert.Equal("<Not ready> d.tsr", h.Text(h.Selected.Single()));

                h.Click("c.tsr");
                Dialogs.Answer(() => h.MenuClick("Delete Selected Files"));
                Assert.False(File.Exists(processed));
                Assert.False(File.Exists(Path.ChangeExtension(processed, ".info")));
            }
        }

        /// <summary>
        /// A new profile gets the next free "Profile N" name, is selected, and gets a folder with
        /// an inbox under the harness folder.
        /// </summary>
        [Fact]
        public void NewProfileIsAddedSelectedAndShown()
        {
            using (Harness h = new Harness("Line1"))
            {
                h.Click("Line1");
                h.MenuClick("New Profile");
                Assert.Equal(new[] { "Line1", "Profile 1" }, h.Collection.Profiles.Select(profile => profile.Name));
                Assert.Equal("Profile 1", h.Text(h.Selected.Single()));
                Assert.True(Directory.Exists(Path.Combine(h.Folder, "Profile 1", "Inbox")));
            }
        }

        /// <summary>
        /// Cancelling the prompt keeps all three profiles; confirming removes the named one and
        /// selects the profile before it, since it was last.
        /// </summary>
        [Fact]
        public void DeleteProfilesAsksThenRemovesThemAndSelectsANeighbour()
        {
            using (Harness h = new Harness("Line1", "Line2", "Line3"))
            {
                h.Click("Line3");
                Dialogs.Answer(() => h.Key(Keys.Delete), DialogResult.Cancel);
                Assert.Equal(3, h.Collection.Profiles.Count);

                List<string> prompts = Dialogs.Answer(() => h.MenuClick("Delete Profile"));
                Assert.Contains("Line3", prompts.Single());
                h.Rebuild();
                Assert.Equal(new[] { "Line1", "Line2" }, h.Collection.Profiles.Select(profile => profile.Name));
                Assert.Equal("Line2", h.Text(h.Selected.Single()));

                // The host removes the last profile and rebuilds before the tree is drawn again.
                h.Collection.Remove(h.Profile(1));
                h.Control.UpdateRootProfileCollection();
                // Without that rebuild the tree would still list the removed profile.
                Assert.DoesNotContain("Line2", h.Rows());
            }
        }

        /// <summary>
        /// Copy and paste adds "Line1 (2)" after the target and selects it; an active profile
        /// cannot be cut; a cut profile pasted again gets the next free suffix.
        /// </summary>
        [Fact]
        public void CopyCutAndPasteProfiles()
        {
            using (Harness h = new Harness("Line1", "Line2"))
            {
                ClearClipboard();
                h.Click("Line1");
                Assert.False(h.Control.CanPaste());
                h.MenuClick("Copy Profile");
                h.Click("Line2");
                Assert.True(h.Control.CanPaste());
                h.MenuClick("Paste Profiles after 'Line2'");
                Assert.Equal(new[] { "Line1", "Line2", "Line1 (2)" }, h.Collection.Profiles.Select(profile => profile.Name));
                Assert.Equal("Line1 (2)", h.Text(h.Selected.Single()));

                h.Profile(0).Active = true;
                h.Click("Line1");
                Assert.False(h.Control.CanCut());
                h.Profile(0).Active = false;
                // Cutting is allowed only once processing has stopped, which can lag behind
                // pausing, so the test waits for it.
                Assert.True(Harness.Pump(() => h.Control.CanCut()));
                h.MenuClick("Cut Profile");
                Assert.Equal(new[] { "Line2", "Line1 (2)" }, h.Collection.Profiles.Select(profile => profile.Name));
                // The paste goes between Line2 and the earlier copy and takes "(3)", because "(2)"
                // is taken.
                h.Control.DoPasteProfile(h);
                Assert.Equal(new[] { "Line2", "Line1 (3)", "Line1 (2)" }, h.Collection.Profiles.Select(profile => profile.Name));
                Assert.Equal("Line1 (3)", h.Text(h.Selected.Single()));
            }
        }

        /// <summary>
        /// Element 20 of a profile row activates it and element 21 pauses it; the status icon
        /// follows, and a profile whose inbox is gone cannot be activated.
        /// </summary>
        [Fact]
        public void ActivateAndPauseFromTheRowButtonsAndTheStatusIconFollows()
        {
            using (Harness h = new Harness("Line1", "Line2"))
            {
                Data line1 = h.Data("Line1");
                Assert.Equal("NI_OfflineProcessingUtility\\profile_paused.ico", ImageKey(line1, Harness.Name, 10));
                // The pause button is disabled while the profile is already paused.
                Assert.False(Enabled(line1, Harness.Name, 21));
                h.Panel.ClickCell(line1, 0, 20, Keys.None, LeftClick);
                Assert.True(h.Profile().Active);
                string file = h.Good("a.tsr");
                // An active profile picks up a new good file on its own, so its arrival in the
                // outbox is awaited.
                Assert.True(Harness.Pump(() => File.Exists(Path.Combine(h.Outbox(), "a.tsr"))));
                h.Rebuild();
                Assert.Equal("NI_OfflineProcessingUtility\\profile_active_waiting.ico", ImageKey(h.Data("Line1"), Harness.Name, 10));

                h.Panel.ClickCell(h.Data("Line1"), 0, 21, Keys.None, LeftClick);
                Assert.True(Harness.Pump(() => !h.Profile().ActiveOrProcessing));
                h.Rebuild();
                Assert.Equal("NI_OfflineProcessingUtility\\profile_paused.ico", ImageKey(h.Data("Line1"), Harness.Name, 10));

                // The second profile's inbox is empty, so a plain delete removes it; activation
                // then fails with one error window.
                Directory.Delete(h.Inbox(1));
                List<string> errors = Dialogs.Answer(() => h.Panel.ClickCell(h.Data("Line2"), 0, 20, Keys.None, LeftClick));
                Assert.Contains("cannot be activated", errors.Single());
                Assert.False(h.Profile(1).Active);
            }
        }

        /// <summary>
        /// Copy Paths puts the selected paths on the clipboard one per line; Copy TSR IDs puts
        /// their IDs, which Good makes equal to the file names; Browse to Folder opens the
        /// selection's folder through the system opener.
        /// </summary>
        [Fact]
        public void BrowseToFolderCopyPathsAndCopyTsrIds()
        {
            using (Harness h = new Harness("Line1"))
            {
                string a = h.Good("a.tsr");
                string b = h.Good("b.tsr");
                h.Rebuild();
                h.Select("a.tsr", "b.tsr");
                h.MenuClick("Copy Paths");
                Assert.Equal(a + Environment.NewLine + b, Clipboard.GetText());
                h.MenuClick("Copy TSR IDs");
                Assert.Equal("a.tsr" + Environment.NewLine + "b.tsr", Clipboard.GetText());

                string bin = Path.Combine(h.Folder, "bin");
                Directory.CreateDirectory(bin);
                File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> \"" + Path.Combine(bin, "opened") + "\"\n");
                System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
                string path = Environment.GetEnvironmentVariable("PATH");
                Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
                try
                {
                    h.MenuClick("Browse to Folder");
                    // The opener runs as a separate process, so the test waits for its output file
                    // and then pumps once more before reading it.
                    Assert.True(Harness.Pump(() => File.Exists(Path.Combine(bin, "opened"))));
                    Harness.Pump();
                    Assert.Equal(new[] { h.Inbox() }, File.ReadAllLines(Path.Combine(bin, "opened")));
                }
                finally
                {
                    // PATH is restored even when an assertion fails, so later tests see the real
                    // opener.
                    Environment.SetEnvironmentVariable("PATH", path);
                }
            }
        }

        /// <summary>
        /// Simulates a drag from the current selection onto the row whose text contains target, and
        /// returns the effect the panel chose; a foreign payload stands in for data from another
        /// program.
        /// </summary>
        private static DragDropEffects Drop(Harness h, string target, object payload = null)
        {
            // The drag data is built as the control's private nested type, filled with the
            // selected rows, and set as the current drag so the panel treats it as its own.
            Type type = typeof(ProfilesControl).GetNestedType("DragDropData", BindingFlags.NonPublic);
            object data = Activator.CreateInstance(type);
            foreach (int row in h.Selected)
            {
                type.GetMethod("AddData").Invoke(data, new object[] { h.Panel.GetRowData(row) });
            }
            typeof(ProfilesControl).GetProperty("CurrentDragDropData", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(h.Control, data);
            int targetRow = h.Row(target);
            // Scans pixel rows from the top for the first one inside the target row; the panel
            // reads drag positions in screen coordinates, hence the conversion.
            int y = Enumerable.Range(0, h.Panel.Height).First(candidate => h.Panel.GetRowFromPoint(new Point(40, candidate)) == targetRow);
            Point screen = h.Panel.PointToScreen(new Point(40, y));
            DragEventArgs args = new DragEventArgs(new DataObject(payload ?? data), 0, screen.X, screen.Y, DragDropEffects.Move, DragDropEffects.None);
            Harness.Invoke(h.Panel, "OnDragOver", args);
            // The drop is only raised when drag-over accepted it, as a real drag would.
            if (args.Effect != DragDropEffects.None)
            {
                Harness.Invoke(h.Panel, "OnDragDrop", args);
                Harness.Pump();
            }
            return args.Effect;
        }

        /// <summary>
        /// Drops that would not change anything are refused, foreign data is refused, files move
        /// between inboxes and outboxes, and a move into an outbox that already holds the name
        /// fails with an error window.
        /// </summary>
        [Fact]
        public void DragFilesBetweenInboxesAndOutboxesRefusingDropsThatDoNothing()
        {
            using (Harness h = new Harness("Line1", "Line2"))
            {
                h.Good("a.tsr");
                string processed = h.Processed("b.tsr");
                h.Rebuild();

                h.Select("a.tsr");
                Assert.Equal(DragDropEffects.None, Drop(h, "Inbox (1)"));
                h.Select("b.tsr");
                Assert.Equal(DragDropEffects.None, Drop(h, "Outbox (1)"));
                // Dropping the processed b.tsr on the second profile's inbox moves it there and
                // leaves its info file behind in no outbox.
                Assert.Equal(DragDropEffects.All, Drop(h, "Inbox (0)"));
                Assert.True(File.Exists(Path.Combine(h.Inbox(1), "b.tsr")));
                Assert.False(File.Exists(Path.ChangeExtension(processed, ".info")));

                h.Select("a.tsr");
                Assert.Equal(DragDropEffects.None, Drop(h, "Outbox (0)", "text dragged from another program"));
                Assert.Equal(DragDropEffects.All, Drop(h, "Outbox (0)"));
                Assert.True(File.Exists(Path.Combine(h.Outbox(), "a.tsr")));

                // After the earlier moves, b.tsr sits queued in the second inbox; a same-named
                // file put into the first outbox makes the move back fail.
                File.WriteAllText(Path.Combine(h.Outbox(), "b.tsr"), "ID=taken\nEND\n");
                h.Rebuild();
                h.Select("<Queued> b.tsr");
                List<string> errors = Dialogs.Answer(() => Drop(h, "Outbox (2)"));
                Assert.Contains("could not be moved to the outbox", errors.Single());
            }
        }

        /// <summary>
        /// Double-clicking a report asks the host to show it, which the example logs; once the
        /// report file is gone its view button is disabled and a double click logs nothing more.
        /// </summary>
        [Fact]
        public void ShowReportFromADoubleClickOrTheViewButton()
        {
            using (Harness h = new Harness("Line1"))
            {
                h.Processed("b.tsr");
                string report = Path.Combine(h.Outbox(), "b_Report.txt");
                h.Click("b_Report.txt");
                Harness.Invoke(h.Panel, "OnDoubleClick", EventArgs.Empty);
                Harness.Pump();
                Assert.Contains("Show report: " + report, h.LogMessages());

                File.Delete(report);
                Assert.False(Enabled(h.Data("b_Report.txt"), Harness.Name, 20));
                Harness.Invoke(h.Panel, "OnDoubleClick", EventArgs.Empty);
                Harness.Pump();
                Assert.Single(h.LogMessages(), message => message.StartsWith("Show report"));
            }
        }

        /// <summary>
        /// Two clicks on a selected profile start in-place editing; a duplicate or empty name is
        /// refused with a message and keeps the old name, and a valid one renames and ends editing.
        /// </summary>
        [Fact]
        public void RenameAProfileInPlaceRefusingEmptyAndDuplicateNames()
        {
            using (Harness h = new Harness("Line1", "Line2"))
            {
                h.Click("Line1");
                h.Click("Line1");
                Assert.True(h.Control.IsEditing);
                h.Panel.EditorControl.Text = "Line2";
                List<string> errors = Dialogs.Answer(() => h.Control.StopEditing());
                Assert.Contains("already exists", errors.Single());
                Assert.Equal("Line1", h.Profile().Name);

                h.Click("Line1");
                h.Click("Line1");
                h.Panel.EditorControl.Text = "";
                errors = Dialogs.Answer(() => h.Control.StopEditing());
                Assert.Contains("cannot be empty", errors.Single());

                h.Click("Line1");
                h.Click("Line1");
                h.Panel.EditorControl.Text = "Station A";
                h.Control.StopEditing();
                Assert.Equal("Station A", h.Profile().Name);
                Assert.False(h.Control.IsEditing);
            }
        }

        /// <summary>
        /// Two clicks on the configuration set value open a drop-down of the engine's sets; picking
        /// the third warns and applies it, the two buttons raise events the host logs, and an
        /// active profile cannot be edited.
        /// </summary>
        [Fact]
        public void ChooseAConfigurationSetAndRaiseTheNewAndEditEvents()
        {
            using (Harness h = new Harness("Line1"))
            {
                h.Click("Configuration Set", Keys.None, 1);
                h.Click("Configuration Set", Keys.None, 1);
                ComboBox combo = (ComboBox)h.Panel.EditorControl;
                Assert.Equal(new[] { "Default", "Production Reports", "Offline Results Archive" }, combo.Items.Cast<ValuePair>().Select(pair => pair.Text));
                List<string> warnings = Dialogs.Answer(() => h.Panel.CommitChoice((ValuePair)combo.Items[2]));
                Assert.Contains("offline results configuration", warnings.Single());
                Assert.Equal("Offline Results Archive", h.Profile().ResultProcessingConfigurationSet.Name);

                h.Click("Configuration Set", Keys.None, 1, 20);
                h.Click("Configuration Set", Keys.None, 1, 21);
                Assert.Contains("New configuration set for 'Line1', from: Offline Results Archive", h.LogMessages());
                Assert.Contains("Edit configuration set 'Offline Results Archive' of 'Line1'", h.LogMessages());

                h.Profile().Active = true;
                Assert.False(Enabled(h.Data("Configuration Set"), Harness.Value, 40));
                h.Click("Configuration Set", Keys.None, 1);
                h.Click("Configuration Set", Keys.None, 1);
                // With the profile active, the clicks open no editor at all.
                Assert.Null(h.Panel.EditorControl);
                h.Profile().Active = false;
            }
        }

        /// <summary>
        /// The inbox browse button opens a folder dialog whose choice becomes the new inbox and
        /// rebuilds the tree; with the profile active, the outbox button is disabled and a forced
        /// button-down still refuses with an error.
        /// </summary>
        [Fact]
        public void ChangeTheInboxAndOutboxFoldersWithTheBrowseButtons()
        {
            using (Harness h = new Harness("Line1"))
            {
                string inbox = Path.Combine(h.Folder, "new inbox");
                Directory.CreateDirectory(inbox);
                Data root = h.Panel.RootObject;
                Dialogs.Answer(() => h.Click("Inbox", Keys.None, 1, 20), DialogResult.OK,
                    form => ((FolderBrowserDialog)form.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).SelectedPath = inbox);
                Assert.Equal(inbox, h.Profile().InboxDirectory);
                Assert.True(Harness.Pump(() => h.Panel.RootObject != root));

                h.Profile().Active = true;
                Assert.False(Enabled(h.Data("Outbox"), Harness.Value, 20));
                List<string> errors = Dialogs.Answer(() => h.Panel.GetRowData(h.Row("Outbox")).InputWindowEvent(new TIWEvent { Event = EventType.ButtonDown, EventData = LeftClick, ControlID = (ElementId)20, columnId = Harness.Value }),
                    DialogResult.OK, form => { });
                // The last window is checked because the action can open more than one.
                Assert.Contains("cannot be changed while it is active", errors.Last());
                h.Profile().Active = false;
            }
        }

        /// <summary>
        /// The remove button is disabled with no callbacks file; choosing a sequence file shows its
        /// name and no icon, removing clears it, and a missing file shows the invalid icon with a
        /// load error in the tooltip.
        /// </summary>
        [Fact]
        public void CallbacksFileIsChosenRemovedAndShownInvalidWithItsLoadError()
        {
            using (Harness h = new Harness("Line1"))
            {
                string sequence = Path.Combine(h.Folder, "callbacks.seq");
                File.WriteAllText(sequence, "sequence");
                Assert.False(Enabled(h.Data("Callbacks File"), Harness.Value, 21));
                Dialogs.ChooseFiles(() => h.Click("Callbacks File", Keys.None, 1, 20), sequence);
                Assert.Equal(sequence, h.Profile().CallbacksFile.Path);
                Data callbacks = h.Data("Callbacks File");
                Assert.Equal("callbacks.seq", Harness.Text(callbacks, Harness.Value));
                Assert.Null(ImageKey(callbacks, Harness.Value, 10));

                h.Click("Callbacks File", Keys.None, 1, 21);
                Assert.False(h.Profile().CallbacksFile.IsSet);

                h.Profile().CallbacksFile = new CallbacksFile(h.Profile().Engine, Path.Combine(h.Folder, "missing.seq"));
                h.Rebuild();
                callbacks = h.Data("Callbacks File");
                Assert.Equal("NI_OfflineProcessingUtility\\callbacks_invalid.ico", ImageKey(callbacks, Harness.Value, 10));
                Assert.Contains("could not be loaded", Harness.Text(callbacks, Harness.Value, 40, ValueContext.Tooltip));
                Assert.Contains("missing.seq", Harness.Text(callbacks, Harness.Value, 40, ValueContext.Tooltip));
            }
        }

        /// <summary>
        /// Tooltips of a missing-data file, a processed file, a missing report and two buttons, and
        /// the panel's own tooltip lookup at a point in the file's row.
        /// </summary>
        [Fact]
        public void TooltipsShowStateIdMissingReportsAndButtons()
        {
            using (Harness h = new Harness("Line1"))
            {
                Harness.WriteTsr(h.Inbox(), "partial.tsr", "ID=UUT-7\nStep 1 Passed\n");
                h.Rebuild();
                // Processing without forcing leaves the incomplete file in the inbox marked as
                // missing data.
                h.Profile().Process(h.Profile().UnprocessedFiles[0], false);
                h.Processed("b.tsr");
                File.Delete(Path.Combine(h.Outbox(), "b_Report.txt"));
                h.Rebuild();

                string file = Harness.Text(h.Data("partial.tsr"), Harness.Name, 40, ValueContext.Tooltip);
                Assert.Contains("<Data missing> partial.tsr", file);
                Assert.Contains("TSR ID: UUT-7", file);
                Assert.Contains("is missing data", file);
                // Good writes the file name as its ID, so the processed b.tsr shows "TSR ID:
                // b.tsr".
                Assert.Contains("TSR ID: b.tsr", Harness.Text(h.Data("b.tsr"), Harness.Name, 40, ValueContext.Tooltip));
                Assert.Contains("is missing", Harness.Text(h.Data("b_Report.txt"), Harness.Name, 40, ValueContext.Tooltip));
                Assert.Equal("NI_OfflineProcessingUtility\\missing_report.ico", ImageKey(h.Data("b_Report.txt"), Harness.Name, 10));
                Assert.Equal("Activate the profile", Harness.Text(h.Data("Line1"), Harness.Name, 20, ValueContext.Tooltip));
                Assert.Equal("Browse...", Harness.Text(h.Data("Inbox"), Harness.Value, 20, ValueContext.Tooltip));

                int row = h.Row("partial.tsr");
                // Scans down at x 120 for a pixel inside the file's row, then asks the panel for
                // the tooltip there, which must match the cell's tooltip text.
                int y = Enumerable.Range(0, h.Panel.Height).First(candidate => h.Panel.GetRowFromPoint(new Point(120, candidate)) == row);
                Assert.Equal(file, h.Panel.ToolTipAt(new Point(120, y)));
            }
        }

        /// <summary>
        /// SelectFile can be limited to one profile or search all, with an optional mapping applied
        /// to each path before the test; SelectReport matches a report path regardless of case;
        /// both expand the parents of what they select.
        /// </summary>
        [Fact]
        public void SelectFileAndSelectReportExpandTheirParents()
        {
            using (Harness h = new Harness("Line1", "Line2"))
            {
                h.Good("a.tsr", 1);
                h.Processed("b.tsr", 1);
                h.Rebuild();
                // The file is in the second profile, so a search limited to the first finds
                // nothing.
                Assert.False(h.Control.SelectFile("Line1", path => path.EndsWith("a.tsr")));
                // The mapping upper-cases each file name, so "A.TSR" matches a.tsr.
                Assert.True(h.Control.SelectFile(null, path => path == "A.TSR", path => Path.GetFileName(path).ToUpperInvariant()));
                Assert.Equal("<Queued> a.tsr", h.Text(h.Selected.Single()));
                Assert.True(h.Control.SelectReport(Path.Combine(h.Outbox(1), "B_REPORT.TXT")));
                Assert.Equal("b_Report.txt", h.Text(h.Selected.Single()));
                Assert.True(h.Panel.GetRowData(h.Selected.Single()).GetParentData().IsExpanded());
            }
        }

        /// <summary>
        /// Expansion state read from the control and written back restores both what was expanded
        /// and what was collapsed; one profile name holds a dot, and its rows must still be
        /// restored.
        /// </summary>
        [Fact]
        public void ExpandedStateIsSavedAndRestored()
        {
            using (Harness h = new Harness("Line.1", "Line2"))
            {
                h.Processed("b.tsr");
                h.Rebuild();
                h.Data("b.tsr").Expand();
                h.Data("Line2").Collapse();
                var state = h.Control.ReadExpandedStatePropertyObject();

                h.Data("Outbox").Collapse();
                h.Data("Line.1").Collapse();
                h.Control.WriteExpandedStatePropertyObject(state);
                Assert.Contains("b_Report.txt", h.Rows());
                Assert.False(h.Data("Line2").IsExpanded());
            }
        }

        /// <summary>
        /// Selection stays on one tree level, Shift extends it among siblings, and Ctrl+A selects
        /// the siblings of the selected row, or nothing when nothing is selected.
        /// </summary>
        [Fact]
        public void MultiSelectionKeepsToOneLevelAndSelectAllSelectsSiblings()
        {
            using (Harness h = new Harness("Line1", "Line2"))
            {
                h.Good("a.tsr");
                h.Good("b.tsr");
                h.Rebuild();
                h.Key(Keys.Control | Keys.A);
                Assert.Empty(h.Selected);
                h.Select("Line1", "Inbox (2)");
                // Adding the inbox to a selected profile drops the profile, since the two are on
                // different levels.
                Assert.Equal(new[] { "Inbox (2)" }, h.Selected.Select(row => h.Text(row)));
                h.Click("Outbox", Keys.Shift);
                Assert.Equal(new[] { "Inbox (2)", "Outbox (0)" }, h.Selected.Select(row => h.Text(row)));

                h.Click("a.tsr");
                h.Key(Keys.Control | Keys.A);
                Assert.Equal(new[] { "<Queued> a.tsr", "<Queued> b.tsr" }, h.Selected.Select(row => h.Text(row)));
                h.Click("Line2");
                h.Key(Keys.Control | Keys.A);
                Assert.Equal(new[] { "Line1", "Line2" }, h.Selected.Select(row => h.Text(row)));
            }
        }

        /// <summary>
        /// Left collapses, Right expands one level and the multiply key expands everything below; a
        /// file's reports are loaded from its info file when it is expanded.
        /// </summary>
        [Fact]
        public void ExpandCollapseLoadReportsAndExpandAll()
        {
            using (Harness h = new Harness("Line1"))
            {
                h.Processed("b.tsr");
                h.Processed("c.tsr");
                h.Rebuild();
                h.Click("Line1");
                h.Key(Keys.Left);
                Assert.Equal(new[] { "Line1" }, h.Rows());
                h.Key(Keys.Right);
                // The profile row and its four children: configuration set, inbox, outbox and
                // callbacks file.
                Assert.Equal(5, h.RowCount);
                h.Key(Keys.Multiply);
                Assert.Contains("b_Report.txt", h.Rows());
                Assert.Contains("c_Report.txt", h.Rows());

                h.Data("b.tsr").Collapse();
                // The info file lists two report names, one per line, written before the results
                // file so both exist when the outbox is read.
                File.WriteAllText(Path.Combine(h.Outbox(), "d.info"), "first.txt\nsecond.txt\n");
                File.WriteAllText(Path.Combine(h.Outbox(), "d.tsr"), "ID=d\nEND\n");
                // The outbox is read asynchronously, so the test waits for the third processed
                // file.
                Assert.True(Harness.Pump(() => h.Profile().ProcessedFiles.Count == 3));
                h.Rebuild();
                h.Click("d.tsr");
                h.Key(Keys.Right);
                Assert.Contains("first.txt", h.Rows());
                Assert.Contains("second.txt", h.Rows());
                // b.tsr was collapsed before, and expanding d.tsr must leave it collapsed.
                Assert.DoesNotContain("b_Report.txt", h.Rows());
            }
        }

        /// <summary>
        /// Selection queries a host relies on: paths and raw result paths for files, null typed
        /// lists for a mixed selection, the selected profile or profiles, a box's folder as its
        /// path, and no path for the callbacks row.
        /// </summary>
        [Fact]
        public void QueriesForTheHost()
        {
            using (Harness h = new Harness("Line1", "Line2"))
            {
                string a = h.Good("a.tsr");
                string processed = h.Processed("b.tsr");
                h.Rebuild();
                h.Select("a.tsr", "b.tsr");
                Assert.Equal(new[] { a, processed }, h.Control.SelectedPaths);
                Assert.Equal(new[] { a, processed }, h.Control.SelectedRawResultsFilePaths);
                // a.tsr is unprocessed and b.tsr processed, so neither typed list fits the whole
                // selection and both are null.
                Assert.Null(h.Control.SelectedProcessedFiles);
                Assert.Null(h.Control.SelectedUnprocessedFiles);
                Assert.Same(h.Profile(), h.Control.SelectedProfile);

                h.Select("Line1", "Line2");
                Assert.Null(h.Control.SelectedProfile);
                Assert.Equal(2, h.Control.SelectedProfiles.Count);
                Assert.Null(h.Control.SelectedPaths);
                Assert.True(h.Control.CanCopy());
                h.Click("Inbox (1)");
                Assert.Equal(new[] { h.Inbox() }, h.Control.SelectedPaths);
                Assert.Null(h.Control.SelectedRawResultsFilePaths);
                h.Click("Callbacks File");
                Assert.Null(h.Control.SelectedPaths);
            }
        }
    }
}
