/*
 * Drives the example form the way a user would and reads back what it shows. A Harness makes a
 * fresh temporary folder with one subfolder and inbox per requested profile, shows the form over
 * it, and keeps the profiles control, its first child panel and the log viewer. Every other helper
 * reads or pokes that panel, reaching protected handlers and private members through reflection,
 * then calls Pump so that posted work and timers take effect before the test looks. Dialogs wraps
 * an action that opens modal windows, answers each new window from a timer, and gathers its
 * private string fields as the texts that tests check. Parallel runs are turned off for the
 * assembly, so no two tests use the clipboard, PATH, logger or open forms at once.
 */
using DragonNet;
using OfflineProcessingUtilityProfilesControl;
using ProfilesExample;
using ResultProcessingTool;
using ResultProcessingToolData;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ResultProcessingTool.Tests
{
    /// <summary>
    /// The example's form over a temporary folder of profiles, shown, with helpers to reach its rows.
    /// </summary>
    public sealed class Harness : IDisposable
    {
        /// <summary>
        /// Column ids for the panel's name and value columns; Text and the tests pass them as
        /// columnId.
        /// </summary>
        public const int Name = 100, Value = 101;
        /// <summary>
        /// Reaches the panel's protected handlers and private fields as well as public members, for
        /// Invoke and Menu.
        /// </summary>
        private static readonly BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each harness gets its own folder
        /// and leftovers from another run never collide. Each name becomes a folder holding an
        /// empty Inbox, and the form is built over the folder after they exist. Single throws
        /// unless the form holds exactly one profiles control and one log viewer.
        /// </summary>
        public Harness(params string[] profiles)
        {
            Folder = Path.Combine(Path.GetTempPath(), "rpt-" + Guid.NewGuid().ToString("N"));
            foreach (string profile in profiles)
            {
                Directory.CreateDirectory(Path.Combine(Folder, profile, "Inbox"));
            }
            Form = new ExampleForm(Folder);
            Form.Show();
            Control = Form.Controls.OfType<ProfilesControl>().Single();
            LogViewer = Form.Controls.OfType<LogViewerControl>().Single();
            // The panel must be the control's first child; the cast throws otherwise.
            Panel = (WndPropertyPanel)Control.Controls[0];
            // Lets the form finish its first layout and any posted loading before a test reads
            // rows.
            Pump();
        }

        public string Folder { get; }
        public ExampleForm Form { get; }
        public ProfilesControl Control { get; }
        public LogViewerControl LogViewer { get; }
        public WndPropertyPanel Panel { get; }
        public ProfileCollection Collection => Control.RootProfileCollection;
        public DeserializationProfile Profile(int index = 0) => Collection.Profiles[index];

        /// <summary>
        /// Both paths come from the profile, so they follow a folder the profile has been switched
        /// to rather than the one made here.
        /// </summary>
        public string Inbox(int profile = 0) => Profile(profile).InboxDirectory;
        public string Outbox(int profile = 0) => Profile(profile).OutboxDirectory;

        /// <summary>
        /// Overwrites any file of the same name and returns the full path, which tests compare
        /// against the data layer's FilePath.
        /// </summary>
        public static string WriteTsr(string folder, string name, string content)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// The text ends in END and carries an ID line equal to the file name, so the file is
        /// complete and processes cleanly; for "a.tsr" the ID is "a.tsr", which Copy TSR IDs later
        /// returns.
        /// </summary>
        public string Good(string name, int profile = 0) => WriteTsr(Inbox(profile), name, "ID=" + name + "\nStep 1 Passed\nEND\n");

        /// <summary>
        /// Processes a good file through the profile, so that it lands in the outbox with its report.
        /// </summary>
        public string Processed(string name, int profile = 0)
        {
            // The first rebuild makes the new file appear in UnprocessedFiles; without it the
            // Single lookup finds nothing and throws.
            string path = Good(name, profile);
            Rebuild();
            // forceStart is false, which is enough here because the file is complete.
            Profile(profile).Process(Profile(profile).UnprocessedFiles.Single(file => file.FilePath == path), false);
            // Rebuilds again so that the tree shows the file in the outbox with its report before
            // the caller looks.
            Rebuild();
            return Path.Combine(Outbox(profile), name);
        }

        /// <summary>
        /// Lets posted events and timers run until the condition holds or the time runs out.
        /// </summary>
        public static bool Pump(Func<bool> until = null, int milliseconds = 300)
        {
            // The loop always runs for at least the given time, and with a condition it keeps
            // going past that until the condition holds or 8000 ms pass. With the default 300 ms
            // and a condition that holds at once, it returns true after about 50 ms; with a
            // condition that never holds, it spins for 8 s and returns false.
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds || (until != null && !until() && watch.ElapsedMilliseconds < 8000))
            {
                Application.DoEvents();
                // The 50 ms floor gives a condition that is already true a few passes of the
                // message loop before the method returns.
                if (until != null && until() && watch.ElapsedMilliseconds >= 50)
                {
                    return true;
                }
                // Sleeping between passes keeps the loop from spinning a core while the data layer
                // works on other threads.
                System.Threading.Thread.Sleep(10);
            }
            // Without a condition this is true; with one it is checked one last time after the
            // time runs out.
            return until == null || until();
        }

        public void Rebuild()
        {
            // Pumping between the two updates lets events raised by the first one run, so the
            // second builds from the state they leave.
            Control.UpdateRootProfileCollection();
            Pump();
            Control.UpdateRootProfileCollection();
        }

        public int RowCount
        {
            get
            {
                // Counts by asking for rows 0, 1, 2 … until the panel throws
                // ArgumentOutOfRangeException, so an empty tree gives 0 and each call costs one
                // lookup per row.
                int count = 0;
                try
                {
                    while (true)
                    {
                        Panel.GetRowData(count);
                        count++;
                    }
                }
                catch (ArgumentOutOfRangeException)
                {
                    return count;
                }
            }
        }

        /// <summary>
        /// Reads a cell the way the panel would; element defaults to 40 and the context to the
        /// in-place editor, and tests pass ValueContext.Tooltip to read tooltips.
        /// </summary>
        public static string Text(Data data, int column = Name, int element = 40, ValueContext context = ValueContext.InPlaceEditor)
        {
            return data.GetStringValue(new TIWValueArgs { columnId = column, ControlID = (ElementId)element, ValueContext = context });
        }

        public string Text(int row, int column = Name) => Text(Panel.GetRowData(row), column);

        /// <summary>
        /// Only visible rows are listed, so children of collapsed nodes are left out.
        /// </summary>
        public List<string> Rows() => Enumerable.Range(0, RowCount).Select(row => Text(row)).ToList();

        /// <summary>
        /// The first visible row whose name text contains the given text, expanding nodes until it shows.
        /// </summary>
        public int Row(string text)
        {
            // Five passes of expanding everything reach rows up to five levels below the top.
            for (int pass = 0; pass < 5; pass++)
            {
                // Matching is by substring and the first hit wins, so "Inbox" finds the first
                // profile's inbox and "b.tsr" also matches "<Queued> b.tsr".
                int found = Rows().FindIndex(row => row.Contains(text));
                if (found >= 0)
                {
                    return found;
                }
                // Expanding from the last row up keeps the indices of the rows not yet visited
                // valid, since a node's children are inserted below it.
                foreach (int row in Enumerable.Range(0, RowCount).Reverse())
                {
                    Panel.GetRowData(row).Expand();
                }
            }
            throw new InvalidOperationException("no row " + text + " in " + string.Join(" | ", Rows()));
        }

        public Data Data(string text) => Panel.GetRowData(Row(text));

        public void Click(string text, Keys modifiers = Keys.None, int column = 0, int element = 40)
        {
            // The row is looked up, and nodes expanded if needed, before the click is built.
            Data data = Data(text);
            MouseEventArgs click = new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0);
            // ClickCell selects the row, honouring Control or Shift in modifiers; OnMouseUp is
            // raised as well because some actions wait for the button to come up.
            Panel.ClickCell(data, column, element, modifiers, click);
            Invoke(Panel, "OnMouseUp", click);
            Pump(null, 50);
        }

        public void Select(params string[] texts)
        {
            // The first click replaces the selection and the rest add to it with Control, so the
            // order of the texts is the order rows are picked.
            Click(texts[0]);
            foreach (string text in texts.Skip(1))
            {
                Click(text, Keys.Control);
            }
        }

        /// <summary>
        /// Row indices in the panel's selection order.
        /// </summary>
        public List<int> Selected => Panel.SelectedRows.ToList();

        /// <summary>
        /// Raises the panel's PrepareContextMenu, as a right click does, and returns the visible items' texts.
        /// </summary>
        public ContextMenu Menu()
        {
            // Raises the event by reading its private backing delegate and calling it directly,
            // the same way the panel does on a right click, and returns the menu the handler
            // filled in.
            PrepareContextMenuEventArgs args = new PrepareContextMenuEventArgs();
            ((Delegate)typeof(WndPropertyPanel).GetField("PrepareContextMenu", Any).GetValue(Panel)).DynamicInvoke(Panel, args);
            return args.ContextMenu;
        }

        /// <summary>
        /// Hidden items are left out, so the list shows what a user would see, including "-"
        /// separators.
        /// </summary>
        public List<string> MenuTexts() => Menu().MenuItems.Cast<MenuItem>().Where(item => item.Visible).Select(item => item.Text).ToList();

        public void MenuClick(string text)
        {
            // Matches by prefix, so "Delete Profile" matches "Delete Profile 'Line3'"; Single
            // throws when no visible item or more than one matches.
            Menu().MenuItems.Cast<MenuItem>().Single(item => item.Visible && item.Text.StartsWith(text)).PerformClick();
            Pump();
        }

        public void Key(Keys keys)
        {
            // Down then up, as a real key press delivers them; some shortcuts act on the up event
            // only.
            Invoke(Panel, "OnKeyDown", new KeyEventArgs(keys));
            Invoke(Panel, "OnKeyUp", new KeyEventArgs(keys));
            Pump(null, 50);
        }

        public static object Invoke(object target, string method, params object[] args)
        {
            // Picks the first method with that name and argument count without checking parameter
            // types, so the arguments must fit the overload that comes first.
            return target.GetType().GetMethods(Any).First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(target, args);
        }

        public List<string> LogMessages() => LogViewerTests.Messages((WndPropertyPanel)LogViewer.Controls[0]);

        public void Dispose()
        {
            // Closing before the folder is deleted lets the form stop using the profile folders.
            Form.Close();
            Form.Dispose();
            // Runs the close messages so the form is gone before the next test opens another.
            Pump(null, 50);
            try
            {
                // An IOException here is ignored, so a file still held open leaves the folder
                // behind instead of failing the test.
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Answers the modal dialogs that an action opens, and records their texts.
    /// </summary>
    public static class Dialogs
    {
        /// <summary>
        /// Depth first: each child is followed by all of its descendants before its next sibling.
        /// </summary>
        public static IEnumerable<Control> All(Control control)
        {
            return control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
        }

        /// <summary>
        /// Types the paths into an open file dialog's file name box and opens them.
        /// </summary>
        public static List<string> ChooseFiles(Action action, params string[] paths)
        {
            // Answers the file dialog with OK after filling it, and returns the texts of every
            // window it saw.
            return Answer(action, DialogResult.OK, form =>
            {
                // The exact type check skips derived combo boxes, and the drop-down style picks
                // the editable file name box.
                ComboBox fileName = All(form).OfType<ComboBox>().FirstOrDefault(box => box.GetType() == typeof(ComboBox) && box.DropDownStyle == ComboBoxStyle.DropDown);
                // When no such box exists the dialog still gets OK through Answer, with nothing
                // typed.
                if (fileName != null)
                {
                    Button open = All(form).OfType<Button>().First(button => button.Text == "Open");
                    // Opening the folder first makes the dialog change into it, so the second Open
                    // only needs bare file names.
                    fileName.Text = Path.GetDirectoryName(paths[0]);
                    open.PerformClick();
                    // Names are quoted and space-separated, which is how the dialog accepts
                    // several files at once; "x.tsr" and "y.tsr" become "\"x.tsr\" \"y.tsr\"".
                    fileName.Text = string.Join(" ", paths.Select(path => "\"" + Path.GetFileName(path) + "\""));
                    open.PerformClick();
                }
            });
        }

        public static List<string> Answer(Action action, DialogResult result = DialogResult.OK, Action<Form> fill = null)
        {
            List<string> texts = new List<string>();
            // Forms already open, such as the example form, are recorded so that only windows
            // opened by the action are answered.
            HashSet<Form> before = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            // A Forms timer ticks on this thread; while the action sits in a modal dialog, that
            // dialog's message loop delivers the ticks, and disposing the timer after the action
            // returns stops them.
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => !before.Contains(form) && form.Visible).ToList())
                    {
                        // Marking the form keeps later ticks from answering it again while it
                        // closes.
                        before.Add(form);
                        // The window's texts are taken from every non-null private string field of
                        // its own type, joined by newlines; a window with none adds nothing to the
                        // list.
                        string text = string.Join("\n", form.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                            .Where(field => field.FieldType == typeof(string)).Select(field => field.GetValue(form)).Where(value => value != null));
                        if (text.Length > 0)
                        {
                            texts.Add(text);
                        }
                        // Answered after the tick, so that a dialog which the answer opens gets its own tick.
                        form.BeginInvoke((Action)(() =>
                        {
                            fill?.Invoke(form);
                            // Setting DialogResult on a modal form closes it and returns that
                            // result from ShowDialog.
                            form.DialogResult = result;
                        }));
                    }
                };
                timer.Start();
                action();
            }
            // One entry per answered window that had text, in the order they appeared.
            return texts;
        }
    }
}
