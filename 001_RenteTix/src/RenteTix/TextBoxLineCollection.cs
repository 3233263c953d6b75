/*
 * Holds the TextBoxLine objects of a text view as a list that outside code can read but only
 * internal code can change. Internal methods edit the underlying Items list directly, with no
 * per-item notifications. Callers wrap a batch of edits in BeginUpdate and EndUpdate, and
 * EndUpdate raises a single Reset so listeners rebuild from the current contents. DetachHandlers
 * unhooks both the collection's own subscribers and those of each line.
 */
using System;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace RenteTix
{
    public sealed class TextBoxLineCollection : ReadOnlyCollection<TextBoxLine>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private TextRendering.TextAreaPresenter textView;
        /// <summary>
        /// While true, both notification methods return without calling any handler.
        /// </summary>
        private bool isUpdating = false;
        private List<NotifyCollectionChangedEventHandler> collectionChangedHandlers =
            new List<NotifyCollectionChangedEventHandler>();
        private List<PropertyChangedEventHandler> propertyChangedHandlers =
            new List<PropertyChangedEventHandler>();
        /// <param name="view"></param>
        internal TextBoxLineCollection(TextRendering.TextAreaPresenter view)
            : base(new List<TextBoxLine>())
        {
            textView = view;
        }
        internal TextRendering.TextAreaPresenter GetTextView()
        {
            return textView;
        }
        #region internal
        internal void BeginUpdate()
        {
            isUpdating = true;
        }
        internal void EndUpdate()
        {
            // The flag is cleared before Reset is raised, because the Reset would otherwise be
            // suppressed. Reset is raised even when nothing changed.
            isUpdating = false;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
        /// <param name="line"></param>
        internal void AddLine(TextBoxLine line)
        {
            // Goes straight into Items without a notification; listeners learn of the addition
            // only at the next EndUpdate.
            this.Items.Add(line);
        }
        /// <param name="line"></param>
        internal void RemoveLine(TextBoxLine line)
        {
            // List removal matches by TextBoxLine.Equals, so the first value-equal line is
            // removed; if nothing matches, nothing happens.
            this.Items.Remove(line);
        }
        /// <param name="lines"></param>
        internal void AddLines(TextBoxLine[] lines)
        {

        }
        internal void ClearLines()
        {
            this.Items.Clear();
        }
        internal void RemoveLastLine()
        {
            // Requires at least one line, because with none Items[-1] throws. Removal goes through
            // value equality, so the first line equal to the last one is the one removed.
            this.Items.Remove(this.Items[this.Count - 1]);
        }
        #endregion
        #region Implement INotifyCollectionChanged Members
        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add { collectionChangedHandlers.Add(value); }
            remove { collectionChangedHandlers.Remove(value); }
        }
        /// <param name="args"></param>
        private void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            if (isUpdating)
            {
                return;
            }
            // Handlers run in subscription order and share one args instance.
            for (int index = 0; index < collectionChangedHandlers.Count; index++)
            {
                collectionChangedHandlers[index](this, args);
            }
        }
        #endregion
        #region Implement INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { propertyChangedHandlers.Add(value); }
            remove { propertyChangedHandlers.Remove(value); }
        }
        /// <param name="propertyName"></param>
        private void OnPropertyChanged(string propertyName)
        {
            if (isUpdating)
            {
                return;
            }
            for (int index = 0; index < propertyChangedHandlers.Count; index++)
            {
                propertyChangedHandlers[index](this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
        internal void DetachHandlers()
        {
            // Clears each line's subscribers as well as the collection's own, so no listener stays
            // attached through lines still held here.
            foreach (TextBoxLine line in Items)
            {
                line.ClearPropertyChangedHandlers();
            }
            propertyChangedHandlers.Clear();
            collectionChangedHandlers.Clear();
        }
        public TextBoxLine[] ToArray()
        {
            // Returns a snapshot copy; later changes to the collection do not affect it.
            TextBoxLine[] lines = new TextBoxLine[this.Count];
            this.Items.CopyTo(lines, 0);
            return lines;
        }
    }
}
