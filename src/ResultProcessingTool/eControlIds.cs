namespace ResultProcessingTool
{
    /// <summary>
    /// The ids of the elements in the profile tree's cells: images count from 10 and buttons from 20.
    /// </summary>
    internal enum eControlIds
    {
        IDC_PROFILE_NAME = 10,
        IDC_FILE_STATUS_PROCESSED = 10,
        IDC_PROFILE_NAME_ACTIVATE = 20,
        IDC_CONFIGURATION_NEW = 20,
        IDC_INBOX_BROWSE = 20,
        IDC_OUTBOX_BROWSE = 20,
        IDC_VIEW_REPORT = 20,
        IDC_CALLBACKS_BROWSE = 20,
        IDC_PROFILE_NAME_PAUSE = 21,
        IDC_CONFIGURATION_EDIT = 21,
        IDC_CALLBACKS_REMOVE = 21
    }
}
