/*
 * Declares the visible lines of the text area, conversions between points in it and document
 * offsets, and making a range visible.
 */
using System.Windows;
using System.ComponentModel;

namespace RenteTix
{
    public interface ITextArea : INotifyPropertyChanged
    {
        TextBoxLineCollection VisibleLines { get; }
        
        int GetOffsetFromAreaPosition(Point point);
        Point GetAreaPositionFromOffset(int offset);
        void MakeVisible(TextRange textRange);
    }
}
