/*
 * Presents one logical document line to the UI layer. Its line index and height are fixed at
 * construction, while offsets, lengths and edit or save state are read live from the wrapped
 * document line. Folding type and top position are set internally and raise PropertyChanged only
 * on a real change. Handlers live in a private list, so the owning collection can drop them all at
 * once.
 */
using System;
using System.Windows.Documents;
using System.ComponentModel;
using System.Collections.Generic;

namespace RenteTix
{
    public class TextBoxLine : IEquatable<TextBoxLine>, INotifyPropertyChanged
    {
        /// <summary>
        /// Wrapped line; the offset, length and state properties all delegate to it, so they
        /// reflect edits without this object changing.
        /// </summary>
        Document.DocumentLine textLine;
        private int lineIndex;
        private double height;
        private List<PropertyChangedEventHandler> propertyChangedHandlers =
            new List<PropertyChangedEventHandler>();
        /// <param name="iLogicalLine"></param>
        /// <param name="textLine"></param>
        internal TextBoxLine(int iLogicalLine, Document.DocumentLine textLine, double height)
        {
            this.textLine = textLine;
            // Stored as given; nothing in this class updates it afterwards.
            lineIndex = iLogicalLine;
            this.height = height;
        }
        internal Document.DocumentLine GetTextLine()
        {
            return textLine;
        }
        /// <summary>
        /// 行号
        /// </summary>
        public int LineIndex
        {
            get { return lineIndex; }
        }
        /// <summary>
        /// 行高
        /// </summary>
        public double Height
        {
            get { return height; }
        }
        /// <summary>
        /// 起始位置偏移
        /// </summary>
        public int StartOffset
        {
            get { return textLine.GetOffset(); }
        }
        /// <summary>
        /// 终止位置偏移
        /// </summary>
        public int EndOffset
        {
            get { return textLine.GetEndOffset(); }
        }
        /// <summary>
        /// 字符长度
        /// </summary>
        public int Length
        {
            get { return textLine.GetLength(); }
        }
        /// <summary>
        /// 换行符长度
        /// </summary>
        public int NewLineLength
        {
            get { return textLine.GetNewLineLength(); }
        }
        public int ExpandedLength
        {
            // Taken from GetVisualLength rather than GetLength.
            get { return textLine.GetVisualLength(); }
        }
        private FoldingLineType foldingLineType;
        public FoldingLineType FoldingLineType
        {
            get { return foldingLineType; }
            internal set
            {
                // The inequality guard suppresses redundant notifications; setting the current
                // value again raises nothing.
                if (foldingLineType != value)
                {
                    foldingLineType = value;
                    OnPropertyChanged(TextCodec.DecodeBase64("u9LvyA=="));
                }
            }
        }
        private double top;
        public double Top
        {
            get { return top; }
            internal set
            {
                if (top != value)
                {
                    top = value;
                    OnPropertyChanged(TextCodec.DecodeBase64("VABvAHAA"));
                }
            }
        }
        /// <summary>
        /// Set by internal code; it raises no notification but takes part in Equals.
        /// </summary>
        internal bool isMarked = false;
        /// <summary>
        /// 内容是否被修改过
        /// </summary>
        public bool IsEdited
        {
            get { return textLine.HasModifiedLength(); }
        }
        /// <summary>
        /// 内容是否已经保存
        /// </summary>
        public bool IsSaved
        {
            get { return textLine.GetIsSaved(); }
        }
        /// <param name="lineToCompare"></param>
        public bool Equals(TextBoxLine lineToCompare)
        {
            // Value equality: the same document line reference plus equal index, folding type,
            // top, height and marked flag. Doubles are compared exactly, and null is never equal.
            return lineToCompare != null &&
                this.textLine == lineToCompare.textLine &&
                this.lineIndex == lineToCompare.lineIndex &&
                this.foldingLineType == lineToCompare.foldingLineType &&
                this.top == lineToCompare.top &&
                this.height == lineToCompare.height &&
                this.isMarked == lineToCompare.isMarked;
        }
        #region Implement INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged
        {
            // A list allows the same handler twice, and it then runs twice; remove drops only the
            // first occurrence.
            add { propertyChangedHandlers.Add(value); }
            remove { propertyChangedHandlers.Remove(value); }
        }
        /// <param name="propertyName"></param>
        private void OnPropertyChanged(string propertyName)
        {
            // Calls handlers in subscription order, creating fresh event args for each call.
            for (int index = 0; index < propertyChangedHandlers.Count; index++)
            {
                propertyChangedHandlers[index](this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
        internal void ClearPropertyChangedHandlers()
        {
            // Lets the owning collection unhook every subscriber before discarding this line.
            propertyChangedHandlers.Clear();
        }
    }
}
