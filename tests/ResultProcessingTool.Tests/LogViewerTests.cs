/*
 * Checks the log viewer: rows for messages logged before and after it is attached, level icons,
 * column widths that fill the panel, copying with Ctrl+C, stopping updates after CloseHandler, and
 * the messages the data layer logs while a profile runs. Most tests use the viewer already on the
 * harness form; the first builds its own over a fresh handler so that it controls exactly which
 * messages exist. Messages is shared with Harness.LogMessages, and a test reads the panel right
 * after logging, so a logged message replaces the panel's root without a pump.
 */
using DragonNet;
using NationalInstruments.TestStand.Interop.API;
using OfflineProcessingUtilityProfilesControl;
using ResultProcessingToolData;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ResultProcessingTool.Tests
{
    /// <summary>
    /// One test a job of the log viewer, through the example's form.
    /// </summary>
    public class LogViewerTests
    {
        /// <summary>
        /// Column ids of the viewer's panel; Level shows only an icon, so its text is empty.
        /// </summary>
        private const int Time = 100, Level = 101, Message = 102;

        /// <summary>
        /// The viewer's panel is its first child control.
        /// </summary>
        private static WndPropertyPanel Panel(LogViewerControl viewer) => (WndPropertyPanel)viewer.Controls[0];

        /// <summary>
        /// The message column of the log viewer's rows.
        /// </summary>
        internal static List<string> Messages(WndPropertyPanel panel)
        {
            List<string> messages = new List<string>();
            // Reads children by index until GetChild returns null, using the count so far as the
            // next index; a panel with no root gives an empty list.
            for (Data row = panel.RootObject?.GetChild(0); row != null; row = panel.RootObject.GetChild(messages.Count))
            {
                messages.Add(Harness.Text(row, Message));
            }
            return messages;
        }

        private static void CtrlC(WndPropertyPanel panel)
        {
            // Only the key-up handler is raised, which is where the viewer's copy acts.
            Harness.Invoke(panel, "OnKeyUp", new KeyEventArgs(Keys.Control | Keys.C));
        }

        /// <summary>
        /// Logs one message before the viewer exists and one after, then checks both rows, their
        /// icons and that column widths add up to the panel's width before and after the form
        /// grows.
        /// </summary>
        [Fact]
        public void MessagesLoggedBeforeAndAfterAttachingShowWithTimeLevelIconAndAFilledMessageColumn()
        {
            using (Harness h = new Harness("Line1"))
            {
                LogMessageHandler handler = new LogMessageHandler();
                handler.Log(LoggingLevel.Warning, "logged before");
                LogViewerControl viewer = new LogViewerControl { Dock = DockStyle.Fill };
                h.Form.Controls.Add(viewer);
                viewer.BringToFront();
                // The handler already holds "logged before", so InitializeControl must load
                // existing messages, not only new ones.
                viewer.InitializeControl(new Engine(), handler);
                WndPropertyPanel panel = Panel(viewer);
                Assert.Equal(new[] { "logged before" }, Messages(panel));
                handler.Log(LoggingLevel.Critical, "logged after");
                Harness.Pump();

                Assert.Equal(new[] { "logged before", "logged after" }, Messages(panel));
                Data first = panel.GetRowData(0);
                Assert.Equal("NI_Analyzer\\SeverityWarning.ico", ProfilesControlTests.ImageKey(first, Level, 10));
                Assert.Equal("NI_Analyzer\\SeverityError.ico", ProfilesControlTests.ImageKey(panel.GetRowData(1), Level, 10));
                Assert.Equal(string.Empty, Harness.Text(first, Level));
                Assert.NotEqual(string.Empty, Harness.Text(first, Time));

                IEnumerable<WndPropertyPanel.Column> columns = (IEnumerable<WndPropertyPanel.Column>)typeof(WndPropertyPanel)
                    .GetField("mColumns", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel);
                // The columns read from the panel's private list must fill its client width
                // exactly; widening the form by 100 pixels must keep that true once layout runs.
                Assert.Equal(panel.ClientSize.Width, columns.Sum(column => column.Width));
                h.Form.Width += 100;
                Harness.Pump();
                Assert.Equal(panel.ClientSize.Width, columns.Sum(column => column.Width));
            }
        }

        /// <summary>
        /// Ctrl+C with nothing selected, or with Shift held, must leave the clipboard as it was;
        /// with two rows selected it copies one tab-separated line per row.
        /// </summary>
        [Fact]
        public void CtrlCCopiesTheSelectedMessagesWithTheirLevelsAndNothingSelectedLeavesTheClipboard()
        {
            using (Harness h = new Harness("Line1"))
            {
                // Logs through the shared logger, which the harness form's viewer already listens
                // to.
                Logger.GetInstance().Log(LoggingLevel.Information, "first message");
                Logger.GetInstance().Log(LoggingLevel.Error, "second message");
                Harness.Pump();
                WndPropertyPanel panel = Panel(h.LogViewer);
                Clipboard.SetText("kept");
                CtrlC(panel);
                Assert.Equal("kept", Clipboard.GetText());

                // Messages from earlier setup may precede these, so the row is found by text; the
                // second message is the next row.
                int first = Messages(panel).IndexOf("first message");
                MouseEventArgs click = new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0);
                panel.ClickCell(panel.GetRowData(first), 2, 40, Keys.None, click);
                panel.ClickCell(panel.GetRowData(first + 1), 2, 40, Keys.Control, click);
                Harness.Invoke(panel, "OnKeyUp", new KeyEventArgs(Keys.Control | Keys.Shift | Keys.C));
                Assert.Equal("kept", Clipboard.GetText());
                CtrlC(panel);
                // Splitting on both CR and LF with empty entries removed turns a CRLF-separated
                // copy into exactly two lines.
                string[] lines = Clipboard.GetText().Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(2, lines.Length);
                Assert.EndsWith("\tInformation\tfirst message", lines[0]);
                Assert.EndsWith("\tError\tsecond message", lines[1]);
            }
        }

        /// <summary>
        /// Each message replaces the panel's root object at once; after CloseHandler a new message
        /// must leave the same root in place.
        /// </summary>
        [Fact]
        public void CloseHandlerStopsTheUpdates()
        {
            using (Harness h = new Harness("Line1"))
            {
                WndPropertyPanel panel = Panel(h.LogViewer);
                Data root = panel.RootObject;
                Logger.GetInstance().Log(LoggingLevel.Information, "shown");
                Assert.NotSame(root, panel.RootObject);

                h.LogViewer.CloseHandler();
                root = panel.RootObject;
                Logger.GetInstance().Log(LoggingLevel.Information, "not shown");
                Assert.Same(root, panel.RootObject);
            }
        }

        /// <summary>
        /// Activating the profile processes the inbox on its own; the test waits for the good file
        /// to reach the outbox, pauses, waits for processing to stop, then checks the logged
        /// outcomes.
        /// </summary>
        [Fact]
        public void ProcessingOutcomesAndErrorsOfTheDataLayerAreLogged()
        {
            using (Harness h = new Harness("Line1"))
            {
                // Without an ID line this file fails to process, which yields the "could not be
                // processed" message.
                Harness.WriteTsr(h.Inbox(), "bad.tsr", "no id\nEND\n");
                h.Good("good.tsr");
                h.Profile().Active = true;
                Assert.True(Harness.Pump(() => File.Exists(Path.Combine(h.Outbox(), "good.tsr"))));
                h.Profile().Active = false;
                // ActiveOrProcessing stays true until the current file finishes, so the pause
                // message is only certain after this wait.
                Harness.Pump(() => !h.Profile().ActiveOrProcessing);

                List<string> messages = h.LogMessages();
                Assert.Contains("Profile 'Line1' activated.", messages);
                Assert.Contains(messages, message => message.StartsWith("The file 'bad.tsr' could not be processed: "));
                Assert.Contains(messages, message => message.StartsWith("The file 'good.tsr' was processed; report: " + h.Outbox()));
                Assert.Contains("Profile 'Line1' paused.", messages);
            }
        }
    }
}
