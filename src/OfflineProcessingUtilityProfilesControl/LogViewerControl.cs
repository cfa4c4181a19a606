using DragonNet;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.TSUtils;
using ResultProcessingToolData;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using DotNetData = DragonNet.Data;
using DotNetWindow = DragonNet;

namespace OfflineProcessingUtilityProfilesControl
{
    /// <summary>
    /// A user control for viewing log messages.
    /// </summary>
    public class LogViewerControl : UserControl
    {
        private const int TIME_COLUMN_WIDTH = 170;
        private const int LEVEL_COLUMN_WIDTH = 50;

        private IContainer components;
        private WndPropertyPanel mLogViewerPanel;

        /// <summary>
        /// The engine that will be used by this control for configuration information.
        /// </summary>
        public Engine Engine { get; private set; }
        private OfflineProcessingUtilities Utils { get; set; }
        private Logger Logger { get; set; }
        private LogMessageHandler LogMessageHandler { get; set; }
        private bool Initialized { get; set; }

        /// <summary>
        /// Creates and initializes the log viewer control.
        /// </summary>
        public LogViewerControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initializes the log viewer control.
        /// </summary>
        /// <param name="engine"> The engine that will configure the log viewer. </param>
        /// <param name="logMessageHandler"> The handler that supplies the log messages to display. </param>
        public void InitializeControl(Engine engine, LogMessageHandler logMessageHandler)
        {
            if (engine == null)
            {
                throw new ArgumentNullException(nameof(engine));
            }

            Engine = engine;
            Utils = new OfflineProcessingUtilities(Engine);
            Logger = Logger.GetInstance();

            // AutomaticStateHandling is false in the designer setup and only switched on here,
            // once the engine is available.
            mLogViewerPanel.GridLines = true;
            mLogViewerPanel.MultiSelect = true;
            mLogViewerPanel.UseNewDataImplementation = true;
            mLogViewerPanel.AutomaticStateHandling = true;

            // Time and level columns have fixed widths; the message column takes the rest, e.g.
            // 255 - 170 - 50 = 35 pixels at the designer size, and is widened to fill the panel on
            // each refresh and resize.
            mLogViewerPanel.Columns.Add(Utils.Translate("LOG_TIME"), TIME_COLUMN_WIDTH, false, (int)ColumnId.Time);
            mLogViewerPanel.Columns.Add(Utils.Translate("LOG_LEVEL"), LEVEL_COLUMN_WIDTH, false, (int)ColumnId.Level);
            mLogViewerPanel.Columns.Add(Utils.Translate("LOG_MESSAGE"),
                mLogViewerPanel.Size.Width - TIME_COLUMN_WIDTH - LEVEL_COLUMN_WIDTH, false, (int)ColumnId.Message);

            mLogViewerPanel.KeyUp += mLogViewerPanel_KeyUp;

            // The image list must be ready before the first refresh below, because the level
            // column reads icons from it.
            TSImages.Initialize(Engine);

            LogMessageHandler = logMessageHandler;
            // The handler must be stored before subscribing, since CloseHandler later unsubscribes
            // through this property.
            LogMessageHandler.LogMessagesChanged += LogMessageHandler_LogMessagesChanged;
            // Firing once straight away shows messages logged before this control was attached.
            LogMessageHandler.FireLogMessagesChanged();

            // Set last so resize events raised during setup do not resize columns that do not yet
            // exist.
            Initialized = true;
        }

        /// <summary>
        /// Only Ctrl+C with no other modifier copies; Ctrl+Shift+C leaves Modifiers unequal to
        /// Control and is ignored.
        /// </summary>
        private void mLogViewerPanel_KeyUp(object sender, KeyEventArgs e)
        {
            // Handle copying
            if (e.KeyCode == Keys.C && e.Modifiers == Keys.Control)
            {
                DoCopySelectedMessages();
            }
        }

        private WndPropertyPanel.SelectedIndicesCollection SelectedRows
        {
            get { return mLogViewerPanel.SelectedRows; }
        }

        /// <summary>
        /// Copy the selected log messages to the clipboard.
        /// </summary>
        public void DoCopySelectedMessages()
        {
            // Copy the selected log messages
            LogMessageData logMessageData;
            StringBuilder clipboard = new StringBuilder();
            foreach (int rowIndex in SelectedRows)
            {
                logMessageData = mLogViewerPanel.GetRowData(rowIndex) as LogMessageData;
                // One line per selected row, in the order the panel reports the selection, with
                // the level translated through the engine.
                clipboard.AppendLine(logMessageData.MyLogMessage.ToTranslatedString(Engine));
            }
            // With no rows selected the clipboard is left unchanged rather than cleared.
            if (clipboard.Length > 0)
            {
                Clipboard.SetText(clipboard.ToString());
            }
        }

        /// <summary>
        /// Properly close out the log message handler event.
        /// </summary>
        public void CloseHandler()
        {
            // Call before the control goes away; otherwise the handler keeps a reference to this
            // control and keeps refreshing it.
            LogMessageHandler.LogMessagesChanged -= LogMessageHandler_LogMessagesChanged;
        }


        private void LogMessageHandler_LogMessagesChanged(IList<LogMessage> logMessages)
        {
            RefreshRootLogger(logMessages);
        }

        private void RefreshRootLogger(IList<LogMessage> logMessages)
        {
            // Open input windows are closed before the root data is replaced, as they refer to
            // rows of the old data.
            mLogViewerPanel.DestroyInputWindows();
            mLogViewerPanel.BeginUpdate();

            if (logMessages != null)
            {
                // The wrapper shares the handler's list, so rows reflect that list as it stands
                // when the panel reads it.
                LogMessagesData logMessagesData = new LogMessagesData(logMessages);
                mLogViewerPanel.RootObject = logMessagesData;
            }
            else
            {
                // A null list empties the grid instead of failing.
                mLogViewerPanel.RootObject = null;
            }

            ResizeColumnsToFillControl();

            mLogViewerPanel.EndUpdate();
        }

        private void mLogViewerPanel_Resize(object sender, EventArgs e)
        {
            // Resize can fire from the designer setup before the columns have been added in
            // InitializeControl.
            if (!Initialized)
            {
                return;
            }

            ResizeColumnsToFillControl();
        }

        private void ResizeColumnsToFillControl()
        {
            mLogViewerPanel.ResizeColumnsToFillControl((int)ColumnId.Message);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"> True if managed resources should be disposed; otherwise, false. </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            mLogViewerPanel = new WndPropertyPanel();
            SuspendLayout();
            // 
            // mLogViewerPanel
            // 
            mLogViewerPanel.AutomaticStateHandling = false;
            mLogViewerPanel.BackColor = SystemColors.Window;
            mLogViewerPanel.Dock = DockStyle.Fill;
            mLogViewerPanel.Location = new Point(0, 0);
            mLogViewerPanel.Name = "mLogViewerPanel";
            mLogViewerPanel.ScrollPosition = new Point(0, 0);
            mLogViewerPanel.Size = new Size(255, 152);
            mLogViewerPanel.TabIndex = 4;
            mLogViewerPanel.Resize += mLogViewerPanel_Resize;
            // 
            // LogViewerControl
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(mLogViewerPanel);
            Name = "LogViewerControl";
            Size = new Size(255, 152);
            ResumeLayout(false);
        }
    }

    /// <summary>
    /// Represents the method that handles a change in the list of log messages.
    /// </summary>
    /// <param name="logMessages"> The current log messages. </param>
    public delegate void LogMessagesChanged(IList<LogMessage> logMessages);

    /// <summary>
    /// A handler that receives new log messages.
    /// </summary>
    public class LogMessageHandler : ILogHandler
    {
        /// <summary>
        /// The event that fires when a new log message arrives.
        /// </summary>
        public event LogMessagesChanged LogMessagesChanged;

        private IList<LogMessage> LogMessages { get; set; }

        /// <summary>
        /// Initializes the log message handler.
        /// </summary>
        public LogMessageHandler()
        {
            LogMessages = new List<LogMessage>();
        }

        /// <summary>
        /// Provides the newest log messages to the handler.
        /// </summary>
        /// <param name="level"> The level of the log message. </param>
        /// <param name="message"> The message. </param>
        public void Log(LoggingLevel level, string message)
        {
            // Every message fires a full refresh of the grid with the whole list, so cost grows
            // with the number of messages logged.
            LogMessages.Add(new LogMessage(level, message));
            FireLogMessagesChanged();
        }

        /// <summary>
        /// Fire the LogMessagesChanged event.
        /// </summary>
        public void FireLogMessagesChanged()
        {
            // With no subscriber the event is skipped; messages are still kept and shown once a
            // viewer fires this again.
            LogMessagesChanged?.Invoke(LogMessages);
        }
    }

    /// <summary>
    /// The data for a log message.
    /// </summary>
    public class LogMessage
    {
        /// <summary>
        /// The .NET DateTime representing when the log message was created.
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// The level of the log message.
        /// </summary>
        public LoggingLevel Level { get; set; }

        /// <summary>
        /// The message, translated into the user's language.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Initializes the log message. Use this constructor if you want the time recorded to be now.
        /// </summary>
        /// <param name="level"> The level of the new log message. </param>
        /// <param name="message"> The message with string keys to translate. </param>
        public LogMessage(LoggingLevel level, string message)
        {
            // Local time at construction, not at display, is what the grid and the clipboard text
            // show.
            Time = DateTime.Now;
            Level = level;
            Message = message;
        }

        /// <summary>
        /// Overridden to return a message suitable for logging.
        /// </summary>
        /// <returns> A message suitable for logging. </returns>
        public override string ToString()
        {
            return Time.ToString(CultureInfo.CurrentCulture) + "\t" + Level.ToString() + "\t" + Message;
        }

        /// <summary>
        /// Converts a log message into a translated string.
        /// </summary>
        /// <param name="engine"> The engine to use for translation. </param>
        /// <returns> The log translated into a translated string. </returns>
        public string ToTranslatedString(Engine engine)
        {
            // The key is the upper-cased enum name, e.g. Warning gives LOGGING_LEVEL_WARNING.
            string logLevelKey = Enum.GetName(typeof(LoggingLevel), Level).ToUpperInvariant();
            string logLevel = OfflineProcessingUtilities.Translate(engine, "LOGGING_LEVEL_" + logLevelKey);
            return Time.ToString(CultureInfo.CurrentCulture) + 
                   "\t" + logLevel +
                   "\t" + Message;
        }
    }

    internal class LogMessagesData : DotNetData
    {
        private IList<LogMessage> LogMessages { get; set; }

        public LogMessagesData(IList<LogMessage> logMessages)
        {
            LogMessages = logMessages;
        }

        public override DotNetData CreateChildData(int num)
        {
            // One child per message, in list order, so the row index equals the index into the
            // list.
            return new LogMessageData(LogMessages[num]);
        }

        public override int GetNumChildren()
        {
            return LogMessages.Count;
        }

        public override void MessageItem(ref DotNetWindow.TIWMsg msg)
        {
        }
    }

    internal enum ColumnId
    {
        /// <summary>
        /// The column representing the time.
        /// </summary>
        Time = 100,

        /// <summary>
        /// The column representing the level.
        /// </summary>
        Level = 101,

        /// <summary>
        /// The column representing the message.
        /// </summary>
        Message = 102
    }

    internal class LogMessageData : DotNetData
    {
        internal LogMessage MyLogMessage { get; set; }

        public LogMessageData(LogMessage logMessage)
        {
            MyLogMessage = logMessage;
        }

        public override DotNetData CreateChildData(int num)
        {
            // Message rows are leaves: GetNumChildren returns 0, so the panel never asks for
            // children.
            throw new NotSupportedException();
        }

        public override int GetNumChildren()
        {
            return 0;
        }

        public override void MessageItem(ref DotNetWindow.TIWMsg msg)
        {
            switch ((ColumnId)msg.columnId)
            {
                case ColumnId.Time:
                    VariableTextInputWindow.GetSink().Message(
                        ref msg,
                        new DotNetWindow.TIWElementArgs(0, 1, 0, 0));
                    break;
                case ColumnId.Level:
                    // The level cell takes different element arguments from the text columns, as
                    // it shows an icon and its text is empty.
                    VariableTextInputWindow.GetSink().Message(
                        ref msg,
                        new DotNetWindow.TIWElementArgs(1, 0, 0, 0));
                    break;
                case ColumnId.Message:
                    VariableTextInputWindow.GetSink().Message(
                        ref msg,
                        new DotNetWindow.TIWElementArgs(0, 1, 0, 0));
                    break;
            }
        }

        public override string GetStringValue(DotNetWindow.TIWValueArgs args)
        {
            switch ((ColumnId)args.ColumnID)
            {
                case ColumnId.Time:
                    return MyLogMessage.Time.ToString(CultureInfo.CurrentCulture);
                case ColumnId.Level:
                    // The level is shown only as an icon from GetImages, so the cell text stays
                    // empty.
                    return string.Empty;
                case ColumnId.Message:
                    return MyLogMessage.Message;
                default:
                    return base.GetStringValue(args);
            }
        }

        public override void GetImages(DotNetWindow.TIWImageArgs args)
        {
            if (args.columnId == (int)ColumnId.Level)
            {
                args.ImageList = TSImages.ImageList;
                switch (MyLogMessage.Level)
                {
                    case LoggingLevel.Information:
                        args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_Analyzer\\SeverityInformation.ico"));
                        break;
                    case LoggingLevel.Warning:
                        args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_Analyzer\\SeverityWarning.ico"));
                        break;
                    case LoggingLevel.Error:
                    // Critical shares the error icon; any other level adds no icon and leaves the
                    // cell blank.
                    case LoggingLevel.Critical:
                        args.ImageIndices.Add(TSImages.ImageList.Images.IndexOfKey("NI_Analyzer\\SeverityError.ico"));
                        break;
                }
            }
        }
    }
}
