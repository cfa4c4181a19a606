// Stand-in for the host engine's TSDotNetControls namespace (NationalInstruments.TestStand.TSDotNetControls):
// menu localization through the engine's strings, and the wait cursor.
using NationalInstruments.TestStand.Interop.API;
using System;
using System.Windows.Forms;

namespace NationalInstruments.TestStand.TSDotNetControls
{
    public class Localizer
    {
        private readonly Engine mEngine;

        public Localizer(Engine engine)
        {
            mEngine = engine;
        }

        /// <summary>
        /// Replaces each menu item's text, a key, by the engine's string for that category and key.
        /// </summary>
        public void LocalizeMenu(Menu menu, string category)
        {
            foreach (MenuItem item in menu.MenuItems)
            {
                item.Text = mEngine.GetResourceString(category, item.Text) ?? item.Text;
                LocalizeMenu(item, category);
            }
        }
    }

    /// <summary>
    /// Shows the wait cursor until disposed.
    /// </summary>
    public sealed class AutoWaitCursor : IDisposable
    {
        private readonly Cursor mPrevious = Cursor.Current;

        public AutoWaitCursor()
        {
            Cursor.Current = Cursors.WaitCursor;
        }

        public void Dispose()
        {
            Cursor.Current = mPrevious;
        }
    }
}
