// Stand-in for the host engine's TSUtils namespace (NationalInstruments.TestStand.TSUtils). The icons are the
// host's art, so each image key that the two controls ask for is a blank placeholder image in the list.
using NationalInstruments.TestStand.Interop.API;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace NationalInstruments.TestStand.TSUtils
{
    public static class TSImages
    {
        private static readonly string[] Keys =
        {
            "NI_Analyzer\\SeverityError.ico", "NI_Analyzer\\SeverityInformation.ico", "NI_Analyzer\\SeverityWarning.ico",
            "callbacks_invalid.ico", "callbacks_remove.ico", "configset_edit.ico", "configset_new.ico", "missing_report.ico",
            "ni_browse.ico", "profile_active.ico", "profile_active_waiting.ico", "profile_errors.ico", "profile_paused.ico",
            "profilestate_activate.ico", "profilestate_pause.ico", "report.ico", "tsrstate_error.ico", "tsrstate_forcemove.ico",
            "tsrstate_forcestart.ico", "tsrstate_missingdata.ico", "tsrstate_movequeued.ico", "tsrstate_processed.ico",
            "tsrstate_processing.ico", "tsrstate_queued.ico", "tsrstate_retrymove.ico", "tsrstate_tsrnotready.ico",
            "view_report.ico"
        };

        private static int mUsers;

        public static ImageList ImageList { get; private set; }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Initialize(Engine engine)
        {
            mUsers++;
            if (ImageList != null)
            {
                return;
            }
            ImageList = new ImageList { ImageSize = new Size(16, 16) };
            foreach (string key in Keys)
            {
                ImageList.Images.Add(key.Contains("\\") ? key : "NI_OfflineProcessingUtility\\" + key, new Bitmap(16, 16));
            }
        }

        /// <summary>
        /// Pairs with Initialize: the list is disposed when its last user releases it (a finalizer may call this).
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void ReleaseImageList()
        {
            if (--mUsers > 0)
            {
                return;
            }
            mUsers = 0;
            ImageList?.Dispose();
            ImageList = null;
        }
    }
}
