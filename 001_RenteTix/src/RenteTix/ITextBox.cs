/*
 * Declares the visual elements of the text box and the language modes it offers.
 */
using System.Windows;
namespace RenteTix
{
    /// <summary>
    /// Identifies the visual elements, such as margins, selection, collapsed folds, caret and line
    /// highlights.
    /// </summary>
    public enum TextBoxElement
    {
        FoldingMarginBackground, FoldingMarginForeground,
        LineMarginBackground, LineMarginForeground,
        SelectionBackground, SelectionInactiveBackground,
        SelectionBorderBrush, SelectionInactiveBorderBrush,
        CollapsedFolderBackground, CollapsedFolderBorderBrush, CollapsedFolderForeground,
        Caret, CaretInsertMode, CaretStroke, CaretFill, CaretLineThickness,
        DirtyLineMarginBackground, DirtyLineMarginEditedBrush, DirtyLineMarginSavedBrush,
        CurrentLineBackground, BracketHighlightBackground, BracketHighlightBorderBrush
    }

    /// <summary>
    /// Custom is the only mode not tied to a named language.
    /// </summary>
    public enum LanguageModes
    {
        None,
        CSharp,
        VBNet,
        Xml,
        Html,
        Aspx,
        Java,
        JavaScript,
        SQL,
        Custom
    }
}
