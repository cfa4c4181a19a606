using DragonNet;

namespace ResultProcessingTool
{
    /// <summary>
    /// A read-only text window with its elements.
    /// </summary>
    internal class VariableTextInputWindowEx : VariableTextInputWindow
    {
        public VariableTextInputWindowEx(TIWCreate createStruct, TIWElementArgs elementArgs)
            : base(createStruct, new TIWEditorArgs(false, false), elementArgs, TextItemType.EditBoxCtl)
        {
        }
    }

    /// <summary>
    /// The combo box window over a drop list.
    /// </summary>
    internal class VariableComboBoxInputWindowEx : VariableComboBoxInputWindow
    {
        public VariableComboBoxInputWindowEx(TIWCreate createStruct, TIWDropListArgs dropListArgs, TIWElementArgs elementArgs)
            : base(createStruct, dropListArgs, elementArgs)
        {
        }
    }
}
