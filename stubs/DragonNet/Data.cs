// Working replacement for DragonNet (outside code that can't be had): the row data of the tree-grid and the
// arguments that it hands to them, written from their callers.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace DragonNet
{
    public enum ElementId
    {
    }

    public enum EventType
    {
        ButtonDown
    }

    public enum ValueContext
    {
        InPlaceEditor,
        Tooltip,
        ElementTooltip
    }

    [Flags]
    public enum RowOptionFlags
    {
        None = 0,
        ReadOnlyRow = 1,
        DisplayNumerically = 2
    }

    /// <summary>
    /// How a cell is laid out: its images, texts and buttons, from left to right. Element ids: images 10, 11, …;
    /// buttons 20, 21, …; texts 40, 41, ….
    /// </summary>
    public class TIWElementArgs
    {
        internal const int FirstImage = 10, FirstButton = 20, FirstText = 40;

        public TIWElementArgs(int numImages, int numTexts, int numButtons, int reserved = 0)
        {
            NumImages = numImages;
            NumTexts = numTexts;
            NumButtons = numButtons;
        }

        public int NumImages { get; }
        public int NumTexts { get; }
        public int NumButtons { get; }
    }

    public struct TIWMsg
    {
        public int columnId;
        internal TIWElementArgs Elements;
    }

    /// <summary>
    /// Receives a cell's layout from <see cref="Data.MessageItem"/>.
    /// </summary>
    public sealed class InputWindowSink
    {
        public void Message(ref TIWMsg msg, TIWElementArgs elementArgs)
        {
            msg.Elements = elementArgs;
        }
    }

    public class TIWValueArgs
    {
        public int columnId { get; set; }
        public int ColumnID => columnId;
        public ElementId ControlID { get; set; }
        public ElementId ctlId => ControlID;
        public ValueContext ValueContext { get; set; }
    }

    public class TIWImageArgs
    {
        public int columnId { get; set; }
        public ElementId ctlId { get; set; }
        public ImageList ImageList { get; set; }
        public List<int> ImageIndices { get; } = new List<int>();
    }

    public class TIWEnabledAttributes
    {
        public int columnId { get; set; }
        public ElementId ControlID { get; set; }
        public ElementId ctlId => ControlID;
    }

    public class TIWTextAttributes
    {
        public FontStyle fStyle;
    }

    public class TIWCreate
    {
        public int columnId { get; set; }
    }

    public class TIWEditorArgs
    {
        public TIWEditorArgs(bool editable, bool multiLine)
        {
            Editable = editable;
        }

        public bool Editable { get; }
    }

    public class ValuePair
    {
        public ValuePair(string text, object value)
        {
            Text = text;
            Value = value;
        }

        public string Text { get; }
        public object Value { get; }

        public override string ToString()
        {
            return Text;
        }
    }

    public class TIWDropListArgs
    {
        public TIWDropListArgs(ValuePair[] items)
        {
            Items = items;
        }

        public ValuePair[] Items { get; }
    }

    public class TIWEvent
    {
        public EventType Event { get; set; }
        public object EventData { get; set; }
        public ElementId ControlID { get; set; }
        public int columnId { get; set; }
    }

    /// <summary>
    /// The editor of a cell, as <see cref="Data.CreateInputWindow"/> gives it.
    /// </summary>
    public abstract class InputWindow
    {
    }

    public class VariableTextInputWindow : InputWindow
    {
        private static readonly InputWindowSink Sink = new InputWindowSink();

        public enum TextItemType
        {
            EditBoxCtl
        }

        public VariableTextInputWindow(TIWCreate createStruct, TIWEditorArgs editorArgs, TIWElementArgs elementArgs, TextItemType textItemType)
        {
            Editable = editorArgs.Editable;
        }

        internal bool Editable { get; }

        public static InputWindowSink GetSink()
        {
            return Sink;
        }
    }

    public class VariableComboBoxInputWindow : InputWindow
    {
        private static readonly InputWindowSink Sink = new InputWindowSink();

        public VariableComboBoxInputWindow(TIWCreate createStruct, TIWDropListArgs dropListArgs, TIWElementArgs elementArgs)
        {
            Items = dropListArgs.Items;
        }

        internal ValuePair[] Items { get; }

        public static InputWindowSink GetSink()
        {
            return Sink;
        }
    }

    public class RecursionChecker
    {
    }

    public interface IDataForExpandAll
    {
        bool CanExpandAll { get; }
        int NumChildren { get; }
        IDataForExpandAll GetChild(int index);
    }

    /// <summary>
    /// A node of the tree-grid. The panel's hidden RootObject is one; its children are the top rows.
    /// </summary>
    public abstract class Data
    {
        private Dictionary<int, Data> mChildren = new Dictionary<int, Data>();
        private int mChildCount = -1;

        internal WndPropertyPanel Panel;
        internal Data ParentData;
        internal bool Expanded, StateCarried, DefaultsApplied;
        internal int Row, RowGeneration = -1, Level;

        public int Index { get; set; }
        public virtual string Identifier => null;
        public virtual bool ExpandByDefault => false;
        public virtual IDataForExpandAll DataForExpandAll => null;
        public virtual RowOptionFlags RowOptions => RowOptionFlags.None;

        public abstract int GetNumChildren();
        public abstract Data CreateChildData(int num);
        public abstract void MessageItem(ref TIWMsg msg);

        public virtual IEnumerable<Data> GetChildrenExpandedByDefault()
        {
            return Enumerable.Empty<Data>();
        }

        /// <summary>
        /// Finds the child that stands for an old child with this identifier and index, after RootObject was
        /// replaced.
        /// </summary>
        public virtual Data GetMatchingChildData(string identifier, int index)
        {
            Data child = GetChild(index);
            return child != null && child.Identifier == identifier ? child : null;
        }

        public virtual string GetStringValue(TIWValueArgs args)
        {
            return string.Empty;
        }

        public virtual void GetImages(TIWImageArgs args)
        {
        }

        public virtual bool GetEnabled(TIWEnabledAttributes args)
        {
            return true;
        }

        public virtual bool SetStringValue(TIWValueArgs args, string str)
        {
            return false;
        }

        public virtual bool SetObjectValue(TIWValueArgs args, object itemData)
        {
            return false;
        }

        public virtual InputWindow CreateInputWindow(TIWCreate createStruct)
        {
            return null;
        }

        public virtual void InputWindowEvent(TIWEvent iwEvent)
        {
        }

        public virtual void QueryDragEffect(DragEventArgs drgEvent)
        {
            drgEvent.Effect = DragDropEffects.None;
        }

        public virtual void GetTextAttributes(TIWTextAttributes textAttr)
        {
        }

        public virtual Color GetBackgroundColor(int columnId, out bool useHatchBrush, out HatchStyle hatchStyle)
        {
            useHatchBrush = false;
            hatchStyle = HatchStyle.Percent05;
            return SystemColors.Window;
        }

        public Data GetChild(int index)
        {
            int count = GetNumChildren();
            if (count != mChildCount && mChildCount != -1)
            {
                // Until the tree is rebuilt, nodes with an identifier keep their place; placeholders go.
                mChildren = mChildren.Where(pair => pair.Key < count && !string.IsNullOrEmpty(pair.Value?.Identifier)).ToDictionary(pair => pair.Key, pair => pair.Value);
                Panel?.StructureChanged();
            }
            mChildCount = count;
            if (index < 0 || index >= count)
            {
                return null;
            }
            if (!mChildren.TryGetValue(index, out Data child))
            {
                child = CreateChildData(index);
                if (child != null)
                {
                    child.ParentData = this;
                    child.Panel = Panel;
                    child.Index = index;
                    child.Expanded = child.ExpandByDefault;
                }
                mChildren[index] = child;
            }
            return child;
        }

        internal IEnumerable<Data> CreatedChildren => mChildren.Values.Where(child => child != null).ToList();

        public Data GetParentData()
        {
            return ParentData;
        }

        public int GetRow()
        {
            return Panel == null ? -1 : Panel.RowOf(this);
        }

        public bool IsExpanded()
        {
            return Expanded;
        }

        public void Expand()
        {
            SetExpanded(true);
        }

        public void Collapse()
        {
            SetExpanded(false);
        }

        private void SetExpanded(bool expanded)
        {
            if (Panel != null)
            {
                Panel.SetExpanded(this, expanded);
            }
            else
            {
                Expanded = expanded;
            }
        }
    }

    public class PrepareContextMenuEventArgs : EventArgs
    {
        public ContextMenu ContextMenu { get; set; }
    }

    public delegate void PrepareContextMenuEventHandler(object sender, PrepareContextMenuEventArgs e);

    public class ExpandStateChangeEventArgs : EventArgs
    {
        public ExpandStateChangeEventArgs(Data rowData)
        {
            RowData = rowData;
        }

        public Data RowData { get; }
    }

    public delegate void ExpandStateChangeEventHandler(object sender, ExpandStateChangeEventArgs e);

    public enum SelectionChangeContext
    {
        Mouse,
        Keyboard,
        SelectAll
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        public SelectionChangedEventArgs(SelectionChangeContext changeContext, Keys modifierKeys, int lastRowChanged)
        {
            ChangeContext = changeContext;
            ModifierKeys = modifierKeys;
            LastRowChanged = lastRowChanged;
        }

        public SelectionChangeContext ChangeContext { get; }
        public Keys ModifierKeys { get; }
        public int LastRowChanged { get; }
    }

    public delegate void SelectionChangeEventHandler(object sender, SelectionChangedEventArgs e);
}
