/*
 * Shows result-processing profiles as a two-column tree in a property panel. Each profile row
 * holds a configuration set row, an inbox of unprocessed result files, an outbox of processed
 * files with their report files, and a callbacks file row. Nested Data classes supply each row's
 * text, icons, editors and children on demand. The control turns the current selection into lists
 * of profiles, files and paths, and those lists drive the context menu, the Delete key and
 * drag-and-drop. Changes to the profile set are raised as events through EventsHelper for the host
 * to carry out, while file moves and processing are done directly. InitializeControl must run once
 * with an engine before anything else. Tree refreshes go through UpdateRootProfileCollection,
 * which waits on a one-second timer while a cell is being edited or the root is locked. Expand
 * state can be saved to, and restored from, an engine PropertyObject keyed by escaped row names.
 */
using ResultProcessingToolData;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using DragonNet;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.TSDotNetControls;
using NationalInstruments.TestStand.TSUtils;
using NationalInstruments.TestStand.Utility;
using System.IO;
using System.Text;
using System.Linq;

namespace ResultProcessingTool
{
    /// <summary>
    /// Hosts one WndPropertyPanel that fills the control, plus a context menu whose items are
    /// shown, hidden and relabelled on every right-click. The nested Data subclasses form the tree:
    /// a ProfileCollectionData root, one ProfileData per profile with four fixed children, and
    /// file, report and placeholder rows below those. Each row keeps a reference back to this
    /// control so it can reach Utils, Engine and the event helper.
    /// </summary>
    public class ProfilesControl : UserControl
    {
        /// <summary>
        /// Container that owns the refresh timer, so disposing the control also disposes the timer.
        /// </summary>
        private IContainer components;
        
        /// <summary>
        /// The tree grid. Every row is one of the nested Data classes below, and the selection
        /// properties look rows up by row number through SafeGetRowData.
        /// </summary>
        private WndPropertyPanel mProfilesPanel;
        /// <summary>
        /// Template menu. CustomizeContextMenu sets visibility and texts on these original items,
        /// then the items are cloned for each display, so state must be set here and not on the
        /// clones.
        /// </summary>
        private ContextMenu mContextMenu;
        private MenuItem mnuItemProcessFiles;
        private MenuItem mnuItemClearInbox;
        private MenuItem mnuItemClearOutbox;
        private MenuItem mnuItemProcessSelectedFiles;
        private MenuItem mnuItemProcessAgain;
        private MenuItem mnuItemMoveToOutbox;
        private MenuItem mnuItemDeleteSelectedFiles;
        private MenuItem mnuItemNewProfile;
        private MenuItem mnuItemDeleteProfile;
        private MenuItem mnuItemBrowseToFolder;
        private MenuItem mnuItemCopyPaths;
        private MenuItem mnuItemRetryProcessing;
        private MenuItem mnuItemSeparator1;
        private MenuItem mnuItemSeparator2;
        private MenuItem mnuItemSeparator3;
        /// <summary>
        /// Retries a deferred tree refresh once per second, using the interval set in
        /// InitializeComponent. It is enabled only while a refresh is waiting in
        /// ProfileCollectionForPendingUpdate.
        /// </summary>
        private System.Windows.Forms.Timer tmrUpdatePendingProfileCollection;
        private MenuItem mnuItemCopyTSRIDs;
        private MenuItem mnuItemActivatePause;
        private MenuItem mnuItemCopyProfile;
        private MenuItem mnuItemCutProfile;
        private MenuItem mnuItemPasteProfile;

        /// <summary>
        /// The collection last handed to SetRootProfileCollection. It is null until the first
        /// refresh, and the parameterless UpdateRootProfileCollection shows it again.
        /// </summary>
        public ProfileCollection RootProfileCollection { get; private set; }
        /// <summary>
        /// Set once by InitializeControl. It is used to build PropertyObjects for the expand state,
        /// to look up result file IDs and to create callbacks files.
        /// </summary>
        public Engine Engine { get; private set; }

        /// <summary>
        /// Translation, dialog and file helpers built from the engine. It is null before
        /// InitializeControl, so nothing that translates text or shows a dialog may run earlier.
        /// </summary>
        private OfflineProcessingUtilities Utils { get; set; }
        private Logger Logger { get; set; }
        /// <summary>
        /// Set at the end of InitializeControl. Resize handling and the SelectFile and SelectReport
        /// searches check it; before set-up the searches return false.
        /// </summary>
        private bool Initialized { get; set; }
        /// <summary>
        /// Keys inside each saved expand-state node: a boolean under "expanded" and a container of
        /// child nodes under "children". The lookup path built in
        /// SetExpandedStatePropertyObjectImpl joins them with a dot.
        /// </summary>
        private const string EXPANDED_LOOKUP_STRING = "expanded";
        private const string CHILDREN_LOOKUP_STRING = "children";
        /// <summary>
        /// Fixed width of the Name column in pixels. At set-up the Value column takes the rest of
        /// the panel's width.
        /// </summary>
        private const int NAME_COLUMN_WIDTH = 170;
        /// <summary>
        /// Payload of the drag started by the last ItemDrag. DragDrop moves the files listed here
        /// instead of reading the data object passed with the drop.
        /// </summary>
        internal DragDropData CurrentDragDropData { get; set; }

        private const int FILE_COUNT_STEP = 10;

        /// <summary>
        /// Holds the subscribers of every public event. Nested row classes reach it through Parent
        /// to raise the configuration-dialog and report events.
        /// </summary>
        private EventsHelper mEventsHelper = new EventsHelper();

        /// <summary>
        /// Builds the designer controls only. The panel has no columns, handlers or engine until
        /// InitializeControl runs.
        /// </summary>
        public ProfilesControl()
        {
            InitializeComponent();
            RootProfileCollection = null;
        }

        /// <summary>
        /// Runs once per second while a refresh is waiting. When editing or the lock still blocks,
        /// it does nothing and the timer keeps running. Otherwise it switches the timer off,
        /// applies the stored collection and clears the slot, so no stale collection is applied
        /// later.
        /// </summary>
        private void tmrUpdatePendingProfileCollection_Tick(object sender, EventArgs e)
        {
            if (!mProfilesPanel.FocusedInputWindowIsEditing && !LockUpdatingProfileRoot)
            {
                tmrUpdatePendingProfileCollection.Enabled = false;
                UpdateRootProfileCollection(ProfileCollectionForPendingUpdate);
                ProfileCollectionForPendingUpdate = null;
            }
        }

        /// <summary>
        /// While true, refresh requests wait for the timer. ProfileData.SetStringValue sets it only
        /// for as long as its error message box is open.
        /// </summary>
        private bool LockUpdatingProfileRoot { get; set; }
        /// <summary>
        /// Newest collection waiting for a deferred refresh. A later blocked request overwrites an
        /// earlier one, so only the last collection is applied.
        /// </summary>
        private ProfileCollection ProfileCollectionForPendingUpdate { get; set; }

        /// <summary>
        /// Must be called once before the control is used, and throws ArgumentNullException for a
        /// null engine. Utils is created before the columns because their titles are translated
        /// through it. With the designer size of 422 pixels, the Value column starts out 422 - 170
        /// = 252 pixels wide.
        /// </summary>
        public void InitializeControl(Engine engine)
        {
            if (engine == null)
            {
                throw new ArgumentNullException("engine");
            }

            Engine = engine;
            Utils = new OfflineProcessingUtilities(Engine);
            Logger = Logger.GetInstance();

            Localizer localizer = new Localizer(engine);
            // Replaces the menu's key texts using the given category. CustomizeContextMenu later
            // overwrites most of these texts on each right-click.
            localizer.LocalizeMenu(this.mContextMenu, "RESULTS_SERIALIZER");

            mProfilesPanel.GridLines = true;
            mProfilesPanel.MultiSelect = true;
            // Drops are handled in mProfilesPanel_DragDrop. Whether a row accepts a drag is
            // decided by that row's QueryDragEffect override, which calls back into this control.
            this.mProfilesPanel.AllowDrop = true;
            this.mProfilesPanel.DragDrop += new DragEventHandler(mProfilesPanel_DragDrop);
            this.mProfilesPanel.ItemDrag += new ItemDragEventHandler(mProfilesPanel_ItemDrag);

            mProfilesPanel.PrepareContextMenu += new PrepareContextMenuEventHandler(mProfilesPanel_PrepareContextMenu);
            mProfilesPanel.DoubleClick += new EventHandler(mProfilesPanel_DoubleClick);
            mProfilesPanel.KeyDown += new KeyEventHandler(mProfilesPanel_KeyDown);
            mProfilesPanel.KeyUp += new KeyEventHandler(mProfilesPanel_KeyUp);
            mProfilesPanel.ExpandStateChanged += new ExpandStateChangeEventHandler(mProfilesPanel_ExpandStateChanged);
            mProfilesPanel.ExpandStateChanging += new ExpandStateChangeEventHandler(mProfilesPanel_ExpandStateChanging);
            mProfilesPanel.SelectedRowChanging += new SelectionChangeEventHandler(mProfilesPanel_SelectedRowChanging);

            mProfilesPanel.UseNewDataImplementation = true;
            mProfilesPanel.AutomaticStateHandling = true;

            // ColumnId values tag the Name and Value columns, and every row class branches on
            // these ids to choose text, icons and editors.
            mProfilesPanel.Columns.Add(Utils.Translate("NAME"), NAME_COLUMN_WIDTH, true, (int)ColumnId.Name);
            mProfilesPanel.Columns.Add(Utils.Translate("VALUE"),
                mProfilesPanel.Size.Width - NAME_COLUMN_WIDTH, true, (int)ColumnId.Value);

            // Loads the shared image list that the row classes index by key. Dispose releases it.
            TSImages.Initialize(Engine);

            Initialized = true;
        }

        /// <summary>
        /// Keeps a multi-row selection on one tree level. Select-all is redirected to DoSelectAll.
        /// When a selection is extended with Ctrl or Shift, every highlighted row whose Depth
        /// differs from the row just changed is dropped. For example, with a profile (depth 1)
        /// selected, Ctrl-clicking an inbox file (depth 3) un-highlights the profile. A single
        /// selection passes through untouched.
        /// </summary>
        private void mProfilesPanel_SelectedRowChanging(object sender, SelectionChangedEventArgs e)
        {
            if (SelectedRows.MultipleRowsSelected)
            {
                if (e.ChangeContext == SelectionChangeContext.SelectAll)
                {
                    DoSelectAll();
                }
                else if ((e.ModifierKeys == Keys.Control) || (e.ModifierKeys == Keys.Shift))
                {
                    ProfileControlData lastRowSelected = mProfilesPanel.GetRowData(e.LastRowChanged) as ProfileControlData;
                    // Iterates over a clone because SetRowHilite changes the live selection
                    // collection inside the loop.
                    foreach (int row in SelectedRows.Clone())
                    {
                        ProfileControlData data = mProfilesPanel.GetRowData(row) as ProfileControlData;
                        // Rows whose data isn't a ProfileControlData come back as null and stay
                        // highlighted.
                        if (data != null && data.Depth != lastRowSelected.Depth)
                        {
                            SelectedRows.SetRowHilite(data.GetRow(), false, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the selection with every sibling of the focused row, so select-all never spans
        /// tree levels. If the focused row has no data, nothing changes. AutoUpdate holds back
        /// repainting until the block ends.
        /// </summary>
        private void DoSelectAll()
        {
            Data lastRowSelected = mProfilesPanel.GetRowData(mProfilesPanel.FocusCellRow);
            if (lastRowSelected != null)
            {
                using (new WndPropertyPanel.AutoUpdate(mProfilesPanel))
                {
                    SelectedRows.Clear();

                    // Siblings are read through the parent. When a profile row has focus, the
                    // parent is the root collection, so select-all highlights every profile.
                    Data parentData = lastRowSelected.GetParentData();

                    //Only 1 child therefore only select that one child.
                    if (parentData.GetNumChildren() == 1)
                    {
                        SelectedRows.SetRowHilite(lastRowSelected.GetRow(), true, false);
                        return;
                    }

                    // For example, focusing the second of three files in an outbox highlights all
                    // three file rows and no folder or profile rows.
                    for (int i = 0; i < parentData.GetNumChildren(); i++)
                    {
                        Data childData = parentData.GetChild(i);
                        SelectedRows.SetRowHilite(childData.GetRow(), true, false);
                    }
                }
            }
        }

        private void mProfilesPanel_ExpandStateChanging(object sender, ExpandStateChangeEventArgs e)
        {
            //Must initialize files here because ReportLocations is being used to determine the expansion state.
            //Initializing here will preserve the state of the file regardless of file being on the same machine or from another
            ProcessedFileData processedFile = e.RowData as ProcessedFileData;
            if (processedFile != null)
            {
                processedFile.InitializeReportLocations();
            }
        }

        private void mProfilesPanel_KeyDown(object sender, KeyEventArgs e)
        {
            //Have to handle the delete key here or else Delete won't trip KeyUp.
            if (e.KeyCode == Keys.Delete && e.Modifiers == Keys.None)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Profiles are deleted, with a confirmation prompt, only when every selected row is a
        /// profile row. Otherwise the key deletes files, and only when every selected row is
        /// deletable and at least one of their paths exists on disk. A selection that meets neither
        /// rule does nothing.
        /// </summary>
        private void mProfilesPanel_KeyUp(object sender, KeyEventArgs e)
        {
            //Support the delete key.
            if (e.KeyCode == Keys.Delete && e.Modifiers == Keys.None)
            {
                if (OnlyProfileRowsSelected)
                {
                    DoDeleteProfiles(sender, true);
                }
                else if (AllSelectedDeletablePaths != null)
                {
                    DoDeleteFiles(sender);
                }
            }
        }

        /// <summary>
        /// Copy needs no open cell editor and at least one profile reachable from the selection. A
        /// selected folder, file or report row counts through its owning profile.
        /// </summary>
        public bool CanCopy()
        {
            return !IsEditing && SelectedProfiles.Count > 0;
        }

        /// <summary>
        /// Cut also requires every selected profile to be neither active nor processing, because
        /// cutting deletes the profile. An empty selection still gives false through the count
        /// check, even though All returns true for an empty list.
        /// </summary>
        public bool CanCut()
        {
            List<DeserializationProfile> selectedProfiles = SelectedProfiles;
            bool profilesNotActiveOrProcessing = selectedProfiles.All(profile => !profile.ActiveOrProcessing);
            return !IsEditing && selectedProfiles.Count > 0 && profilesNotActiveOrProcessing;
        }

        /// <summary>
        /// Paste is offered only when the clipboard holds data in the "Profile Binary" format that
        /// the copy handler is expected to place there. An empty clipboard can give no data object.
        /// </summary>
        public bool CanPaste()
        {
            System.Windows.Forms.IDataObject data = System.Windows.Forms.Clipboard.GetDataObject();
            string format = DataFormats.GetFormat("Profile Binary").Name;
            return !IsEditing && data != null && data.GetDataPresent(format);
        }

        /// <summary>
        /// True while the focused in-place editor is open. Copy, cut and paste are blocked then,
        /// and tree refreshes are deferred.
        /// </summary>
        public bool IsEditing
        {
            get { return mProfilesPanel.FocusedInputWindowIsEditing; }
        }

        /// <summary>
        /// Ends any in-place edit. DoNewProfile calls it before a row is added.
        /// </summary>
        public void StopEditing()
        {
            mProfilesPanel.StopEditing();
        }

        /// <summary>
        /// Refits the Value column after rows expand or collapse, so it keeps filling the width
        /// left over by the Name column.
        /// </summary>
        private void mProfilesPanel_ExpandStateChanged(object sender, ExpandStateChangeEventArgs e)
        {
            mProfilesPanel.ResizeColumnsToFillControl((int)ColumnId.Value);
        }

        /// <summary>
        /// Double-click opens a report only when the selection resolves to exactly one distinct
        /// report path. FireShowReport also skips files that no longer exist on disk.
        /// </summary>
        private void mProfilesPanel_DoubleClick(object sender, EventArgs e)
        {
            if (SelectedReport != null)
            {
                mEventsHelper.FireShowReport(this.Parent, SelectedReport);
            }
        }

        /// <summary>
        /// Visibility and texts are set on the original items first, so every clone made below
        /// carries this click's state.
        /// </summary>
        private void mProfilesPanel_PrepareContextMenu(object sender, PrepareContextMenuEventArgs e)
        {
            CustomizeContextMenu();

            //We must make a copy of the context menu otherwise TIW won't export the contextmenu and it won't appear.
            ContextMenu copyMenu = new ContextMenu();
            foreach (MenuItem item in mContextMenu.MenuItems)
            {
                copyMenu.MenuItems.Add(item.CloneMenu());
            }
            e.ContextMenu = copyMenu;
        }

        /// <summary>
        /// Feeds the separator logic: a group of items counts as shown if any of its items is
        /// visible.
        /// </summary>
        private bool AnyMenuItemsVisible(params MenuItem[] menuItems)
        {
            return menuItems.Any(menuItem => menuItem.Visible);
        }

        /// <summary>
        /// Recomputes every item's visibility and text from the current selection. Each selection
        /// list is null unless every selected row qualifies; for example, one inbox file plus one
        /// outbox file hides both Process Selected Files and Process Again. The items fall into
        /// four groups, and a separator appears only between a shown group and a shown group after
        /// it.
        /// </summary>
        private void CustomizeContextMenu()
        {
            // SelectedProfile is non-null only when the selection maps to exactly one distinct
            // profile, such as two files of the same profile.
            DeserializationProfile firstProfile = SelectedProfile;
            List<DeserializationProfile> selectedProfiles = SelectedProfiles;
            List<UnprocessedFile> unprocessedFiles = SelectedUnprocessedFiles;
            List<ProcessedFile> processedFiles = SelectedProcessedFiles;
            List<string> paths = SelectedPaths;
            List<string> deletablePaths = AllSelectedDeletablePaths;
            List<string> rawResultsFilePaths = SelectedRawResultsFilePaths;

            bool anyFilesWithError = false;
            if (unprocessedFiles != null)
            {
                // Becomes true only when every selected unprocessed file has an error. Retry
                // Processing is shown on that basis.
                anyFilesWithError = unprocessedFiles.All(selectedFile => selectedFile.HasError);
            }

            //Profiles Panel specific operations.
            mnuItemProcessFiles.Visible = firstProfile != null;
            // Clear Inbox and Clear Outbox need one selected profile with at least one file in
            // that box.
            mnuItemClearInbox.Visible = firstProfile != null && firstProfile.UnprocessedFiles.Count > 0;
            mnuItemClearOutbox.Visible = firstProfile != null && firstProfile.ProcessedFiles.Count > 0;
            bool showGlobalProfileActions = AnyMenuItemsVisible(mnuItemProcessFiles, mnuItemClearInbox, mnuItemClearOutbox);

            //File panel specific operations.
            mnuItemRetryProcessing.Visible = unprocessedFiles != null && firstProfile != null && anyFilesWithError;

            // Processing needs a single profile, because ProcessSelectedFiles sends every file to
            // SelectedProfile.
            mnuItemProcessSelectedFiles.Visible = unprocessedFiles != null && firstProfile != null;
            mnuItemProcessAgain.Visible = processedFiles != null;
            mnuItemMoveToOutbox.Visible = unprocessedFiles != null;
            // Delete appears only when every selected row is deletable and at least one of their
            // paths exists on disk.
            mnuItemDeleteSelectedFiles.Visible = deletablePaths != null;
            bool showFilePanelActions = AnyMenuItemsVisible(mnuItemRetryProcessing, mnuItemProcessSelectedFiles, mnuItemProcessAgain, mnuItemMoveToOutbox, mnuItemDeleteSelectedFiles);

            //Profile specific operations.
            mnuItemActivatePause.Visible = firstProfile != null;
            // Counts distinct profiles from any selected row, so selecting a file also offers to
            // delete the profile that owns it.
            mnuItemDeleteProfile.Visible = selectedProfiles.Count > 0;
            mnuItemCopyProfile.Visible = CanCopy();
            mnuItemCutProfile.Visible = CanCut();
            mnuItemPasteProfile.Visible = CanPaste();
            // This code never sets New Profile's visibility, so it keeps its current state and
            // counts toward the profile group whenever it is visible.
            bool showProfileActions = AnyMenuItemsVisible(mnuItemNewProfile, mnuItemActivatePause, mnuItemDeleteProfile, mnuItemCopyProfile, mnuItemCutProfile, mnuItemPasteProfile);

            //General File operations.
            mnuItemBrowseToFolder.Visible = paths != null;
            // Browse and Copy Paths need a path for every selected row. A profile row, a
            // configuration row, a placeholder or a callbacks row without a file hides both.
            mnuItemCopyPaths.Visible = paths != null;
            // Copy TSR IDs needs every selected row to be an inbox or outbox file.
            mnuItemCopyTSRIDs.Visible = rawResultsFilePaths != null;
            bool showGeneralFileActions = AnyMenuItemsVisible(mnuItemBrowseToFolder, mnuItemCopyPaths, mnuItemCopyTSRIDs);

            //Handle separators.
            mnuItemSeparator1.Visible = (showGlobalProfileActions && (showFilePanelActions || showProfileActions || showGeneralFileActions));
            // For example, when only the profile group and the general file group are shown,
            // separators 1 and 2 stay hidden and separator 3 sits between the two groups.
            mnuItemSeparator2.Visible = (showFilePanelActions && (showProfileActions || showGeneralFileActions));
            mnuItemSeparator3.Visible = (showProfileActions && showGeneralFileActions);

            //External macro translations
            if (selectedProfiles.Count > 1)
            {
                // Several distinct profiles get plural wording. A single profile gets its name
                // passed into the translation.
                mnuItemDeleteProfile.Text = Utils.Translate("DELETE_PROFILES");
                mnuItemCopyProfile.Text = Utils.Translate("COPY_PROFILES");
                mnuItemCutProfile.Text = Utils.Translate("CUT_PROFILES");
                mnuItemPasteProfile.Text = Utils.Translate("PASTE_PROFILES");
            }
            else if (selectedProfiles.Count == 1)
            {
                mnuItemDeleteProfile.Text = Utils.Translate("DELETE_PROFILE", firstProfile.Name);
                mnuItemCopyProfile.Text = Utils.Translate("COPY_PROFILE", firstProfile.Name);
                mnuItemCutProfile.Text = Utils.Translate("CUT_PROFILE", firstProfile.Name);
                mnuItemPasteProfile.Text = Utils.Translate("PASTE_PROFILE", firstProfile.Name);
            }

            if (firstProfile != null)
            {
                // The toggle label follows the current Active flag, matching
                // mnuItemActivatePause_Click, which inverts that flag.
                if (firstProfile.Active)
                {
                    mnuItemActivatePause.Text = Utils.Translate("PAUSE_PROFILE", firstProfile.Name);
                }
                else
                {
                    mnuItemActivatePause.Text = Utils.Translate("ACTIVATE_PROFILE", firstProfile.Name);
                }

                mnuItemProcessFiles.Text = Utils.Translate("PROCESS_FILES", firstProfile.Name);
                mnuItemClearInbox.Text = Utils.Translate("CLEAR_INBOX", firstProfile.Name);
                mnuItemClearOutbox.Text = Utils.Translate("CLEAR_OUTBOX", firstProfile.Name);
                mnuItemMoveToOutbox.Text = Utils.Translate("MOVE_TO_OUTBOX", firstProfile.Name);
                mnuItemRetryProcessing.Text = Utils.Translate("RETRY_PROCESSING", firstProfile.Name);
                mnuItemProcessSelectedFiles.Text = Utils.Translate("PROCESS_SELECTED_FILES", firstProfile.Name);
                mnuItemProcessAgain.Text = Utils.Translate("PROCESS_AGAIN", firstProfile.Name);
                mnuItemDeleteProfile.Text = Utils.Translate("DELETE_PROFILE", firstProfile.Name);
                mnuItemCopyProfile.Text = Utils.Translate("COPY_PROFILE", firstProfile.Name);
                mnuItemCutProfile.Text = Utils.Translate("CUT_PROFILE", firstProfile.Name);
                mnuItemPasteProfile.Text = Utils.Translate("PASTE_PROFILE", firstProfile.Name);
            }
            else
            {
                // Without a single profile, the items get wording that needs no profile name. Some
                // of them can still be visible, for example Move To Outbox for files from two
                // profiles.
                mnuItemProcessFiles.Text = Utils.Translate("PROCESS_FILES_NO_SELECTED_PROFILE");
                mnuItemClearInbox.Text = Utils.Translate("CLEAR_INBOX_NO_SELECTED_PROFILE");
                mnuItemClearOutbox.Text = Utils.Translate("CLEAR_OUTBOX_NO_SELECTED_PROFILE");
                mnuItemMoveToOutbox.Text = Utils.Translate("MOVE_TO_OUTBOX_NO_SELECTED_PROFILE");
                mnuItemRetryProcessing.Text = Utils.Translate("RETRY_PROCESSING_NO_SELECTED_PROFILE");
                mnuItemProcessSelectedFiles.Text = Utils.Translate("PROCESS_SELECTED_FILES_NO_SELECTED_PROFILE");
                mnuItemProcessAgain.Text = Utils.Translate("PROCESS_AGAIN_NO_SELECTED_PROFILE");
                mnuItemDeleteProfile.Text = Utils.Translate("DELETE_PROFILE_NO_SELECTED_PROFILE");
                mnuItemPasteProfile.Text = Utils.Translate("PASTE_PROFILE_NO_SELECTED_PROFILE");
            }
        }

        /// <summary>
        /// Only left-button drags start a move. Every selected row with data is offered to
        /// DragDropData, which keeps only the file rows. The payload is also stored in
        /// CurrentDragDropData for the drop handler.
        /// </summary>
        private void mProfilesPanel_ItemDrag(object sender, ItemDragEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                CurrentDragDropData = new DragDropData();
                foreach (int row in SelectedRows)
                {
                    ProfileControlData data = SafeGetRowData<ProfileControlData>(mProfilesPanel, row);
                    if (data != null)
                    {
                        CurrentDragDropData.AddData(data);
                    }
                }
                // DoDragDrop doesn't return until the drag ends, so the drop handler runs while
                // this call is still in progress.
                this.mProfilesPanel.DoDragDrop(CurrentDragDropData, DragDropEffects.Move);
            }
        }

        /// <summary>
        /// A drop counts as inbox-bound when it lands on an inbox folder row, on one of its files,
        /// or on its empty placeholder.
        /// </summary>
        internal bool IsDragDropToInbox(ProfileControlData dataDrop)
        {
            if (dataDrop is InboxData || dataDrop is UnprocessedFileData)
            {
                return true;
            }
            if (dataDrop is EmptyData && (dataDrop as EmptyData).Type == EmptyData.EmptyDataType.Inbox)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A drop counts as outbox-bound when it lands on an outbox folder row, on one of its
        /// processed files, or on its empty placeholder. Report rows and report placeholders match
        /// neither rule.
        /// </summary>
        internal bool IsDragDropToOutbox(ProfileControlData dataDrop)
        {
            if (dataDrop is OutboxData || dataDrop is ProcessedFileData)
            {
                return true;
            }
            if (dataDrop is EmptyData && (dataDrop as EmptyData).Type == EmptyData.EmptyDataType.Outbox)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Converts the screen drop point to panel coordinates to find the target row, chooses an
        /// inbox or outbox move from that row's kind, and moves each dragged file into that row's
        /// profile. Each failure is recorded as "path: message", and all failures are reported in
        /// one box after the wait cursor ends. A drop on any other row moves nothing, but the
        /// selection is still cleared and the tree rebuilt.
        /// </summary>
        private void mProfilesPanel_DragDrop(object sender, DragEventArgs e)
        {
            System.Drawing.Point localPoint = new System.Drawing.Point(e.X, e.Y);
            localPoint = this.mProfilesPanel.PointToClient(localPoint);

            int row = mProfilesPanel.GetRowFromPoint(localPoint);
            ProfileControlData dataDrop = SafeGetRowData<ProfileControlData>(mProfilesPanel, row);

            if (dataDrop != null)
            {
                Action<IMovableFile> doMove = null;
                string sendToFilesErrorText = null;
                if (IsDragDropToInbox(dataDrop))
                {
                    // dataDrop.Profile is the profile of the row under the cursor, so dropping on
                    // another profile's inbox moves the files into that profile.
                    doMove = (file) => { file.MoveToInbox(dataDrop.Profile); };
                    sendToFilesErrorText = OfflineProcessingConstants.ERR_MOVE_FILES_TO_INBOX;
                }
                else if (IsDragDropToOutbox(dataDrop))
                {
                    doMove = (file) => { file.MoveToOutbox(dataDrop.Profile); };
                    sendToFilesErrorText = OfflineProcessingConstants.ERR_MOVE_FILES_TO_OUTBOX;
                }

                //If we don't know what action to perform, we do nothing.
                if (doMove != null)
                {
                    List<string> failedToMovePaths = new List<string>();
                    using (new AutoWaitCursor())
                    {
                        foreach (IMovableFile file in CurrentDragDropData.Files)
                        {
                            try
                            {
                                doMove(file);
                            }
                            catch (Exception driverException)
                            {
                                // A failed file doesn't stop the loop. The remaining files are
                                // still moved, and the failure is only recorded.
                                failedToMovePaths.Add(file.FilePath + ": " + driverException.Message);
                            }
                        }
                    }
                    Utils.ShowErrorMessageBoxIfErrors(sendToFilesErrorText, failedToMovePaths);
                }
            }

            // Whatever the outcome, the old selection is dropped and the tree is refreshed from
            // RootProfileCollection.
            SelectedRows.Clear();
            UpdateRootProfileCollection();
        }

        /// <summary>
        /// Updates the root profile collection.
        /// </summary>
        public void UpdateRootProfileCollection()
        {
            this.UpdateRootProfileCollection(this.RootProfileCollection);
        }

        /// <summary>
        /// Refreshes at once unless a cell is being edited or the lock is set. In that case the
        /// collection is stored and the timer retries each second until both conditions clear. A
        /// refresh now would close the open editor, because SetRootProfileCollection calls
        /// DestroyInputWindows.
        /// </summary>
        public void UpdateRootProfileCollection(ProfileCollection profileCollection)
        {
            if (mProfilesPanel.FocusedInputWindowIsEditing || LockUpdatingProfileRoot)
            {
                ProfileCollectionForPendingUpdate = profileCollection;
                tmrUpdatePendingProfileCollection.Enabled = true;
            }
            else
            {
                mProfilesPanel.BeginUpdate();
                SetRootProfileCollection(profileCollection);
                mProfilesPanel.ResizeColumnsToFillControl((int)ColumnId.Value);
                mProfilesPanel.EndUpdate();
            }
        }

        /// <summary>
        /// Wraps the collection in a new ProfileCollectionData, so every row object is rebuilt from
        /// the current profiles; a null collection empties the panel. Open editors are destroyed
        /// first because their rows are being replaced.
        /// </summary>
        private void SetRootProfileCollection(ProfileCollection profileCollection)
        {
            RootProfileCollection = profileCollection;
            mProfilesPanel.DestroyInputWindows();
            mProfilesPanel.BeginUpdate();

            if (RootProfileCollection != null)
            {
                ProfileCollectionData data = new ProfileCollectionData(this, profileCollection);
                mProfilesPanel.RootObject = data;
            }
            else
            {
                mProfilesPanel.RootObject = null;
            }
            mProfilesPanel.EndUpdate();
        }

        /// <summary>
        /// Builds the acceptance test for a drop target. Into an inbox, a drag is accepted if it
        /// holds processed files or files from another profile. Into an outbox, it is accepted if
        /// it holds unprocessed files or files from another profile. For example, one unprocessed
        /// file of profile A dropped on A's inbox is refused, but dropped on B's inbox it is
        /// accepted.
        /// </summary>
        internal Func<DragDropData, bool> GetDragDropCheckingFunction(bool isDragDropToInbox, DeserializationProfile destinationProfile)
        {
            if (isDragDropToInbox)
            {
                return (sourceData) => { return sourceData.HasProcessedFiles || sourceData.HasFilesFromOtherProfiles(destinationProfile); };
            }
            else
            {
                return (sourceData) => { return sourceData.HasUnprocessedFiles || sourceData.HasFilesFromOtherProfiles(destinationProfile); };
            }
        }

        /// <summary>
        /// The payload is fetched by type, so only drags started by this control carry a
        /// DragDropData; drags from elsewhere carry none and are refused.
        /// </summary>
        internal void QueryDragEffect(DragEventArgs drgEvent, Func<DragDropData, bool> checkingFunction)
        {
            DragDropData dropData = (DragDropData)drgEvent.Data.GetData(typeof(DragDropData));

            if (dropData != null && checkingFunction(dropData))
            {
                drgEvent.Effect = DragDropEffects.All;
            }
            else
            {
                drgEvent.Effect = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Lets the host refit the Value column after layout changes made outside the panel.
        /// </summary>
        public void ResizeColumnsToFillControl()
        {
            mProfilesPanel.ResizeColumnsToFillControl((int)ColumnId.Value);
        }

        /// <summary>
        /// Resize can fire from designer layout before InitializeControl has added any columns,
        /// which is why Initialized is checked first.
        /// </summary>
        private void mProfilesPanel_Resize(object sender, EventArgs e)
        {
            if (Initialized)
            {
                mProfilesPanel.ResizeColumnsToFillControl((int)ColumnId.Value);
            }
        }

        /// <summary>
        /// Sends each selected inbox file to the single selected profile's Process method.
        /// forceStart is true from Process Selected Files and false from Retry Processing. Nothing
        /// happens unless every selected row is an unprocessed file. Per-file failures are
        /// collected as "path message" and shown together, and then the tree is refreshed.
        /// </summary>
        private void ProcessSelectedFiles(bool forceStart)
        {
            DeserializationProfile profile = SelectedProfile;
            List<UnprocessedFile> unprocessedFiles = SelectedUnprocessedFiles;

            List<string> failedFiles = new List<string>();

            if (unprocessedFiles != null)
            {
                foreach (UnprocessedFile file in unprocessedFiles)
                {
                    try
                    {
                        profile.Process(file, forceStart);
                    }
                    catch (Exception e)
                    {
                        failedFiles.Add(string.Format("{0} {1}", file.FilePath, e.Message));
                    }
                }

                //Send error message before updating tree in case of an exception deleting a file
                if (failedFiles.Count != 0)
                {
                    Utils.ShowErrorMessageBoxIfErrors("ERR_CANNOT_PROCESS_FILES", failedFiles);
                }
                UpdateRootProfileCollection();
            }
        }

        public void DoNewProfile(object sender)
        {
            //End edit for the newly created row which will be seamlessly refreshed when sending MSG_DESTROY_EDITOR,
            //thus ensuring that the original value is always preserved when ESC is pressed afterwards.
            StopEditing();

            // The host adds the profile in its OnNewProfile handler and reports the new root index
            // in AddedIndex. An AddedIndex of -1 selects nothing; otherwise the new row becomes
            // the only selection and takes focus.
            NewProfileEventArgs eventArgs = mEventsHelper.FireNewProfile(sender);

            using (new WndPropertyPanel.AutoUpdate(mProfilesPanel))
            {
                SelectedRows.Clear();
                if (eventArgs.AddedIndex != -1)
                {
                    Data newProfile = mProfilesPanel.RootObject.GetChild(eventArgs.AddedIndex);
                    SelectedRows.SetRowHilite(newProfile.GetRow(), true, false);
                    mProfilesPanel.FocusCellRow = newProfile.GetRow();
                }
                mProfilesPanel.MakeSelectedItemVisible();
            }
        }

        /// <summary>
        /// Chooses a row to select after numElementsSelected rows, starting at data, were deleted.
        /// If the deleted block reached the end of the sibling list and didn't start at index 0,
        /// the previous sibling is selected: with 5 siblings, deleting 2 from index 3 ends at 3 + 2
        /// = 5, so index 2 is selected. Otherwise data's own row is highlighted again, provided the
        /// parent still has children.
        /// </summary>
        private void ChangeSelectionAfterDelete(Data data, int numElementsSelected, int numSiblingsBeforeDeleting)
        {
            using (new WndPropertyPanel.AutoUpdate(mProfilesPanel))
            {
                SelectedRows.Clear();
                if (data.Index + numElementsSelected == numSiblingsBeforeDeleting && data.Index > 0)
                {
                    Data newSelection = data.GetParentData().GetChild(data.Index - 1);
                    SelectedRows.SetRowHilite(newSelection.GetRow(), true, false);
                    mProfilesPanel.FocusCellRow = newSelection.GetRow();
                }
                else
                {
                    if (data.GetParentData().GetNumChildren() > 0)
                    {
                        SelectedRows.SetRowHilite(data.GetRow(), true, false);
                        mProfilesPanel.FocusCellRow = data.GetRow();
                    }
                }
            }
        }

        /// <summary>
        /// Walks up from the first selected row to its profile row, so a delete started from a file
        /// or folder row still anchors the new selection on a profile. The row count and sibling
        /// count are taken before the event because the handler removes profiles. A new selection
        /// is made only when the handler sets Handled. prompt is passed through so that cut can
        /// delete without asking.
        /// </summary>
        public void DoDeleteProfiles(object sender, bool prompt)
        {
            Data data = mProfilesPanel.FirstSelectedItem;
            while (data != null && !(data is ProfileData))
            {
                data = data.GetParentData();
            }
            IList<int> selectedRowsInOrder = SelectedRows.CreateOrderedIndexList();
            int rootNumChildren = data.GetParentData().GetNumChildren();

            DeleteProfilesEventArgs eventArgs = mEventsHelper.FireDeleteProfiles(sender, SelectedProfiles, prompt);
            if (eventArgs.Handled)
            {
                ChangeSelectionAfterDelete(data, selectedRowsInOrder.Count, rootNumChildren);
            }
        }

        /// <summary>
        /// The host's OnDeleteFiles handler deletes AllSelectedDeletablePaths. The first selected
        /// row and its parent's child count are taken beforehand so a new selection can be made
        /// afterwards.
        /// </summary>
        public void DoDeleteFiles(object sender)
        {
            Data data = mProfilesPanel.FirstSelectedItem;
            IList<int> selectedRowsInOrder = SelectedRows.CreateOrderedIndexList();
            int rootNumChildren = data.GetParentData().GetNumChildren();

            DeleteFilesEventArgs eventArgs = mEventsHelper.FireDeleteFiles(sender, AllSelectedDeletablePaths);
            if (eventArgs.Handled)
            {
                ChangeSelectionAfterDelete(data, selectedRowsInOrder.Count, rootNumChildren);
            }
        }

        /// <summary>
        /// Pastes only when the clipboard holds profile data and no editor is open. The last
        /// selected profile's name tells the handler where to insert; it is null when no profile is
        /// selected. Every index the handler reports in AddedIndices is highlighted, and focus ends
        /// on the last one.
        /// </summary>
        public void DoPasteProfile(object sender)
        {
            if (CanPaste())
            {
                List<DeserializationProfile> selectedProfiles = SelectedProfiles;

                DeserializationProfile lastSelectedProfile = null;
                if (selectedProfiles.Count > 0)
                {
                    lastSelectedProfile = selectedProfiles.Last();
                }

                PasteProfileEventArgs eventArgs = mEventsHelper.FirePasteProfiles(sender, lastSelectedProfile);

                //Select all profiles added at the end.
                using (new WndPropertyPanel.AutoUpdate(mProfilesPanel))
                {
                    SelectedRows.Clear();
                    foreach (int index in eventArgs.AddedIndices)
                    {
                        Data newProfile = mProfilesPanel.RootObject.GetChild(index);
                        SelectedRows.SetRowHilite(newProfile.GetRow(), true, false);
                        mProfilesPanel.FocusCellRow = newProfile.GetRow();
                    }
                    mProfilesPanel.MakeSelectedItemVisible();
                }
            }
        }

        #region Menu Handlers
        /// <summary>
        /// Lets the user pick result files, starting in the profile's inbox; cancelling gives null
        /// and does nothing. A single picked file is processed at once through ProcessFile. Several
        /// files are only copied into the inbox. Failures of either kind are listed one per line in
        /// a single error that names the inbox, and the tree is refreshed whenever files were
        /// picked.
        /// </summary>
        private void mnuItemProcessFiles_Click(object sender, EventArgs e)
        {
            DeserializationProfile profile = SelectedProfile;
            if (profile != null)
            {
                string[] filePaths = Utils.DisplayBrowseMultipleFilesDialog(profile.InboxDirectory, "tsr", "TSR_FILE_FILTER");
                if (filePaths != null)
                {
                    List<string> failedFiles = new List<string>();
                    if (filePaths.Length == 1)
                    {
                        try
                        {
                            // One file goes straight to processing with the flag set to true; the
                            // multi-file branch below only copies files and leaves processing to
                            // the profile.
                            OfflineProcessingUtilities.ProcessFile(profile, filePaths[0], true);
                        }
                        catch
                        {
                            failedFiles.Add(filePaths[0]);
                        }
                    }
                    else
                    {
                        foreach (string filePath in filePaths)
                        {
                            try
                            {
                                OfflineProcessingUtilities.CopyRawResultFileToInbox(profile, filePath);
                            }
                            catch
                            {
                                failedFiles.Add(filePath);
                            }
                        }
                    }

                    if (failedFiles.Count > 0)
                    {
                        string message = Utils.Translate("ERR_COPY_FILES", string.Join("\n", failedFiles), profile.InboxDirectory);
                        Utils.ShowErrorMessageBox(message, null);
                    }
                    UpdateRootProfileCollection();
                }
            }
        }

        /// <summary>
        /// Files still WaitingForReady are left out, the same rule that
        /// UnprocessedFileData.CanDelete applies.
        /// </summary>
        private void mnuItemClearInbox_Click(object sender, EventArgs e)
        {
            DeserializationProfile profile = SelectedProfile;
            if (profile != null)
            {
                IEnumerable<string> paths = profile.UnprocessedFiles
                    .Where(file => file.ProcessingState != ProcessingState.WaitingForReady)
                    .Select(file => file.FilePath);
                Utils.DeleteFiles(paths, true);
            }
        }

        /// <summary>
        /// Each processed file adds two paths, the file itself and its InfoPath, so both are
        /// removed together.
        /// </summary>
        private void mnuItemClearOutbox_Click(object sender, EventArgs e)
        {
            DeserializationProfile profile = SelectedProfile;
            if (profile != null)
            {
                List<string> paths = new List<string>();
                foreach (ProcessedFile file in profile.ProcessedFiles)
                {
                    paths.Add(file.FilePath);
                    paths.Add(file.InfoPath);
                }
                Utils.DeleteFiles(paths, true);
            }
        }

        private void mnuItemProcessSelectedFiles_Click(object sender, EventArgs e)
        {
            ProcessSelectedFiles(true);
        }

        /// <summary>
        /// Moves the selected outbox files back into the single selected profile's inbox. Failures
        /// are reported by path. The tree is refreshed only if at least one move succeeded.
        /// </summary>
        private void mnuItemProcessAgain_Click(object sender, EventArgs e)
        {
            bool filesMoved = false;
            DeserializationProfile profile = SelectedProfile;
            List<ProcessedFile> processedFiles = SelectedProcessedFiles;
            if (profile != null && processedFiles != null)
            {
                List<string> failedFiles = new List<string>();
                foreach (ProcessedFile file in processedFiles)
                {
                    try
                    {
                        file.MoveToInbox(profile);
                        filesMoved = true;
                    }
                    catch
                    {
                        failedFiles.Add(file.FilePath);
                    }
                }
                Utils.ShowErrorMessageBoxIfErrors(OfflineProcessingConstants.ERR_MOVE_FILES_TO_INBOX, failedFiles);
            }

            if (filesMoved)
            {
                UpdateRootProfileCollection();
            }
        }

        /// <summary>
        /// The move itself is left to the host's OnMoveToOutbox handler. The list may be null when
        /// not every selected row is an inbox file.
        /// </summary>
        private void mnuItemMoveToOutbox_Click(object sender, EventArgs e)
        {
            mEventsHelper.FireMoveToOutbox(this, SelectedUnprocessedFiles);
        }

        private void mnuItemDeleteSelectedFiles_Click(object sender, EventArgs e)
        {
            DoDeleteFiles(sender);
        }

        private void mnuItemNewProfile_Click(object sender, EventArgs e)
        {
            DoNewProfile(sender);
        }

        private void mnuItemDeleteProfile_Click(object sender, EventArgs e)
        {
            DoDeleteProfiles(sender, true);
        }

        private void mnuItemBrowseToFolder_Click(object sender, EventArgs e)
        {
            Utils.BrowseToFiles(SelectedPaths);
        }

        private void mnuItemCopyPaths_Click(object sender, EventArgs e)
        {
            Utils.CopyStringsToClipboard(SelectedPaths);
        }

        private void mnuItemRetryProcessing_Click(object sender, EventArgs e)
        {
            ProcessSelectedFiles(false);
        }

        /// <summary>
        /// Copies one ID per selected file, in selection order. The menu item is shown only when
        /// SelectedRawResultsFilePaths is non-null.
        /// </summary>
        private void mnuItemCopyTSRIDs_Click(object sender, EventArgs e)
        {
            List<string> ids = new List<string>();
            foreach (string path in SelectedRawResultsFilePaths)
            {
                ids.Add(OfflineProcessingUtilities.GetRawResultsFileID(Engine, path));
            }
            Utils.CopyStringsToClipboard(ids);
        }

        /// <summary>
        /// Inverts Active for the single selected profile; the menu item is visible only when such
        /// a profile exists. An exception from the setter is shown as an error message.
        /// </summary>
        private void mnuItemActivatePause_Click(object sender, EventArgs e)
        {
            DeserializationProfile profile = SelectedProfile;
            try
            {
                profile.Active = !profile.Active;
            }
            catch (Exception exception)
            {
                Utils.ShowErrorMessageBox(exception.Message, null);
            }
        }

        private void mnuItemCopyProfile_Click(object sender, EventArgs e)
        {
            if (CanCopy())
            {
                mEventsHelper.FireCopyProfiles(sender, SelectedProfiles);
            }
        }

        /// <summary>
        /// Cut is a copy followed by a delete without a prompt. CanCut checks again that no
        /// selected profile is active or processing.
        /// </summary>
        private void mnuItemCutProfile_Click(object sender, EventArgs e)
        {
            if (CanCut())
            {
                mEventsHelper.FireCopyProfiles(sender, SelectedProfiles);
                DoDeleteProfiles(sender, false);
            }
        }

        private void mnuItemPasteProfile_Click(object sender, EventArgs e)
        {
            DoPasteProfile(sender);
        }
        #endregion

        //This function will return null when data cannot be cast to type T.  If we use
        //the IWData indexer of a WndPropertyPanel, it will crash instead of returning null.
        private static T SafeGetRowData<T>(WndPropertyPanel panel, int row) where T : Data
        {
            try
            {
                // "as T" gives null for a row of another type, and the catch turns a failed lookup
                // into null too, so callers treat both cases the same way.
                return panel.GetRowData(row) as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// All-or-nothing: returns the files only when every selected row is an outbox file, and
        /// null otherwise. For example, two outbox files give a list of two, while adding one of
        /// their report rows gives null.
        /// </summary>
        public List<ProcessedFile> SelectedProcessedFiles
        {
            get
            {
                if (AnySelectedRow)
                {
                    List<ProcessedFile> processedFiles = new List<ProcessedFile>();
                    foreach (int selectedRow in SelectedRows)
                    {
                        ProcessedFileData rowData = SafeGetRowData<ProcessedFileData>(mProfilesPanel, selectedRow);
                        if (rowData != null)
                        {
                            processedFiles.Add(rowData.File);
                        }
                        else
                        {
                            return null;
                        }
                    }
                    if (processedFiles.Count == 0)
                    {
                        return null;
                    }
                    return processedFiles;
                }
                return null;
            }
        }

        /// <summary>
        /// Same all-or-nothing rule for inbox files. Callers use null to hide, or to skip, the file
        /// actions.
        /// </summary>
        public List<UnprocessedFile> SelectedUnprocessedFiles
        {
            get
            {
                if (AnySelectedRow)
                {
                    List<UnprocessedFile> unprocessedFiles = new List<UnprocessedFile>();
                    foreach (int selectedRow in SelectedRows)
                    {
                        UnprocessedFileData rowData = SafeGetRowData<UnprocessedFileData>(mProfilesPanel, selectedRow);
                        if (rowData != null)
                        {
                            unprocessedFiles.Add(rowData.File);
                        }
                        else
                        {
                            return null;
                        }
                    }
                    if (unprocessedFiles.Count == 0)
                    {
                        return null;
                    }
                    return unprocessedFiles;
                }
                return null;
            }
        }

        /// <summary>
        /// Collects each row's Path: the folder for inbox and outbox rows, the file for file and
        /// report rows, and the sequence path for a callbacks row. Any row without a path, such as
        /// a profile, configuration or placeholder row, makes the whole result null.
        /// </summary>
        public List<string> SelectedPaths
        {
            get
            {
                if (AnySelectedRow)
                {
                    List<string> paths = new List<string>();
                    foreach (int selectedRow in SelectedRows)
                    {
                        ProfileControlData rowData = SafeGetRowData<ProfileControlData>(mProfilesPanel, selectedRow);
                        if (rowData != null && rowData.Path != null)
                        {
                            paths.Add(rowData.Path);
                        }
                        else
                        {
                            return null;
                        }
                    }
                    if (paths.Count == 0)
                    {
                        return null;
                    }
                    return paths;
                }
                return null;
            }
        }

        /// <summary>
        /// Only inbox and outbox file rows qualify. These are the paths the TSR ID lookup is given.
        /// </summary>
        public List<string> SelectedRawResultsFilePaths
        {
            get
            {
                if (AnySelectedRow)
                {
                    List<string> rawResultsFilePaths = new List<string>();
                    foreach (int selectedRow in SelectedRows)
                    {
                        ProfileControlData rowData = SafeGetRowData<ProfileControlData>(mProfilesPanel, selectedRow);
                        if ((rowData != null) && ((rowData is UnprocessedFileData) || (rowData is ProcessedFileData)))
                        {
                            rawResultsFilePaths.Add(rowData.Path);
                        }
                        else
                        {
                            return null;
                        }
                    }
                    if (rawResultsFilePaths.Count == 0)
                    {
                        return null;
                    }
                    return rawResultsFilePaths;
                }
                return null;
            }
        }

        /// <summary>
        /// Get all of the paths deletable in the selection.
        /// If any non-deletable record exists, return null.
        /// </summary>
        public List<string> AllSelectedDeletablePaths
        {
            get
            {
                if (AnySelectedRow)
                {
                    // Only paths that exist on disk are kept, so a deletable row whose file is
                    // already gone adds nothing. A selected outbox file also adds its InfoPath.
                    // For example, one outbox file with its info file both present yields two
                    // paths. The set drops repeated paths.
                    HashSet<string> deletablePaths = new HashSet<string>();
                    ProfileControlData rowData = null;
                    foreach (int selectedRow in SelectedRows)
                    {
                        rowData = SafeGetRowData<ProfileControlData>(mProfilesPanel, selectedRow);
                        if (rowData != null && rowData.CanDelete)
                        {
                            if (LongFile.Exists(rowData.Path))
                            {
                                deletablePaths.Add(rowData.Path);
                            }
                            if (rowData is ProcessedFileData)
                            {
                                ProcessedFileData processedFileData = (ProcessedFileData)rowData;
                                if (LongFile.Exists(processedFileData.File.InfoPath))
                                {
                                    deletablePaths.Add(processedFileData.File.InfoPath);
                                }
                            }
                        }
                        else
                        {
                            //Return null if at least one file is not deletable
                            return null;
                        }
                    }
                    // When every row is deletable but none of the paths exists on disk, the result
                    // is null, the same as nothing to delete.
                    if (deletablePaths.Count == 0)
                    {
                        return null;
                    }
                    return new List<string>(deletablePaths);
                }
                return null;
            }
        }

        /// <summary>
        /// The single report path, or null. Several different reports also give null.
        /// </summary>
        private string SelectedReport
        {
            get
            {
                if (SelectedReports.Count == 1)
                {
                    return SelectedReports[0];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Unlike the other selection lists, non-report rows are skipped here instead of voiding
        /// the result, and repeated paths collapse into one.
        /// </summary>
        private List<string> SelectedReports
        {
            get
            {
                HashSet<string> reports = new HashSet<string>();

                if(AnySelectedRow)
                {
                    foreach (int selectedRow in this.SelectedRows)
                    {
                        ReportData rowData = SafeGetRowData<ReportData>(mProfilesPanel, selectedRow);
                        if (rowData != null)
                        {
                            reports.Add(rowData.ReportPath);
                        }
                    }
                }

                return new List<string>(reports);
            }
        }

        /// <summary>
        /// True only for a non-empty selection made entirely of profile rows. The Delete key uses
        /// it to choose between deleting profiles and deleting files.
        /// </summary>
        private bool OnlyProfileRowsSelected
        {
            get
            {
                if (AnySelectedRow)
                {
                    foreach (int selectedRow in SelectedRows)
                    {
                        ProfileData rowData = SafeGetRowData<ProfileData>(mProfilesPanel, selectedRow);
                        if (rowData == null)
                        {
                            return false;
                        }
                    }
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Non-null only when the selection, however many rows it has, resolves to one distinct
        /// profile.
        /// </summary>
        public DeserializationProfile SelectedProfile
        {
            get
            {
                if (SelectedProfiles.Count == 1)
                {
                    return SelectedProfiles[0];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Every selected row that carries a profile adds it, including folder, file, report and
        /// placeholder rows; the set keeps each profile once. The list follows the set's order, not
        /// the tree's.
        /// </summary>
        public List<DeserializationProfile> SelectedProfiles
        {
            get
            {
                HashSet<DeserializationProfile> profiles = new HashSet<DeserializationProfile>();

                if (AnySelectedRow)
                {
                    foreach (int selectedRow in this.SelectedRows)
                    {
                        ProfileControlData rowData = SafeGetRowData<ProfileControlData>(mProfilesPanel, selectedRow);
                        if (rowData != null && rowData.Profile != null)
                        {
                            profiles.Add(rowData.Profile);
                        }
                    }
                }

                return new List<DeserializationProfile>(profiles);
            }
        }

        private bool AnySelectedRow
        {
            // Every selection property checks this first, so an empty selection returns null or
            // false without any row being read.
            get { return SelectedRows.IsAnyRowSelected && mProfilesPanel.RootObject.GetNumChildren() >= 0; }
        }

        private WndPropertyPanel.SelectedIndicesCollection SelectedRows
        {
            get
            {
                return mProfilesPanel.SelectedRows;
            }
        }

        /// <summary>
        /// Expands each ancestor along an index path from the root and returns the final row's
        /// number. The indices (1, 2, 4) mean profile 1, then its outbox at index 2, then child 4:
        /// profile 1 and the outbox are expanded, but child 4 itself is not. Callers use it when a
        /// collapsed row reports -1.
        /// </summary>
        private int ExpandAllGetRow(Data rootData, params int[] indices)
        {
            Data data = rootData.GetChild(indices[0]);
            for (int i = 1; i < indices.Length; i++)
            {
                data.Expand();
                data = data.GetChild(indices[i]);
            }
            return data.GetRow();
        }

        /// <summary>
        /// Makes row the only selection and moves focus to its Name cell.
        /// </summary>
        private void SelectRowData(int row)
        {
            SelectedRows.Clear();
            SelectedRows.SetRowHilite(row, true, false);
            mProfilesPanel.SetFocusCell(row, (int)ColumnId.Name);
        }

        /// <summary>
        /// Executes the function on each file in all profiles until a true is returned, and then selects that file's row.
        /// </summary>
        /// <param name="profileName">The profile to check for files.  Leave as null to select from all profiles.</param>
        /// <param name="selectFunction">The function to check a path with.  Returns true to select a file.</param>
        /// <returns>True if a file was selected.</returns>
        public bool SelectFile(string profileName, Func<string, bool> selectFunction, params Func<string, string>[] preparePathFunctions)
        {
            if (!Initialized)
            {
                return false;
            }

            ProfileCollectionData rootData = mProfilesPanel.RootObject as ProfileCollectionData;
            if (rootData == null)
            {
                return false;
            }

            // Profiles are searched in tree order, inbox before outbox, and the first match wins.
            // A non-null profileName skips every other profile by exact Name.
            for (int profileNum = 0; profileNum < rootData.GetNumChildren(); profileNum++)
            {
                ProfileData profileData = rootData.GetChild(profileNum) as ProfileData;
                if (profileName != null && profileData.Name != profileName)
                {
                    continue;
                }

                InboxData inbox = profileData.GetChild(ProfileData.INBOX_INDEX) as InboxData;
                for (int fileIndex = 0; fileIndex < inbox.GetNumChildren(); fileIndex++)
                {
                    UnprocessedFileData fileData = inbox.GetChild(fileIndex) as UnprocessedFileData;
                    if (fileData != null)
                    {
                        string path = fileData.File.FilePath;
                        // Each non-null function runs in order on the path, taking the previous
                        // result, before the test. For example, a function that returns just the
                        // file name lets selectFunction compare names only.
                        foreach (Func<string, string> preparePath in preparePathFunctions)
                        {
                            if (preparePath != null)
                            {
                                path = preparePath(path);
                            }
                        }

                        if (selectFunction(path))
                        {
                            int row = fileData.GetRow();
                            // A file inside a collapsed profile or folder has no row number yet,
                            // so its ancestors are expanded first.
                            if (row == -1)
                            {
                                row = ExpandAllGetRow(rootData, profileNum, ProfileData.INBOX_INDEX, fileIndex);
                            }

                            SelectRowData(row);
                            return true;
                        }
                    }
                }


                OutboxData outbox = profileData.GetChild(ProfileData.OUTBOX_INDEX) as OutboxData;
                for (int fileIndex = 0; fileIndex < outbox.GetNumChildren(); fileIndex++)
                {
                    ProcessedFileData fileData = outbox.GetChild(fileIndex) as ProcessedFileData;
                    if (fileData != null)
                    {
                        string path = fileData.File.FilePath;
                        foreach (Func<string, string> preparePath in preparePathFunctions)
                        {
                            if (preparePath != null)
                            {
                                path = preparePath(path);
                            }
                        }

                        if (selectFunction(path))
                        {
                            int row = fileData.GetRow();
                            if (row == -1)
                            {
                                row = ExpandAllGetRow(rootData, profileNum, ProfileData.OUTBOX_INDEX, fileIndex);
                            }

                            SelectRowData(row);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Searches every profile's outbox for a report whose path equals reportPath, ignoring
        /// case. Each processed file's report locations are loaded on the way so its report rows
        /// exist. The first match is selected, with its ancestors expanded if it was hidden.
        /// </summary>
        public bool SelectReport(string reportPath)
        {
            if (!Initialized)
            {
                return false;
            }

            ProfileCollectionData rootData = mProfilesPanel.RootObject as ProfileCollectionData;
            if (rootData == null)
            {
                return false;
            }

            //Outerloop for efficiency
            for (int profileNum = 0; profileNum < rootData.GetNumChildren(); profileNum++)
            {
                //Only search through the outbox as reports only exist there.
                OutboxData outbox = (rootData.GetChild(profileNum) as ProfileData).GetChild(ProfileData.OUTBOX_INDEX) as OutboxData;
                for (int fileIndex = 0; fileIndex < outbox.GetNumChildren(); fileIndex++)
                {
                    ProcessedFileData fileData = outbox.GetChild(fileIndex) as ProcessedFileData;
                    if (fileData != null)
                    {
                        //Must ensure offline report locations are initialized.
                        fileData.File.InitializeReportLocations();
                        //Only search for a report object if the path matches the file.
                        for (int reportIndex = 0; reportIndex < fileData.GetNumChildren(); reportIndex++)
                        {
                            ReportData report = fileData.GetChild(reportIndex) as ReportData;
                            if (report != null && report.ReportPath.Equals(reportPath, StringComparison.OrdinalIgnoreCase))
                            {
                                int row = report.GetRow();
                                //Not visible yet, this is because we are not expanded.
                                if (row == -1)
                                {
                                    // The index path is profile, outbox, processed file and then
                                    // report, so three levels are expanded before the report row
                                    // gets a row number.
                                    row = this.ExpandAllGetRow(rootData, profileNum, ProfileData.OUTBOX_INDEX, fileIndex, reportIndex);
                                }

                                SelectRowData(row);
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Conflated profile names must be escaped before being used as lookup keywords
        ///  since they may collide with the reserved keyword characters '.' and '(' ')'
        /// </summary>
        private string EscapedLookupString(string lookupString)
        {
            StringBuilder result = new StringBuilder(lookupString.Length);

            for (int i = 0; i < lookupString.Length; i++)
            {
                char codePoint = lookupString[i];

                // Any character other than an ASCII letter, digit or underscore becomes "_U", four
                // lower-case hex digits and "_". For example, "Line A.1" becomes
                // "Line_U0020_A_U002e_1".
                if ((codePoint < 'a' || (codePoint > 'z')) &&
                    (codePoint < 'A' || (codePoint > 'Z')) &&
                    (codePoint < '0' || (codePoint > '9')) &&
                    codePoint != '_')
                {
                    result.Append(String.Format("_U{0:x4}_", (int)codePoint));
                }
                else
                {
                    result.Append(codePoint);
                }
            }

            return result.ToString();
        }

        #region ExpandState

        /// <summary>
        /// This method generates an expand state property object supporting the OfflineResults menu.
        /// Used for Auto Load.  
        /// This function is a helper function used for the case where we have subsequent levels of tree file objects.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private PropertyObject GetExpandedStatePropertyObjectImpl(ProfileControlData data)
        {
            // A collapsed node gives null, so only expanded branches are stored. An expanded node
            // becomes a container named after the row. It holds "expanded" set to true and a
            // "children" container keyed by escaped child names, which is filled by recursion.
            if (!data.IsExpanded())
            {
                return null;
            }

            PropertyObject rootObject = Engine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, "", 0);
            rootObject.Name = data.Name;
            rootObject.SetValBoolean(EXPANDED_LOOKUP_STRING, (int)PropertyOptions.PropOption_InsertIfMissing, data.IsExpanded());

            PropertyObject children = Engine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, "", 0);
            children.Name = CHILDREN_LOOKUP_STRING;
            for (int i = 0; i < data.GetNumChildren(); i++)
            {
                ProfileControlData childData = data.GetChild(i) as ProfileControlData;
                //Don't save anything below processedFileData level.
                if (!(childData is ProcessedFileData))
                {
                    PropertyObject child = GetExpandedStatePropertyObjectImpl(childData);
                    if (child != null)
                    {
                        children.SetPropertyObject(EscapedLookupString(childData.Name), (int)PropertyOptions.PropOption_InsertIfMissing, child);
                    }
                }
            }

            rootObject.SetPropertyObject(CHILDREN_LOOKUP_STRING, (int)PropertyOptions.PropOption_InsertIfMissing, children);

            // The caller receives a clone of the container built here.
            return rootObject.Clone("", (int)PropertyOptions.PropOption_NoOptions);
        }

        /// <summary>
        /// This method sets all of the data's expand state from the rootObject.
        /// Used for Auto Load.  
        /// This function is a helper function used for the case where we have subsequent levels of tree file objects.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="rootObject"></param>
        private void SetExpandedStatePropertyObjectImpl(ProfileControlData data, PropertyObject rootObject)
        {
            // A node saved as expanded is expanded, and then each current child found under
            // "children.<escaped name>" is restored by recursion. Children with no saved entry
            // keep their current state. A node saved as not expanded is collapsed.
            if (rootObject.GetValBoolean(EXPANDED_LOOKUP_STRING, (int)PropertyOptions.PropOption_NoOptions))
            {
                //Ensure the file has an initialized list of report files before expanding.
                if (data is ProcessedFileData)
                {
                    (data as ProcessedFileData).InitializeReportLocations();
                }
                // For a processed file, the report locations were loaded just above, so Expand
                // sees the real report count instead of the single child reported before loading.
                data.Expand();

                for (int i = 0; i < data.GetNumChildren(); i++)
                {
                    ProfileControlData childData = data.GetChild(i) as ProfileControlData;
                    string lookupKey = EscapedLookupString(childData.Name);
                    // For example, a child named "Inbox" is looked up as "children.Inbox". The dot
                    // is the path separator that escaping keeps out of the names.
                    string lookupString = String.Format("{0}.{1}", CHILDREN_LOOKUP_STRING, lookupKey);
                    if (rootObject.Exists(lookupString, (int)PropertyOptions.PropOption_NoOptions))
                    {
                        PropertyObject child = rootObject.GetPropertyObject(lookupString, (int)PropertyOptions.PropOption_NoOptions);
                        SetExpandedStatePropertyObjectImpl(childData, child);
                    }
                }
            }
            else
            {
                data.Collapse();
            }
        }

        /// <summary>
        /// The top-level keys are escaped profile names. Nothing is stored when the root is
        /// collapsed, and collapsed profiles are left out.
        /// </summary>
        public PropertyObject ReadExpandedStatePropertyObject()
        {
            PropertyObject rootObject = Engine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, "", 0);
            ProfileCollectionData rootData = mProfilesPanel.RootObject as ProfileCollectionData;
            if (rootData.IsExpanded())
            {
                for (int i = 0; i < rootData.GetNumChildren(); i++)
                {
                    ProfileControlData profileData = rootData.GetChild(i) as ProfileControlData;
                    PropertyObject profileState = GetExpandedStatePropertyObjectImpl(profileData);
                    if (profileState != null)
                    {
                        rootObject.SetPropertyObject(EscapedLookupString(profileData.Name), (int)PropertyOptions.PropOption_InsertIfMissing, profileState);
                    }
                }
            }
            return rootObject;
        }

        /// <summary>
        /// A profile with no saved entry keeps its current expand state. A renamed profile has a
        /// different key, so its old entry isn't found.
        /// </summary>
        public void WriteExpandedStatePropertyObject(PropertyObject state)
        {
            ProfileCollectionData rootData = mProfilesPanel.RootObject as ProfileCollectionData;
            for (int i = 0; i < rootData.GetNumChildren(); i++)
            {
                ProfileControlData profileData = rootData.GetChild(i) as ProfileControlData;
                string lookupKey = EscapedLookupString(profileData.Name);
                if (state.Exists(lookupKey, (int)PropertyOptions.PropOption_NoOptions))
                {
                    PropertyObject profileState = state.GetPropertyObject(lookupKey, (int)PropertyOptions.PropOption_NoOptions);
                    SetExpandedStatePropertyObjectImpl(profileData, profileState);
                }
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Each public event passes add and remove through to mEventsHelper, so the subscribers
        /// live in the helper that the row classes can also raise events through.
        /// </summary>
        public event ShowConfigurationsDialogEventHandler OnShowConfigurationsDialog
        {
            add { mEventsHelper.OnShowConfigurationsDialog += value; }
            remove { mEventsHelper.OnShowConfigurationsDialog -= value; }
        }

        public event ShowReportEventHandler OnShowReport
        {
            add { mEventsHelper.OnShowReport += value; }
            remove { mEventsHelper.OnShowReport -= value; }
        }

        public event ShowEditConfigurationDialogEventHandler OnShowEditConfigurationDialog
        {
            add { mEventsHelper.OnShowEditConfigurationDialog += value; }
            remove { mEventsHelper.OnShowEditConfigurationDialog -= value; }
        }

        public event MoveToOutboxEventHandler OnMoveToOutbox
        {
            add { mEventsHelper.OnMoveToOutbox += value; }
            remove { mEventsHelper.OnMoveToOutbox -= value; }
        }

        public event DeleteFilesEventHandler OnDeleteFiles
        {
            add { mEventsHelper.OnDeleteFiles += value; }
            remove { mEventsHelper.OnDeleteFiles -= value; }
        }

        public event NewProfileEventHandler OnNewProfile
        {
            add { mEventsHelper.OnNewProfile += value; }
            remove { mEventsHelper.OnNewProfile -= value; }
        }

        public event DeleteProfileEventHandler OnDeleteProfiles
        {
            add { mEventsHelper.OnDeleteProfiles += value; }
            remove { mEventsHelper.OnDeleteProfiles -= value; }
        }

        public event CopyProfilesEventHandler OnCopyProfiles
        {
            add { mEventsHelper.OnCopyProfiles += value; }
            remove { mEventsHelper.OnCopyProfiles -= value; }
        }

        public event PasteProfileEventHandler OnPasteProfile
        {
            add { mEventsHelper.OnPasteProfile += value; }
            remove { mEventsHelper.OnPasteProfile -= value; }
        }

        /// <summary>
        /// Raises each event only when it has subscribers. The Fire methods whose events carry
        /// results return the event args, so the caller can read Handled, AddedIndex or
        /// AddedIndices. With no subscriber, the new args come back unchanged.
        /// </summary>
        internal sealed class EventsHelper
        {
            public event ShowReportEventHandler OnShowReport;
            public event ShowConfigurationsDialogEventHandler OnShowConfigurationsDialog;
            public event ShowEditConfigurationDialogEventHandler OnShowEditConfigurationDialog;
            public event MoveToOutboxEventHandler OnMoveToOutbox;
            public event DeleteFilesEventHandler OnDeleteFiles;
            public event NewProfileEventHandler OnNewProfile;
            public event DeleteProfileEventHandler OnDeleteProfiles;
            public event CopyProfilesEventHandler OnCopyProfiles;
            public event PasteProfileEventHandler OnPasteProfile;

            internal void FireShowReport(object sender, string reportPath)
            {
                // A missing report file raises nothing, so double-clicks and View clicks on a
                // missing report do nothing.
                if (OnShowReport != null && LongFile.Exists(reportPath))
                {
                    OnShowReport(sender, new ShowReportEventArgs(reportPath));
                }
            }

            internal void FireShowConfigurationsDialog(object sender, DeserializationProfile profile, string configurationName)
            {
                if (OnShowConfigurationsDialog != null)
                {
                    OnShowConfigurationsDialog(sender, new ShowConfigurationDialogEventArgs(profile, configurationName));
                }
            }

            internal void FireShowEditConfigurationDialog(object sender, DeserializationProfile profile, string configurationName)
            {
                if (OnShowEditConfigurationDialog != null)
                {
                    OnShowEditConfigurationDialog(sender, new ShowConfigurationDialogEventArgs(profile, configurationName));
                }
            }

            internal void FireMoveToOutbox(object sender, List<UnprocessedFile> files)
            {
                if (OnMoveToOutbox != null)
                {
                    OnMoveToOutbox(sender, new MoveToOutboxEventArgs(files));
                }
            }

            internal DeleteFilesEventArgs FireDeleteFiles(object sender, List<string> files)
            {
                DeleteFilesEventArgs eventArgs = new DeleteFilesEventArgs(files);
                if (OnDeleteFiles != null)
                {
                    OnDeleteFiles(sender, eventArgs);
                }
                return eventArgs;
            }

            internal NewProfileEventArgs FireNewProfile(object sender)
            {
                NewProfileEventArgs eventArgs = new NewProfileEventArgs();
                if (OnNewProfile != null)
                {
                    OnNewProfile(sender, eventArgs);
                }

                return eventArgs;
            }

            internal DeleteProfilesEventArgs FireDeleteProfiles(object sender, List<DeserializationProfile> profiles, bool prompt)
            {
                DeleteProfilesEventArgs eventArgs = new DeleteProfilesEventArgs(profiles, prompt);
                if (OnDeleteProfiles != null)
                {
                    OnDeleteProfiles(sender, eventArgs);
                }
                return eventArgs;
            }

            internal void FireCopyProfiles(object sender, List<DeserializationProfile> profiles)
            {
                if (OnCopyProfiles != null)
                {
                    OnCopyProfiles(sender, new CopyProfilesEventArgs(profiles));
                }
            }

            /// <summary>
            /// The handler receives the name of the profile to paste after, or null when no profile
            /// is selected.
            /// </summary>
            internal PasteProfileEventArgs FirePasteProfiles(object sender, DeserializationProfile afterProfile)
            {
                PasteProfileEventArgs eventArgs = null;
                if (afterProfile != null)
                {
                    eventArgs = new PasteProfileEventArgs(afterProfile.Name);
                }
                else
                {
                    eventArgs = new PasteProfileEventArgs(null);
                }

                if (OnPasteProfile != null)
                {
                    OnPasteProfile(sender, eventArgs);
                }

                return eventArgs;
            }
        }
        #endregion

        #region RowData
        /// <summary>
        /// Base class for every row below the root. Each row knows its profile, the owning control
        /// (for Utils and events), its index among its siblings and an identifier: the profile
        /// GUID, a file or report path, or a fixed folder name. Depth is the row's tree level and
        /// drives the same-level selection rule. By default a row isn't deletable, has no path and
        /// doesn't expand on its own.
        /// </summary>
        internal abstract class ProfileControlData : Data
        {
            public abstract string Name { get; }
            public abstract int Depth { get; }

            public ResultProcessingToolData.DeserializationProfile Profile { get; set; }
            protected ProfilesControl Parent { get; set; }

            public ResultProcessingToolData.OfflineProcessingUtilities Utils
            {
                get { return Parent.Utils; }
            }

            public override IDataForExpandAll DataForExpandAll
            {
                get { return new ExpandAllItemsStateInfo(this); }
            }

            public override bool ExpandByDefault
            {
                get { return false; }
            }

            public virtual bool CanDelete
            {
                get { return false; }
            }

            public virtual string Path
            {
                get { return null; }
            }

            private string mIdentifier;
            public override string Identifier
            {
                get { return mIdentifier; }
            }

            /// <summary>
            /// Only a left button-down counts, and the event data is read as MouseEventArgs.
            /// </summary>
            protected bool IsLeftClick(TIWEvent iwEvent)
            {
                return iwEvent.Event == EventType.ButtonDown && (iwEvent.EventData as MouseEventArgs).Button == MouseButtons.Left;
            }

            public ProfileControlData(ProfilesControl parent, ResultProcessingToolData.DeserializationProfile profile, int index, string uniqueId)
            {
                this.Parent = parent;
                this.Profile = profile;
                mIdentifier = uniqueId;
                this.Index = index;
            }

            /// <summary>
            /// A row without its own lookup matches no child by identifier.
            /// </summary>
            public override Data GetMatchingChildData(String identifier, int index)
            {
                return null;
            }

            /// <summary>
            /// Adapter the panel walks for expand-all. It reports every row as expandable, mirrors
            /// the row's children, and returns null for an index past the last child.
            /// </summary>
            protected class ExpandAllItemsStateInfo : IDataForExpandAll
            {
                public ExpandAllItemsStateInfo(ResultProcessingTool.ProfilesControl.ProfileControlData startingData)
                {
                    mStartingData = startingData;
                }
                public ProfileControlData mStartingData;
                public bool CanExpand { get { return true; } }
                public bool CanExpandAll { get { return true; } }
                public virtual RecursionChecker CheckRecursion(List<object> recursionCheckingList)
                {
                    return new RecursionChecker();
                }

                public int NumChildren
                {
                    get
                    {
                        //Must initialize report locations before accessing number of children.
                        if (this.mStartingData is ProcessedFileData)
                        {
                            (this.mStartingData as ProcessedFileData).InitializeReportLocations();
                        }
                        return this.mStartingData.GetNumChildren();
                    }
                }

                /// <summary>
                /// The hint is only the direct child count.
                /// </summary>
                public int NumDescendentsHint
                {
                    get { return this.mStartingData.GetNumChildren(); }
                }
                public IDataForExpandAll GetChild(int index)
                {
                    if (index < mStartingData.GetNumChildren())
                    {
                        return new ExpandAllItemsStateInfo(this.mStartingData.GetChild(index) as ProfileControlData);
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Root of the tree: one ProfileData per profile, created on demand with its list index. It
        /// draws nothing itself, since MessageItem is empty, and lists every profile as expanded by
        /// default.
        /// </summary>
        internal class ProfileCollectionData : Data
        {
            protected ProfilesControl Parent { get; set; }
            private ProfileCollection ProfileCollection { get; set; }

            public ProfileCollectionData(ProfilesControl parent, ProfileCollection profiles)
            {
                this.Parent = parent;
                this.ProfileCollection = profiles;
            }

            public override int GetNumChildren()
            {
                return ProfileCollection.Profiles.Count;
            }

            public override Data CreateChildData(int num)
            {
                return new ProfileData(Parent, ProfileCollection.Profiles[num], num);
            }

            public override void MessageItem(ref TIWMsg msg)
            {
            }

            public override IEnumerable<Data> GetChildrenExpandedByDefault()
            {
                List<Data> data = new List<Data>();

                for (int i = 0; i < GetNumChildren(); i++)
                {
                    data.Add(GetChild(i));
                }

                return data;
            }

            /// <summary>
            /// Tries the cached index first, then scans for the GUID. If profile X moved from index
            /// 2 to 0, the check at index 2 fails and the scan returns child 0. A GUID that is no
            /// longer present gives null.
            /// </summary>
            public override Data GetMatchingChildData(String identifier, int index)
            {
                DeserializationProfile profile = index < this.ProfileCollection.Profiles.Count ? this.ProfileCollection.Profiles[index] : null;
                if (profile != null && profile.GUID == identifier)
                {
                    return this.GetChild(index);
                }

                int resultsIndex = 0;
                foreach (DeserializationProfile prof in this.ProfileCollection.Profiles)
                {
                    if (prof.GUID == identifier)
                    {
                        return GetChild(resultsIndex);
                    }

                    resultsIndex++;
                }
                return null;
            }
        }

        /// <summary>
        /// Profile row at depth 1, drawn bold on the control colour and read-only apart from the
        /// name editor. Its four children are built once in the constructor, and CreateChildData
        /// returns those same objects at the fixed indices below.
        /// </summary>
        internal class ProfileData : ProfileControlData
        {
            /// <summary>
            /// Fixed child positions. SelectFile, SelectReport and ExpandAllGetRow address the
            /// folders by these indices.
            /// </summary>
            internal const int RESULT_PROCESSING_INDEX = 0;
            internal const int INBOX_INDEX = 1;
            internal const int OUTBOX_INDEX = 2;
            internal const int CALLBACKS_INDEX = 3;

            private ResultProcessingConfigurationData ResultProcessingConfigurationData { get; set; }
            private InboxData InboxData { get; set; }
            private OutboxData OutboxData { get; set; }
            private CallbacksFileData CallbacksFileData { get; set; }

            public override int Depth
            {
                get { return 1; }
            }

            public ProfileData(
                ProfilesControl parent,
                DeserializationProfile profile,
                int index)
                : base(parent, profile, index, profile.GUID)
            {
                ResultProcessingConfigurationData = new ResultProcessingConfigurationData(Parent, Profile, RESULT_PROCESSING_INDEX);
                InboxData = new InboxData(Parent, Profile, INBOX_INDEX);
                OutboxData = new OutboxData(Parent, Profile, OUTBOX_INDEX);
                CallbacksFileData = new CallbacksFileData(Parent, Profile, CALLBACKS_INDEX);
            }

            public override bool ExpandByDefault
            {
                get { return true; }
            }

            public override RowOptionFlags RowOptions
            {
                get { return RowOptionFlags.ReadOnlyRow; }
            }

            public override void GetTextAttributes(TIWTextAttributes textAttr)
            {
                textAttr.fStyle = System.Drawing.FontStyle.Bold;
            }

            public override System.Drawing.Color GetBackgroundColor(
                int columnId,
                out bool useHatchBrush,
                out System.Drawing.Drawing2D.HatchStyle hatchStyle)
            {
                useHatchBrush = false;
                hatchStyle = System.Drawing.Drawing2D.HatchStyle.Percent05;
                return System.Drawing.SystemColors.Control;
            }

            public override string Name
            {
                get { return Profile.Name; }
            }

            public override int GetNumChildren()
            {
                return 4;
            }

            public override Data CreateChildData(int num)
            {
                switch (num)
                {
                    case RESULT_PROCESSING_INDEX:
                        return ResultProcessingConfigurationData;
                    case INBOX_INDEX:
                        return InboxData;
                    case OUTBOX_INDEX:
                        return OutboxData;
                    case CALLBACKS_INDEX:
                        return CallbacksFileData;
                }

                return null;
            }

            public override void MessageItem(ref TIWMsg msg)
            {
                VariableTextInputWindow.GetSink().Message(ref msg, new TIWElementArgs(1, 1, 2));
            }

            public override InputWindow CreateInputWindow(TIWCreate createStruct)
            {
                if (createStruct.columnId == (int)ColumnId.Name)
                {
                    return new VariableTextInputWindow(createStruct, new TIWEditorArgs(true, false), new TIWElementArgs(1, 1, 2), VariableTextInputWindow.TextItemType.EditBoxCtl);
                }
                return base.CreateInputWindow(createStruct);
            }

            /// <summary>
            /// The Activate and Pause elements get tooltips. While the in-place editor shows a
            /// profile that is pausing, meaning no longer Active but still ActiveOrProcessing, the
            /// text becomes a pausing message; otherwise it is the plain name.
            /// </summary>
            public override string GetStringValue(TIWValueArgs args)
            {
                if (args.ControlID == (ElementId)eControlIds.IDC_PROFILE_NAME_ACTIVATE)
                {
                    args.ValueContext = ValueContext.ElementTooltip;
                    return Parent.Utils.Translate("ACTIVATE");
                }
                else if (args.ControlID == (ElementId)eControlIds.IDC_PROFILE_NAME_PAUSE)
                {
                    args.ValueContext = ValueContext.ElementTooltip;
                    return Parent.Utils.Translate("PAUSE");
                }
                else if (args.ValueContext == ValueContext.InPlaceEditor && !Profile.Active && Profile.ActiveOrProcessing)
                {
                    return Parent.Utils.Translate("PAUSING_PROFILE", Profile.Name);
                }
                return Profile.Name;
            }

            /// <summary>
            /// Status icon precedence: errors first, then processing, then active and waiting, and
            /// otherwise paused.
            /// </summary>
            public override void GetImages(TIWImageArgs args)
            {
                if (args.columnId == (int)ColumnId.Name)
                {
                    args.ImageList = TSImages.ImageList;
                    switch (args.ctlId)
                    {
                        case (ElementId)eControlIds.IDC_PROFILE_NAME_ACTIVATE:
                            args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\profilestate_activate.ico"));
                            break;
                        case (ElementId)eControlIds.IDC_PROFILE_NAME_PAUSE:
                            args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\profilestate_pause.ico"));
                            break;
                        case (ElementId)eControlIds.IDC_PROFILE_NAME:
                            if (Profile.FilesWithErrors)
                            {
                                args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\profile_errors.ico"));
                            }
                            else if (Profile.FilesProcessing)
                            {
                                args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\profile_active.ico"));
                            }
                            else if (Profile.Active)
                            {
                                args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\profile_active_waiting.ico"));
                            }
                            else
                            {
                                args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\profile_paused.ico"));
                            }
                            break;
                    }
                }
            }

            /// <summary>
            /// Activation can throw, and the error is shown in a message box; pausing is assigned
            /// directly. Events other than a left button-down go to the base handler.
            /// </summary>
            public override void InputWindowEvent(TIWEvent iwEvent)
            {
                if (this.IsLeftClick(iwEvent))
                {
                    if (iwEvent.ControlID == (ElementId)eControlIds.IDC_PROFILE_NAME_ACTIVATE)
                    {
                        try
                        {
                            Profile.Active = true;
                        }
                        catch (Exception e)
                        {
                            Utils.ShowErrorMessageBox(e.Message, null);
                        }
                    }
                    else if(iwEvent.ControlID == (ElementId)eControlIds.IDC_PROFILE_NAME_PAUSE)
                    {
                        Profile.Active = false;
                    }
                }
                else
                {
                    base.InputWindowEvent(iwEvent);
                }
            }

            /// <summary>
            /// Exactly one of Activate and Pause is enabled, chosen by the Active flag.
            /// </summary>
            public override bool GetEnabled(TIWEnabledAttributes args)
            {
                if (args.columnId == (int)ColumnId.Name)
                {
                    if (args.ControlID == (ElementId)eControlIds.IDC_PROFILE_NAME_ACTIVATE)
                    {
                        return !Profile.Active;
                    }
                    else if (args.ControlID == (ElementId)eControlIds.IDC_PROFILE_NAME_PAUSE)
                    {
                        return Profile.Active;
                    }
                }
                return base.GetEnabled(args);
            }

            /// <summary>
            /// Renames the profile from the Name column. If the setter throws, the message is shown
            /// while LockUpdatingProfileRoot is held, so refreshes requested in the meantime go
            /// through the timer instead of rebuilding the tree under the editor; the lock is
            /// released in finally. Returns false for a rejected name or for any other column.
            /// </summary>
            public override bool SetStringValue(TIWValueArgs args, string str)
            {
                if (args.columnId == (int)ColumnId.Name)
                {
                    try
                    {
                        this.Profile.Name = str;
                        return true;
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            this.Parent.LockUpdatingProfileRoot = true;
                            Utils.ShowErrorMessageBox(e.Message, null);
                        }
                        finally
                        {
                            this.Parent.LockUpdatingProfileRoot = false;
                        }
                    }
                }
                return false;
            }

            //If we ever call GetMatchingChildData, it means we are here, the last step in the traversal.
            //Therefore, indexes are correct from cached row data and we can just directly fetch it as long
            //as we ensure the index isn't out of bounds for some reason.
            public override Data GetMatchingChildData(String identifier, int index)
            {
                return GetChild(index);
            }
        }

        /// <summary>
        /// Shows the profile's configuration set in a drop-down with New and Edit buttons. The
        /// Value column is disabled while the profile is active or processing.
        /// </summary>
        internal class ResultProcessingConfigurationData : ProfileControlData
        {
            public override int Depth
            {
                get { return 2; }
            }

            public ResultProcessingConfigurationData(ProfilesControl parent, DeserializationProfile profile, int index)
                : base(parent, profile, index, profile.ResultProcessingConfigurationSet.GUID)
            {
            }

            public override string Name
            {
                get { return "Configuration Set"; }
            }

            public override int GetNumChildren()
            {
                return 0;
            }

            public override Data CreateChildData(int num)
            {
                return null;
            }

            public override bool GetEnabled(TIWEnabledAttributes args)
            {
                if (args.columnId == (int)ColumnId.Value)
                {
                    return !Profile.ActiveOrProcessing;
                }
                return base.GetEnabled(args);
            }

            public override void MessageItem(ref TIWMsg msg)
            {
                switch ((ColumnId)msg.columnId)
                {
                    case ColumnId.Name:
                        VariableTextInputWindow.GetSink().Message(ref msg, new TIWElementArgs(0, 1, 0, 0));
                        break;
                    case ColumnId.Value:
                        VariableComboBoxInputWindow.GetSink().Message(ref msg, new TIWElementArgs(0, 1, 2));
                        break;
                }
            }

            /// <summary>
            /// Tooltips come first: while the profile runs, the Value column explains that it can't
            /// be edited, and the New and Edit elements get their own tooltips. Otherwise the set's
            /// name is shown.
            /// </summary>
            public override string GetStringValue(TIWValueArgs args)
            {
                switch ((ColumnId)args.columnId)
                {
                    case ColumnId.Name:
                        return Parent.Utils.Translate("USING_CONFIGURATION");
                    case ColumnId.Value:
                        if (Profile.ActiveOrProcessing && args.ValueContext == ValueContext.Tooltip)
                        {
                            args.ValueContext = ValueContext.ElementTooltip;
                            return Parent.Utils.Translate("CANNOT_EDIT_WHILE_RUNNING");
                        }
                        else if (args.ControlID == (ElementId)eControlIds.IDC_CONFIGURATION_NEW)
                        {
                            args.ValueContext = ValueContext.ElementTooltip;
                            return Parent.Utils.Translate("NEW_CONFIGURATION");
                        }
                        else if (args.ControlID == (ElementId)eControlIds.IDC_CONFIGURATION_EDIT)
                        {
                            args.ValueContext = ValueContext.ElementTooltip;
                            return Parent.Utils.Translate("EDIT_CONFIGURATION");
                        }
                        return Profile.ResultProcessingConfigurationSet.Name;
                }
                return "";
            }

            /// <summary>
            /// itemData is the ConfigurationSet stored in the drop-down's ValuePair. After it is
            /// assigned, a warning is shown if the set has an offline results configuration.
            /// </summary>
            public override bool SetObjectValue(TIWValueArgs args, object itemData)
            {
                if (args.columnId == (int)ColumnId.Value)
                {
                    Profile.ResultProcessingConfigurationSet = (ConfigurationSet)itemData;
                    if (Profile.ResultProcessingConfigurationSet.HasOfflineResultsConfiguration)
                    {
                        string message = Utils.Translate("WARN_SELECTED_CONFIGURATION_HAS_OFFLINE_RESULTS");
                        Utils.ShowWarningMessageBox(message, MessageBoxButtons.OK, MessageBoxDefaultButton.Button1);
                    }
                    return true;
                }
                return base.SetObjectValue(args, itemData);
            }

            //Create our own dropdown because ReloadContents is buggy when trying to choose "New Profile" and expects a valid value.
            public override InputWindow CreateInputWindow(TIWCreate createStruct)
            {
                if (createStruct.columnId == (int)ColumnId.Value)
                {
                    // Lists every configuration set by name, each carrying the set itself as item
                    // data for SetObjectValue.
                    IList<ConfigurationSet> configurationSets = Utils.GetConfigurationSets();
                    List<ValuePair> valuePairs = new List<ValuePair>(configurationSets.Count);
                    foreach (ConfigurationSet set in configurationSets)
                    {
                        valuePairs.Add(new ValuePair(set.Name, set));
                    }

                    TIWDropListArgs dropListArgs = new TIWDropListArgs(valuePairs.ToArray());
                    return new VariableComboBoxInputWindowEx(createStruct, dropListArgs, new TIWElementArgs(0, 1, 2));
                }
                return base.CreateInputWindow(createStruct);
            }

            public override void GetImages(TIWImageArgs args)
            {
                if (args.columnId == (int)ColumnId.Value)
                {
                    args.ImageList = TSImages.ImageList;
                    if (args.ctlId == (ElementId)eControlIds.IDC_CONFIGURATION_NEW)
                    {
                        args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\configset_new.ico"));
                    }
                    else if (args.ctlId == (ElementId)eControlIds.IDC_CONFIGURATION_EDIT)
                    {
                        args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\configset_edit.ico"));
                    }
                }
            }

            /// <summary>
            /// New and Edit raise the host's dialog events with the current set name. Other clicks
            /// go to the base handler.
            /// </summary>
            public override void InputWindowEvent(TIWEvent iwEvent)
            {
                if (this.IsLeftClick(iwEvent))
                {
                    if (iwEvent.ControlID == (ElementId)eControlIds.IDC_CONFIGURATION_NEW)
                    {
                        this.Parent.mEventsHelper.FireShowConfigurationsDialog(this.Parent, this.Profile, this.Profile.ResultProcessingConfigurationSet.Name);
                    }
                    else if (iwEvent.ControlID == (ElementId)eControlIds.IDC_CONFIGURATION_EDIT)
                    {
                        this.Parent.mEventsHelper.FireShowEditConfigurationDialog(this.Parent, this.Profile, this.Profile.ResultProcessingConfigurationSet.Name);
                    }
                    else
                    {
                        base.InputWindowEvent(iwEvent);
                    }
                }
                else
                {
                    base.InputWindowEvent(iwEvent);
                }
            }
        }

        //Used to display empty items in subcategories, i.e. if there are no report files to display.
        internal class EmptyData : ProfileControlData
        {
            public override string Name
            {
                get { return "Empty"; }
            }

            public override RowOptionFlags RowOptions
            {
                get { return RowOptionFlags.ReadOnlyRow; }
            }

            public EmptyDataType Type { get; set; }
            /// <summary>
            /// Inbox and outbox placeholders sit at file depth 3 and report placeholders at depth
            /// 4, the depths of the rows they stand in for, so they follow the same-level selection
            /// rule.
            /// </summary>
            public override int Depth
            {
                get 
                {
                    if(Type != EmptyDataType.Report)
                    {
                        return 3;
                    }

                    return 4;
                }
            }

            /// <summary>
            /// Placeholders take index 0 and an empty identifier.
            /// </summary>
            public EmptyData(ProfilesControl parent, DeserializationProfile profile, EmptyDataType type)
                : base(parent, profile, 0, string.Empty)
            {
                this.Type = type;
            }

            public override void MessageItem(ref TIWMsg msg)
            {
                if (msg.columnId == (int)ColumnId.Name)
                {
                    VariableTextInputWindow.GetSink().Message(ref msg, new TIWElementArgs(0, 1, 0));
                }
            }

            /// <summary>
            /// Inbox and outbox placeholders share one text, and report placeholders have their
            /// own.
            /// </summary>
            public override string GetStringValue(TIWValueArgs args)
            {
                if (args.columnId == (int)ColumnId.Name)
                {
                    if (Type == EmptyDataType.Inbox || Type == EmptyDataType.Report || Type == EmptyDataType.Outbox)
                    {
                        return Utils.Translate(
                            Type == EmptyDataType.Inbox ? "NO_RESULTS_FILES" :
                            Type == EmptyDataType.Outbox ? "NO_RESULTS_FILES" :
                            "NO_REPORT_FILES");
                    }
                }

                return "";
            }

            public override Data CreateChildData(int num)
            {
                return null;
            }

            public override int GetNumChildren()
            {
                return 0;
            }

            public override void GetImages(TIWImageArgs args)
            {
            }

            /// <summary>
            /// A drop on an empty inbox or outbox uses the same test as the folder row. Report
            /// placeholders leave the effect unchanged.
            /// </summary>
            public override void QueryDragEffect(DragEventArgs drgEvent)
            {
                switch (Type)
                {
                    case (EmptyData.EmptyDataType.Inbox):
                        Func<DragDropData, bool> dropCheckingFunc = Parent.GetDragDropCheckingFunction(true, Profile);
                        Parent.QueryDragEffect(drgEvent, dropCheckingFunc);
                        break;
                    case (EmptyData.EmptyDataType.Outbox):
                        dropCheckingFunc = Parent.GetDragDropCheckingFunction(false, Profile);
                        Parent.QueryDragEffect(drgEvent, dropCheckingFunc);
                        break;
                    default:
                        break;
                }
            }

            public enum EmptyDataType
            {
                Inbox,
                Outbox,
                Report
            }
        }

        /// <summary>
        /// Inbox folder row at depth 2. The Name shows the file count, and the Value shows the
        /// folder with a browse button that is disabled while the profile runs.
        /// </summary>
        internal class InboxData : ProfileControlData
        {
            public int NumChildren { get { return mNumChildren; } }
            private readonly int mNumChildren;

            public override string Path
            {
                get { return Profile.InboxDirectory; }
            }

            public override string Name
            {
                get { return "Inbox"; }
            }

            public override int Depth
            {
                get { return 2; }
            }

            public InboxData(ProfilesControl parent, DeserializationProfile profile, int index)
                : base(parent, profile, index, "Inbox")
            {
                int count = Profile.UnprocessedFiles.Count;
                // The child count is fixed when the row is built: 0 files give 1 child (an
                // EmptyData placeholder), and 3 files give 3. Later changes to the list appear
                // once SetRootProfileCollection rebuilds the rows.
                mNumChildren = (count == 0) ? 1 : count;
            }

            public override void MessageItem(ref TIWMsg msg)
            {
                switch ((ColumnId)msg.columnId)
                {
                    case ColumnId.Name:
                        VariableTextInputWindow.GetSink().Message(ref msg, new TIWElementArgs(0, 1, 0));
                        break;
                    case ColumnId.Value:
                        VariableTextInputWindow.GetSink().Message(ref msg, new TIWElementArgs(0, 1, 1));
                        break;
                }
            }

            public override bool GetEnabled(TIWEnabledAttributes args)
            {
                if (args.columnId == (int)ColumnId.Value)
                {
                    if (Profile.ActiveOrProcessing)
                    {
                        return false;
                    }
                }

                return base.GetEnabled(args);
            }

            public override string GetStringValue(TIWValueArgs args)
            {
                switch ((ColumnId)args.columnId)
                {
                    case ColumnId.Name:
                        return Parent.Utils.Translate("INBOX", Profile.UnprocessedFiles.Count);
                    case ColumnId.Value:
                        if (args.ControlID == (ElementId)eControlIds.IDC_INBOX_BROWSE)
                        {
                            args.ValueContext = ValueContext.ElementTooltip;
                            if (Profile.ActiveOrProcessing)
                            {
                                return Parent.Utils.Translate("CANNOT_EDIT_WHILE_RUNNING");
                            }
                            return Parent.Utils.Translate(OfflineProcessingConstants.PROFILES_CONTROL_BROWSE);
                        }
                        return Profile.InboxDirectory;
                }
                return "";
            }

            public override int GetNumChildren()
            {
                return NumChildren;
            }

            /// <summary>
            /// Each file becomes an UnprocessedFileData with its list index, and a null entry
            /// becomes a placeholder.
            /// </summary>
            public override Data CreateChildData(int num)
            {
                if (Profile.UnprocessedFiles.Count == 0)
                {
                    return new EmptyData(Parent, Profile, EmptyData.EmptyDataType.Inbox);
                }

                UnprocessedFile file = Profile.UnprocessedFiles[num];
                if (file != null)
                {
                    return new UnprocessedFileData(Parent, num, file, Profile);
                }
                else
                {
                    return new EmptyData(Parent, Profile, EmptyData.EmptyDataType.Inbox);
                }
            }

            public override InputWindow CreateInputWindow(TIWCreate createStruct)
            {
                switch ((ColumnId)createStruct.columnId)
                {
                    case ColumnId.Name:
                        return new VariableTextInputWindowEx(createStruct, new TIWElementArgs(0, 1, 0));
                    case ColumnId.Value:
                        return new VariableTextInputWindowEx(createStruct, new TIWElementArgs(0, 1, 1));
                }
                return base.CreateInputWindow(createStruct);
            }

            public override void GetImages(TIWImageArgs args)
            {
                if (args.columnId == (int)ColumnId.Value && args.ctlId == (ElementId)eControlIds.IDC_INBOX_BROWSE)
                {
                    args.ImageList = TSImages.ImageList;
                    args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\ni_browse.ico"));
                }
            }

            /// <summary>
            /// A left click opens the folder dialog at the current inbox. A chosen folder is
            /// assigned, and a failure in the setter is shown as an error; cancelling changes
            /// nothing.
            /// </summary>
            public override void InputWindowEvent(TIWEvent iwEvent)
            {
                if (this.IsLeftClick(iwEvent))
                {
                    string newPath = Utils.DisplayBrowseFolderDialog(Profile.InboxDirectory);
                    if (newPath != null)
                    {
                        try
                        {
                            Profile.InboxDirectory = newPath;
                        }
                        catch (Exception e)
                        {
                            Utils.ShowErrorMessageBox(e.Message, null);
                        }
                    }
                }
            }

            public override void QueryDragEffect(DragEventArgs drgEvent)
            {
                Func<DragDropData, bool> dropCheckingFunc = Parent.GetDragDropCheckingFunction(true, Profile);
                Parent.QueryDragEffect(drgEvent, dropCheckingFunc);
            }

            public override Data GetMatchingChildData(string identifier, int index)
            {
                if (this.Profile.UnprocessedFiles.Count != 0)
                {
                    // Holds the list's SyncRoot, so the index found is still valid when the child
                    // is fetched.
                    lock (this.Profile.UnprocessedFiles.SyncRoot)
                    {
                        int possibleIndex;
                        //If TryGetIndex is true, the index changed and we must update it.
                        if (this.Profile.UnprocessedFiles.TryGetIndex(identifier, out possibleIndex))
                        {
                            return this.GetChild(possibleIndex);
                        }
                        return null;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Inbox file row at depth 3, identified by its path. It can be deleted unless it is still
        /// WaitingForReady, and its label and tooltip come from the file's processing state.
        /// </summary>
        internal class UnprocessedFileData : ProfileControlData
        {
            public UnprocessedFile File { get; set; }

            public override string Name
            {
                get { return File.FilePath; }
            }

            public override string Path
            {
                get { return File.FilePath; }
            }

            public override bool CanDelete
            {
                get { return File.ProcessingState != ProcessingState.WaitingForReady; }
            }

            public override RowOptionFlags RowOptions
            {
                get { return RowOptionFlags.DisplayNumerically | RowOptionFlags.ReadOnlyRow; }
            }

            public override int Depth { get { return 3; } }

            public UnprocessedFileData(ProfilesControl parent, int index, UnprocessedFile file, DeserializationProfile profile)
                : base(parent, profile, index, file.FilePath)
            {
                this.File = file;
            }

            public override void MessageItem(ref TIWMsg msg)
            {
                if (msg.columnId == (int)ColumnId.Name)
                {
                    VariableTextInputWindow.GetSink().Message(ref msg, new TIWElementArgs(1, 1, 0));
                }
            }

            public override InputWindow CreateInputWindow(TIWCreate createStruct)
            {
                if (createStruct.columnId == (int)ColumnId.Name)
                {
                    return new VariableTextInputWindowEx(createStruct, new TIWElementArgs(1, 1, 0));
                }
                else
                {
                    return base.CreateInputWindow(createStruct);
                }
            }

            /// <summary>
            /// Live progress text is used only while the file is processing with a processor
            /// attached. Every other state shows the queued text.
            /// </summary>
            public string GetProgressText()
            {
                if (File.SerializedResultsProcessor != null && File.ProcessingState == ProcessingState.Processing)
                {
                    return File.SerializedResultsProcessor.LastProgressDisplayText.Trim();
                }
                else
                {
                    return Utils.Translate("PROCESSING_STATUS_QUEUED");
                }
            }

            /// <summary>
            /// Tooltip lines: the path, the TSR ID, then a blank line and a state message when
            /// there is one. ForceProcessing adds its extra information only when that text is
            /// non-empty. The ID isn't read for a file still WaitingForReady; a not-ready text
            /// takes its place.
            /// </summary>
            public string GetTooltipForProcessingState()
            {
                string fileStateMessage = string.Empty;
                string fileName = string.Empty;

                switch (File.ProcessingState)
                {
                    case ProcessingState.Error:
                    case ProcessingState.SequenceFailedToExecute:
                        fileStateMessage = File.SerializedResultsProcessor.Exception.Message;
                        break;
                    case ProcessingState.ErrorFileMove:
                    case ProcessingState.PostProcessCallbackFailed:
                    case ProcessingState.ProcessingReports:
                    case ProcessingState.TimedOut:
                        fileStateMessage = File.AdditionalProcessingStateInformation;
                        break;
                    case ProcessingState.ForceProcessing:
                        if (File.AdditionalProcessingStateInformation != string.Empty)
                        {
                            fileStateMessage = File.AdditionalProcessingStateInformation;
                        }
                        break;
                    case ProcessingState.MissingData:
                        fileName = LongPath.GetFileName(File.FilePath);
                        fileStateMessage = Utils.Translate("PROCESSING_MISSING_DATA", fileName);
                        break;
                    case ProcessingState.QueuedForceStart:
                        fileStateMessage = Utils.Translate("QUEUED_FORCING_START");
                        break;
                    case ProcessingState.WaitingForReady:
                        fileName = LongPath.GetFileName(File.FilePath);
                        fileStateMessage = Utils.Translate("FILE_NOT_READY_STATUS", fileName);
                        break;
                }

                string tsrID = "";
                if (File.ProcessingState != ProcessingState.WaitingForReady)
                {
                    tsrID = OfflineProcessingUtilities.GetRawResultsFileID(Parent.Engine, File.FilePath);
                }
                else
                {
                    tsrID = OfflineProcessingUtilities.Translate(Parent.Engine, "PROCESSING_STATUS_NOT_READY");
                }
                string tsrIDLabel = Utils.Translate("TSR_ID", tsrID);

                if (fileStateMessage.Length == 0)
                {
                    return File.FilePath + "\n" + tsrIDLabel;
                }
                else
                {
                    return File.FilePath + "\n" + tsrIDLabel + "\n\n" + fileStateMessage;
                }
            }

            /// <summary>
            /// The label is "&lt;state&gt; name". For example, a queued "run1.tsr" shows the queued
            /// text in angle brackets before "run1.tsr". An empty state string leaves the bare file
            /// name.
            /// </summary>
            public string GetLabelForProcessingState()
            {
                string processingStateString = "";
                switch (File.ProcessingState)
                {
                    case ProcessingState.MissingData:
                        processingStateString = Utils.Translate("PROCESSING_STATUS_DATA_MISSING");
                        break;
                    case ProcessingState.Error:
                    case ProcessingState.SequenceFailedToExecute:
                        processingStateString = Utils.Translate("PROCESSING_STATUS_ERROR");
                        break;
                    case ProcessingState.ErrorFileMove:
                        processingStateString = Utils.Translate("PROCESSING_STATUS_MOVE_ERROR");
                        break;
                    case ProcessingState.PostProcessCallbackFailed:
                    case ProcessingState.ForceProcessing:
                        processingStateString = Utils.Translate("PROCESSING_STATUS_MOVING");
                        break;
                    case ProcessingState.WaitingForReady:
                        processingStateString = Utils.Translate("PROCESSING_STATUS_NOT_READY");
                        break;
                    default:
                        processingStateString = GetProgressText();
                        break;
                }
                string fileName = LongPath.GetFileName(File.FilePath);
                if (processingStateString.Length == 0)
                {
                    return fileName;
                }
                else
                {
                    return string.Format("<{1}> {0}", fileName, processingStateString);
                }
            }

            public override string GetStringValue(TIWValueArgs args)
            {
                if (args.ValueContext == ValueContext.Tooltip)
                {
                    return GetLabelForProcessingState() + "\n" + GetTooltipForProcessingState();
                }
                else
                {
                    return GetLabelForProcessingState();
                }
            }

            public override void GetImages(TIWImageArgs args)
            {
                if (args.columnId == (int)ColumnId.Name)
                {
                    args.ImageList = TSImages.ImageList;
                    AddImagesByFileProcessingState(args);
                }
            }

            /// <summary>
            /// States not listed here get no icon. PostProcessCallbackFailed and ForceProcessing
            /// show a different icon depending on whether the profile is active.
            /// </summary>
            private void AddImagesByFileProcessingState(TIWImageArgs args)
            {
                switch (File.ProcessingState)
                {
                    case ProcessingState.Queued:
                        args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\tsrstate_queued.ico"));
                        break;
                    case ProcessingState.QueuedForceStart:
                        args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\tsrstate_forcestart.ico"));
                        break;
                    case ProcessingState.Processing:
                        args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\tsrstate_processing.ico"));
                        break;
                    case ProcessingState.Error:
                    case ProcessingState.SequenceFailedToExecute:
                    case ProcessingState.ProcessingReports:
                    case ProcessingState.TimedOut:
                        args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\tsrstate_error.ico"));
                        break;
                    case ProcessingState.MissingData:
                        args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\tsrstate_missingdata.ico"));
                        break;
                    case ProcessingState.WaitingForReady:
                        args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\tsrstate_tsrnotready.ico"));
                        break;
                    case ProcessingState.PostProcessCallbackFailed:
                        if (Profile.Active)
                        {
                            args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\tsrstate_retrymove.ico"));
                        }
                        else
                        {
                            args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\tsrstate_movequeued.ico"));
                        }
                        break;
                    case ProcessingState.ForceProcessing:
                        if (Profile.Active)
                        {
                            args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\tsrstate_forcemove.ico"));
                        }
                        else
                        {
                            args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\tsrstate_movequeued.ico"));
                        }
                        break;
                }
            }

            public override int GetNumChildren()
            {
                return 0;
            }

            public override Data CreateChildData(int num)
            {
                return null;
            }

            /// <summary>
            /// A drop on an inbox file uses the same acceptance test as its inbox.
            /// </summary>
            public override void QueryDragEffect(DragEventArgs drgEvent)
            {
                Func<DragDropData, bool> dropCheckingFunc = Parent.GetDragDropCheckingFunction(true, Profile);
                Parent.QueryDragEffect(drgEvent, dropCheckingFunc);
            }
        }

        /// <summary>
        /// Outbox counterpart of InboxData, with the same fixed child count: 0 processed files give
        /// one placeholder.
        /// </summary>
        internal class OutboxData : ProfileControlData
        {
            public int NumChildren { get { return mNumChildren; } }
            private readonly int mNumChildren;

            public override string Path
            {
                get { return Profile.OutboxDirectory; }
            }

            public override string Name
            {
                get { return "Outbox"; }
            }

            public override int Depth
            {
                get { return 2; }
            }

            public OutboxData(ProfilesControl parent, DeserializationProfile profile, int index)
                : base(parent, profile, index, "Outbox")
            {
                int count = Profile.ProcessedFiles.Count;
                mNumChildren = (count == 0) ? 1 : count;
            }

            public override void MessageItem(ref TIWMsg msg)
            {
                switch ((ColumnId)msg.columnId)
                {
                    case ColumnId.Name:
                        VariableTextInputWindow.GetSink().Message(ref msg, new TIWElementArgs(0, 1, 0));
                        break;
                    case ColumnId.Value:
                        VariableTextInputWindow.GetSink().Message(ref msg, new TIWElementArgs(0, 1, 1));
                        break;
                }
            }

            public override string GetStringValue(TIWValueArgs args)
            {
                switch ((ColumnId)args.columnId)
                {
                    case ColumnId.Name:
                        return Parent.Utils.Translate("OUTBOX", Profile.ProcessedFiles.Count);
                    case ColumnId.Value:
                        if (args.ControlID == (ElementId)eControlIds.IDC_OUTBOX_BROWSE)
                        {
                            args.ValueContext = ValueContext.ElementTooltip;
                            if (Profile.ActiveOrProcessing)
                            {
                                return Parent.Utils.Translate("CANNOT_EDIT_WHILE_RUNNING");
                            }
                            return Parent.Utils.Translate(OfflineProcessingConstants.PROFILES_CONTROL_BROWSE);
                        }
                        return Profile.OutboxDirectory;
                }
                return "";
            }

            public override int GetNumChildren()
            {
                return NumChildren;
            }

            public override bool GetEnabled(TIWEnabledAttributes args)
            {
                if (args.columnId == (int)ColumnId.Value)
                {
                    if (Profile.ActiveOrProcessing)
                    {
                        return false;
                    }
                }

                return base.GetEnabled(args);
            }

            /// <summary>
            /// Processed files become ProcessedFileData rows, by index.
            /// </summary>
            public override Data CreateChildData(int num)
            {
                if (Profile.ProcessedFiles.Count == 0)
                {
                    return new EmptyData(Parent, Profile, EmptyData.EmptyDataType.Outbox);
                }

                ProcessedFile file = Profile.ProcessedFiles[num];
                if (file != null)
                {
                    return new ProcessedFileData(Parent, num, file, Profile);
                }
                else
                {
                    return new EmptyData(Parent, Profile, EmptyData.EmptyDataType.Outbox);
                }
            }

            public override InputWindow CreateInputWindow(TIWCreate createStruct)
            {
                switch ((ColumnId)createStruct.columnId)
                {
                    case ColumnId.Name:
                        return new VariableTextInputWindowEx(createStruct, new TIWElementArgs(0, 1, 0));
                    case ColumnId.Value:
                        return new VariableTextInputWindowEx(createStruct, new TIWElementArgs(0, 1, 1));
                }
                return base.CreateInputWindow(createStruct);
            }

            public override void GetImages(TIWImageArgs args)
            {
                if (args.columnId == (int)ColumnId.Value && args.ctlId == (ElementId)eControlIds.IDC_OUTBOX_BROWSE)
                {
                    args.ImageList = TSImages.ImageList;
                    args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\ni_browse.ico"));
                }
            }

            public override void InputWindowEvent(TIWEvent iwEvent)
            {
                if (this.IsLeftClick(iwEvent))
                {
                    string newPath = Utils.DisplayBrowseFolderDialog(Profile.OutboxDirectory);
                    if (newPath != null)
                    {
                        try
                        {
                            Profile.OutboxDirectory = newPath;
                        }
                        catch (Exception e)
                        {
                            Utils.ShowErrorMessageBox(e.Message, null);
                        }
                    }
                }
            }

            /// <summary>
            /// Outbox acceptance test: the drag must hold unprocessed files or files from another
            /// profile.
            /// </summary>
            public override void QueryDragEffect(DragEventArgs drgEvent)
            {
                Func<DragDropData, bool> dropCheckingFunc = Parent.GetDragDropCheckingFunction(false, Profile);
                Parent.QueryDragEffect(drgEvent, dropCheckingFunc);
            }

            public override Data GetMatchingChildData(string identifier, int index)
            {
                if (this.Profile.ProcessedFiles.Count != 0)
                {
                    lock (this.Profile.ProcessedFiles.SyncRoot)
                    {
                        int possibleIndex;
                        //If TryGetIndex is true, the index changed and we must update it.
                        if (this.Profile.ProcessedFiles.TryGetIndex(identifier, out possibleIndex))
                        {
                            return this.GetChild(possibleIndex);
                        }
                        return null;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Outbox file row at depth 3, always deletable. Its children are the report files, which
        /// are loaded lazily.
        /// </summary>
        internal class ProcessedFileData : ProfileControlData
        {
            public ProcessedFile File { get; set; }

            public override string Name
            {
                get { return File.FilePath; }
            }

            public override string Path
            {
                get { return File.FilePath; }
            }

            public override bool CanDelete
            {
                get { return true; }
            }

            public override RowOptionFlags RowOptions
            {
                get { return RowOptionFlags.DisplayNumerically | RowOptionFlags.ReadOnlyRow; }
            }

            public override int Depth { get { return 3; } }

            public ProcessedFileData(ProfilesControl parent, int index, ProcessedFile file, DeserializationProfile profile)
                : base(parent, profile, index, file.FilePath)
            {
                this.File = file;
            }

            public void InitializeReportLocations()
            {
                File.InitializeReportLocations();
            }

            /// <summary>
            /// Until report locations are initialized, the row reports one child, which is why
            /// every expansion path initializes them first. After loading, 0 reports give 1
            /// placeholder and n reports give n children.
            /// </summary>
            public override int GetNumChildren()
            {
                if (File.ReportLocationsInitialized)
                {
                    int count = File.ReportLocations.Count;
                    return (count == 0) ? 1 : count;
                }
                return 1;
            }

            public override Data CreateChildData(int num)
            {
                if (File.ReportLocations.Count == 0)
                {
                    return new EmptyData(Parent, Profile, EmptyData.EmptyDataType.Report);
                }
                return new ReportData(Parent, num, File.ReportLocations[num], Profile);
            }

            public override void GetImages(TIWImageArgs args)
            {
                args.ImageList = TSImages.ImageList;
                if (args.ctlId == (ElementId)eControlIds.IDC_FILE_STATUS_PROCESSED)
                {
                    args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\tsrstate_processed.ico"));
                }
            }

            public override void MessageItem(ref TIWMsg msg)
            {
                if (msg.columnId == (int)ColumnId.Name)
                {
                    VariableTextInputWindow.GetSink().Message(ref msg, new TIWElementArgs(1, 1, 0));
                }
            }

            /// <summary>
            /// The tooltip shows the file name, full path and TSR ID. The ID is looked up only for
            /// tooltips.
            /// </summary>
            public override string GetStringValue(TIWValueArgs args)
            {
                string fileName = LongPath.GetFileName(File.FilePath);

                if (args.ValueContext == ValueContext.Tooltip)
                {
                    string tsrID = OfflineProcessingUtilities.GetRawResultsFileID(Parent.Engine, File.FilePath);

                    string tsrIDLabel = Utils.Translate("TSR_ID", tsrID);

                    return fileName + "\n" + File.FilePath + "\n" + tsrIDLabel;
                }

                return fileName;
            }

            public override void QueryDragEffect(DragEventArgs drgEvent)
            {
                Func<DragDropData, bool> dropCheckingFunc = Parent.GetDragDropCheckingFunction(false, Profile);
                Parent.QueryDragEffect(drgEvent, dropCheckingFunc);
            }

            /// <summary>
            /// Report children are matched by index only.
            /// </summary>
            public override Data GetMatchingChildData(string identifier, int index)
            {
                return GetChild(index);
            }
        }

        /// <summary>
        /// Report row at depth 4 under a processed file. It is deletable, and its View button is
        /// enabled only while the report file exists.
        /// </summary>
        internal class ReportData : ProfileControlData
        {
            public string ReportPath { get; set; }

            public override string Name
            {
                get { return ReportPath; }
            }

            public override bool CanDelete
            {
                get { return true; }
            }

            public override string Path
            {
                get { return ReportPath; }
            }

            public override RowOptionFlags RowOptions
            {
                get { return RowOptionFlags.ReadOnlyRow; }
            }

            public override int Depth { get { return 4; } }

            public ReportData(ProfilesControl parent, int index, string reportPath, DeserializationProfile profile)
                : base(parent, profile, index, reportPath)
            {
                this.ReportPath = reportPath;
            }

            public override int GetNumChildren()
            {
                return 0;
            }

            public override Data CreateChildData(int num)
            {
                return null;
            }

            public override void MessageItem(ref TIWMsg msg)
            {
                if (msg.columnId == (int)ColumnId.Name)
                {
                    VariableTextInputWindow.GetSink().Message(ref msg, new TIWElementArgs(1, 1, 1));
                }
            }

            public override InputWindow CreateInputWindow(TIWCreate createStruct)
            {
                if (createStruct.columnId == (int)ColumnId.Name)
                {
                    return new VariableTextInputWindowEx(createStruct, new TIWElementArgs(1, 1, 1));
                }
                else
                {
                    return base.CreateInputWindow(createStruct);
                }
            }

            public override bool GetEnabled(TIWEnabledAttributes args)
            {
                if (args.ctlId == (ElementId)eControlIds.IDC_VIEW_REPORT)
                {
                    return LongFile.Exists(ReportPath);
                }

                return true;
            }

            /// <summary>
            /// The View element gets its own tooltip. The name gets the file name plus either the
            /// full path or a missing-report line.
            /// </summary>
            public override string GetStringValue(TIWValueArgs args)
            {
                if (args.ValueContext == ValueContext.Tooltip)
                {
                    if (args.ctlId == (ElementId)eControlIds.IDC_VIEW_REPORT)
                    {
                        args.ValueContext = ValueContext.ElementTooltip;
                        return Utils.Translate("VIEW_REPORT");
                    }
                    else
                    {
                        //Check if file exists first, since deferred data might cause it to flag correctly when all the UUTs aren't complete
                        if (!LongFile.Exists(ReportPath))
                        {
                            string missingReportMessage = Utils.Translate("REPORT_FILE_MISSING", ReportPath);
                            return LongPath.GetFileName(ReportPath) + "\n" + missingReportMessage;
                        }
                        else
                        {
                            return LongPath.GetFileName(ReportPath) + "\n" + ReportPath;
                        }
                    }
                }
                else
                {
                    return LongPath.GetFileName(ReportPath);
                }
            }

            public override void GetImages(TIWImageArgs args)
            {
                if (args.columnId == (int)ColumnId.Name)
                {
                    args.ImageList = TSImages.ImageList;
                    if (args.ctlId == (ElementId)eControlIds.IDC_FILE_STATUS_PROCESSED)
                    {
                        if (LongFile.Exists(ReportPath))
                        {
                            args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\report.ico"));
                        }
                        else
                        {
                            args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\missing_report.ico"));
                        }
                    }
                    else if (args.ctlId == (ElementId)eControlIds.IDC_VIEW_REPORT)
                    {
                        args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\view_report.ico"));
                    }
                }
            }

            /// <summary>
            /// Any left click raises ShowReport, which does nothing if the file is gone.
            /// </summary>
            public override void InputWindowEvent(TIWEvent iwEvent)
            {
                if (this.IsLeftClick(iwEvent))
                {
                    Parent.mEventsHelper.FireShowReport(Parent, ReportPath);
                }
            }
        }

        /// <summary>
        /// Callbacks sequence row at depth 2. The Value shows the file with browse and remove
        /// buttons, both disabled while the profile runs.
        /// </summary>
        internal class CallbacksFileData : ProfileControlData
        {
            private const ElementId CALLBACKS_PATH_CONTROL_ID = (ElementId)40;
            private const ElementId CALLBACKS_STATUS_IMAGE_ID = (ElementId)10;

            public override int Depth
            {
                get { return 2; }
            }

            public CallbacksFileData(ProfilesControl parent, DeserializationProfile profile, int index)
                : base(parent, profile, index, "Callbacks")
            {
            }

            public override string Name
            {
                get { return "Callbacks File"; }
            }

            /// <summary>
            /// Null when no callbacks file is set or its path is empty, which hides the path
            /// actions for this row.
            /// </summary>
            public override string Path
            {
                get
                {
                    if (Profile.CallbacksFile != null && Profile.CallbacksFile.Path.Length > 0)
                    {
                        return Profile.CallbacksFile.Path;
                    }

                    return null;
                }
            }

            public override void MessageItem(ref TIWMsg msg)
            {
                switch ((ColumnId)msg.columnId)
                {
                    case ColumnId.Name:
                        VariableTextInputWindow.GetSink().Message(ref msg, new TIWElementArgs(0, 1, 0));
                        break;
                    case ColumnId.Value:
                        VariableTextInputWindow.GetSink().Message(ref msg, new TIWElementArgs(1, 1, 2));
                        break;
                }
            }

            /// <summary>
            /// During shutdown the path element shows nothing. Tooltips report a load error for an
            /// invalid path, or the name and path when a file is set; a valid but unset file falls
            /// through to an empty string.
            /// </summary>
            public override string GetStringValue(TIWValueArgs args)
            {
                switch ((ColumnId)args.columnId)
                {
                    case ColumnId.Name:
                        return Parent.Utils.Translate("CALLBACKS_FILE");
                    case ColumnId.Value:
                        if (args.ControlID == CALLBACKS_PATH_CONTROL_ID)
                        {
                            if (Profile.ShuttingDown)
                            {
                                return string.Empty;
                            }
                            else if (args.ValueContext == ValueContext.Tooltip)
                            {
                                if (!Profile.CallbacksFile.IsValidCallbacksFilePath)
                                {
                                    args.ValueContext = ValueContext.ElementTooltip;
                                    return Parent.Utils.Translate(
                                        "ERR_COULD_NOT_LOAD_PROFILE_CALLBACKS_SEQUENCE",
                                        Profile.CallbacksFile.Path,
                                        Profile.CallbacksFile.LoadErrorMessage);
                                }
                                else if (Profile.CallbacksFile.IsSet)
                                {
                                    return LongPath.GetFileName(Profile.CallbacksFile.Path) + "\n" + Profile.CallbacksFile.Path;
                                }

                            }
                            else
                            {
                                return LongPath.GetFileName(Profile.CallbacksFile.Path);
                            }
                        }
                        else if (args.ControlID == (ElementId)eControlIds.IDC_CALLBACKS_BROWSE)
                        {
                            args.ValueContext = ValueContext.ElementTooltip;
                            if (Profile.ActiveOrProcessing)
                            {
                                return Parent.Utils.Translate("CANNOT_EDIT_WHILE_RUNNING");
                            }
                            return Parent.Utils.Translate(OfflineProcessingConstants.PROFILES_CONTROL_BROWSE);
                        }
                        else if (args.ControlID == (ElementId)eControlIds.IDC_CALLBACKS_REMOVE)
                        {
                            args.ValueContext = ValueContext.ElementTooltip;
                            if (Profile.ActiveOrProcessing)
                            {
                                return Parent.Utils.Translate("CANNOT_EDIT_WHILE_RUNNING");
                            }
                            return Parent.Utils.Translate("REMOVE_CALLBACKS_FILE");
                        }
                        break;
                }
                return "";
            }

            public override int GetNumChildren()
            {
                return 0;
            }

            public override Data CreateChildData(int num)
            {
                return null;
            }

            public override InputWindow CreateInputWindow(TIWCreate createStruct)
            {
                switch ((ColumnId)createStruct.columnId)
                {
                    case ColumnId.Name:
                        return new VariableTextInputWindowEx(createStruct, new TIWElementArgs(0, 1, 0));
                    case ColumnId.Value:
                        return new VariableTextInputWindowEx(createStruct, new TIWElementArgs(1, 1, 2));
                }
                return base.CreateInputWindow(createStruct);
            }

            public override void GetImages(TIWImageArgs args)
            {
                if (args.columnId == (int)ColumnId.Value)
                {
                    args.ImageList = TSImages.ImageList;
                    if (args.ctlId == (ElementId)eControlIds.IDC_CALLBACKS_BROWSE)
                    {
                        args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\ni_browse.ico"));
                    }
                    else if (args.ctlId == (ElementId)eControlIds.IDC_CALLBACKS_REMOVE)
                    {
                        args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\callbacks_remove.ico"));
                    }
                    else if (args.ctlId == CALLBACKS_STATUS_IMAGE_ID && Profile.CallbacksFile != null)
                    {
                        if (!Profile.CallbacksFile.IsValidCallbacksFilePath)
                        {
                            args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_OfflineProcessingUtility\\callbacks_invalid.ico"));
                        }
                    }
                }
            }

            /// <summary>
            /// Remove is enabled only when a callbacks file is set.
            /// </summary>
            public override bool GetEnabled(TIWEnabledAttributes args)
            {
                if (args.columnId == (int)ColumnId.Value)
                {
                    if (Profile.ActiveOrProcessing)
                    {
                        return false;
                    }
                    else if (args.ControlID == (ElementId)eControlIds.IDC_CALLBACKS_REMOVE && Profile.CallbacksFile != null)
                    {
                        return Profile.CallbacksFile.IsSet;
                    }
                }
                return base.GetEnabled(args);
            }

            /// <summary>
            /// Browses from the current path. A chosen sequence replaces the callbacks file;
            /// cancelling keeps the old one.
            /// </summary>
            private void SelectCallbacksWithFileDialog()
            {
                string seqPath = Utils.DisplayBrowseFileDialog(Profile.CallbacksFile.Path, "seq", "SEQ_FILE_FILTER");
                if (seqPath != null)
                {
                    Profile.CallbacksFile = new CallbacksFile(Parent.Engine, seqPath);
                }
            }

            /// <summary>
            /// After browsing, the Value editor is recreated so it shows the new file. Remove
            /// assigns a callbacks file with an empty path.
            /// </summary>
            public override void InputWindowEvent(TIWEvent iwEvent)
            {
                if (this.IsLeftClick(iwEvent))
                {
                    if (iwEvent.columnId == (int)ColumnId.Value)
                    {
                        if (iwEvent.ControlID == (ElementId)eControlIds.IDC_CALLBACKS_BROWSE)
                        {
                            SelectCallbacksWithFileDialog();
                            Parent.mProfilesPanel.RecreateInputWindow((int)ColumnId.Value);
                        }
                        else if (iwEvent.ControlID == (ElementId)eControlIds.IDC_CALLBACKS_REMOVE)
                        {
                            Profile.CallbacksFile = new CallbacksFile(Parent.Engine, string.Empty);
                        }
                    }
                }
            }
        }
        #endregion

        #region Drag/Drop Logic
        /// <summary>
        /// Drag payload: the dragged files, the names of their profiles, and one flag per file kind
        /// that the acceptance tests read.
        /// </summary>
        internal class DragDropData
        {
            public HashSet<string> ProfileNames { get; private set; }
            public List<IMovableFile> Files { get; private set; }
            public bool HasUnprocessedFiles { get; private set; }
            public bool HasProcessedFiles { get; private set; }

            public DragDropData()
            {
                this.Files = new List<IMovableFile>();
                this.ProfileNames = new HashSet<string>();
            }

            /// <summary>
            /// Rows that aren't files add nothing, so dragging a profile or folder row adds no
            /// files.
            /// </summary>
            public void AddData(ProfileControlData data)
            {
                IMovableFile file = null;
                if (data is UnprocessedFileData)
                {
                    this.HasUnprocessedFiles = true;
                    file = ((UnprocessedFileData)data).File;
                }
                else if (data is ProcessedFileData)
                {
                    this.HasProcessedFiles = true;
                    file = ((ProcessedFileData)data).File;
                }

                if (file != null)
                {
                    this.Files.Add(file);
                    this.ProfileNames.Add(data.Profile.Name);
                }
            }

            /// <summary>
            /// Compares profile names, not objects. No names gives false. Exactly one name that
            /// equals the target's name gives false. A single different name, or more than one
            /// name, gives true.
            /// </summary>
            public bool HasFilesFromOtherProfiles(DeserializationProfile profile)
            {
                if (this.ProfileNames.Count == 0)
                {
                    return false;
                }
                else if (this.ProfileNames.Count == 1 && this.ProfileNames.Contains(profile.Name))
                {
                    return false;
                }
                return true;
            }
        }
        #endregion

        /// <summary>
        /// Releases the shared image list loaded by InitializeControl on every call, whether or not
        /// disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            TSImages.ReleaseImageList();
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Designer set-up. The Index values place separators at positions 3, 9 and 16, between the
        /// four groups that CustomizeContextMenu manages. The refresh timer ticks every 1000 ms
        /// once enabled. The item texts here are keys that localization replaces.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.mnuItemSeparator1 = new System.Windows.Forms.MenuItem();
            this.mnuItemSeparator2 = new System.Windows.Forms.MenuItem();
            this.mnuItemSeparator3 = new System.Windows.Forms.MenuItem();
            this.mProfilesPanel = new DragonNet.WndPropertyPanel();
            this.mContextMenu = new System.Windows.Forms.ContextMenu();
            this.mnuItemProcessFiles = new System.Windows.Forms.MenuItem();
            this.mnuItemClearInbox = new System.Windows.Forms.MenuItem();
            this.mnuItemClearOutbox = new System.Windows.Forms.MenuItem();
            this.mnuItemRetryProcessing = new System.Windows.Forms.MenuItem();
            this.mnuItemProcessSelectedFiles = new System.Windows.Forms.MenuItem();
            this.mnuItemProcessAgain = new System.Windows.Forms.MenuItem();
            this.mnuItemMoveToOutbox = new System.Windows.Forms.MenuItem();
            this.mnuItemDeleteSelectedFiles = new System.Windows.Forms.MenuItem();
            this.mnuItemNewProfile = new System.Windows.Forms.MenuItem();
            this.mnuItemActivatePause = new System.Windows.Forms.MenuItem();
            this.mnuItemDeleteProfile = new System.Windows.Forms.MenuItem();
            this.mnuItemBrowseToFolder = new System.Windows.Forms.MenuItem();
            this.mnuItemCopyPaths = new System.Windows.Forms.MenuItem();
            this.mnuItemCopyTSRIDs = new System.Windows.Forms.MenuItem();
            this.tmrUpdatePendingProfileCollection = new System.Windows.Forms.Timer(this.components);
            this.mnuItemCopyProfile = new System.Windows.Forms.MenuItem();
            this.mnuItemCutProfile = new System.Windows.Forms.MenuItem();
            this.mnuItemPasteProfile = new System.Windows.Forms.MenuItem();
            this.SuspendLayout();
            // 
            // mnuItemSeparator1
            // 
            this.mnuItemSeparator1.Index = 3;
            this.mnuItemSeparator1.Text = "-";
            // 
            // mnuItemSeparator2
            // 
            this.mnuItemSeparator2.Index = 9;
            this.mnuItemSeparator2.Text = "-";
            // 
            // mnuItemSeparator3
            // 
            this.mnuItemSeparator3.Index = 16;
            this.mnuItemSeparator3.Text = "-";
            // 
            // mProfilesPanel
            // 
            this.mProfilesPanel.BackColor = System.Drawing.SystemColors.Window;
            this.mProfilesPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mProfilesPanel.Location = new System.Drawing.Point(0, 0);
            this.mProfilesPanel.Name = "mProfilesPanel";
            this.mProfilesPanel.ScrollPosition = new System.Drawing.Point(0, 0);
            this.mProfilesPanel.Size = new System.Drawing.Size(422, 258);
            this.mProfilesPanel.TabIndex = 3;
            this.mProfilesPanel.Resize += new System.EventHandler(this.mProfilesPanel_Resize);
            // 
            // mContextMenu
            // 
            this.mContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.mnuItemProcessFiles,
            this.mnuItemClearInbox,
            this.mnuItemClearOutbox,
            this.mnuItemSeparator1,
            this.mnuItemRetryProcessing,
            this.mnuItemProcessSelectedFiles,
            this.mnuItemProcessAgain,
            this.mnuItemMoveToOutbox,
            this.mnuItemDeleteSelectedFiles,
            this.mnuItemSeparator2,
            this.mnuItemNewProfile,
            this.mnuItemCopyProfile,
            this.mnuItemCutProfile,
            this.mnuItemPasteProfile,
            this.mnuItemActivatePause,
            this.mnuItemDeleteProfile,
            this.mnuItemSeparator3,
            this.mnuItemBrowseToFolder,
            this.mnuItemCopyPaths,
            this.mnuItemCopyTSRIDs});
            // 
            // mnuItemProcessFiles
            // 
            this.mnuItemProcessFiles.Index = 0;
            this.mnuItemProcessFiles.Text = "PROCESS_FILES";
            this.mnuItemProcessFiles.Click += new System.EventHandler(this.mnuItemProcessFiles_Click);
            // 
            // mnuItemClearInbox
            // 
            this.mnuItemClearInbox.Index = 1;
            this.mnuItemClearInbox.Text = "CLEAR_INBOX";
            this.mnuItemClearInbox.Click += new System.EventHandler(this.mnuItemClearInbox_Click);
            // 
            // mnuItemClearOutbox
            // 
            this.mnuItemClearOutbox.Index = 2;
            this.mnuItemClearOutbox.Text = "CLEAR_OUTBOX";
            this.mnuItemClearOutbox.Click += new System.EventHandler(this.mnuItemClearOutbox_Click);
            // 
            // mnuItemRetryProcessing
            // 
            this.mnuItemRetryProcessing.Index = 4;
            this.mnuItemRetryProcessing.Text = "RETRY_PROCESSING";
            this.mnuItemRetryProcessing.Click += new System.EventHandler(this.mnuItemRetryProcessing_Click);
            // 
            // mnuItemProcessSelectedFiles
            // 
            this.mnuItemProcessSelectedFiles.Index = 5;
            this.mnuItemProcessSelectedFiles.Text = "PROCESS_SELECTED_FILES";
            this.mnuItemProcessSelectedFiles.Click += new System.EventHandler(this.mnuItemProcessSelectedFiles_Click);
            // 
            // mnuItemProcessAgain
            // 
            this.mnuItemProcessAgain.Index = 6;
            this.mnuItemProcessAgain.Text = "PROCESS_AGAIN";
            this.mnuItemProcessAgain.Click += new System.EventHandler(this.mnuItemProcessAgain_Click);
            // 
            // mnuItemMoveToOutbox
            // 
            this.mnuItemMoveToOutbox.Index = 7;
            this.mnuItemMoveToOutbox.Text = "MOVE_TO_OUTBOX";
            this.mnuItemMoveToOutbox.Click += new System.EventHandler(this.mnuItemMoveToOutbox_Click);
            // 
            // mnuItemDeleteSelectedFiles
            // 
            this.mnuItemDeleteSelectedFiles.Index = 8;
            this.mnuItemDeleteSelectedFiles.Text = "DELETE_SELECTED_FILES";
            this.mnuItemDeleteSelectedFiles.Click += new System.EventHandler(this.mnuItemDeleteSelectedFiles_Click);
            // 
            // mnuItemNewProfile
            // 
            this.mnuItemNewProfile.Index = 10;
            this.mnuItemNewProfile.Text = "NEW_PROFILE";
            this.mnuItemNewProfile.Click += new System.EventHandler(this.mnuItemNewProfile_Click);
            // 
            // mnuItemActivatePause
            // 
            this.mnuItemActivatePause.Index = 14;
            this.mnuItemActivatePause.Text = "ACTIVATE_PAUSE";
            this.mnuItemActivatePause.Click += new System.EventHandler(this.mnuItemActivatePause_Click);
            // 
            // mnuItemDeleteProfile
            // 
            this.mnuItemDeleteProfile.Index = 15;
            this.mnuItemDeleteProfile.Text = "DELETE_PROFILE";
            this.mnuItemDeleteProfile.Click += new System.EventHandler(this.mnuItemDeleteProfile_Click);
            // 
            // mnuItemBrowseToFolder
            // 
            this.mnuItemBrowseToFolder.Index = 17;
            this.mnuItemBrowseToFolder.Text = "BROWSE_TO_FOLDER";
            this.mnuItemBrowseToFolder.Click += new System.EventHandler(this.mnuItemBrowseToFolder_Click);
            // 
            // mnuItemCopyPaths
            // 
            this.mnuItemCopyPaths.Index = 18;
            this.mnuItemCopyPaths.Text = "COPY_PATHS";
            this.mnuItemCopyPaths.Click += new System.EventHandler(this.mnuItemCopyPaths_Click);
            // 
            // mnuItemCopyTSRIDs
            // 
            this.mnuItemCopyTSRIDs.Index = 19;
            this.mnuItemCopyTSRIDs.Text = "COPY_TSR_IDS";
            this.mnuItemCopyTSRIDs.Click += new System.EventHandler(this.mnuItemCopyTSRIDs_Click);
            // 
            // tmrUpdatePendingProfileCollection
            // 
            this.tmrUpdatePendingProfileCollection.Interval = 1000;
            this.tmrUpdatePendingProfileCollection.Tick += new System.EventHandler(this.tmrUpdatePendingProfileCollection_Tick);
            // 
            // mnuItemCopyProfile
            // 
            this.mnuItemCopyProfile.Index = 11;
            this.mnuItemCopyProfile.Text = "COPY_PROFILE";
            this.mnuItemCopyProfile.Click += new System.EventHandler(this.mnuItemCopyProfile_Click);
            // 
            // mnuItemCutProfile
            // 
            this.mnuItemCutProfile.Index = 12;
            this.mnuItemCutProfile.Text = "CUT_PROFILE";
            this.mnuItemCutProfile.Click += new System.EventHandler(this.mnuItemCutProfile_Click);
            // 
            // mnuItemPasteProfile
            // 
            this.mnuItemPasteProfile.Index = 13;
            this.mnuItemPasteProfile.Text = "PASTE_PROFILE";
            this.mnuItemPasteProfile.Click += new System.EventHandler(this.mnuItemPasteProfile_Click);
            // 
            // ProfilesControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.mProfilesPanel);
            this.Name = "ProfilesControl";
            this.Size = new System.Drawing.Size(422, 258);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
