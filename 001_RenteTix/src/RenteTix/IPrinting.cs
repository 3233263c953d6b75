/*
 * Declares building a fixed document for printing from a page size and margins, with options for
 * the line number margin and for printing only the selection.
 */
using System.Windows.Documents;
using System.Windows;
using System.Windows.Media;
namespace RenteTix
{
    public interface IPrinting
    {
        FixedDocument CreateFixedDocument(Size pageSize, Thickness pageMargins,
            bool showLineNumberMargin, bool selectionOnly);

        /// <summary>
        /// This overload adds a brush for alternate rows.
        /// </summary>
        FixedDocument CreateFixedDocument(Size pageSize, Thickness pageMargins,
            bool showLineNumberMargin, bool selectionOnly, Brush alternateRowBackground);
    }
}
