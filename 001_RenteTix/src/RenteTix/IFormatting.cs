/*
 * Declares applying a custom run format to a text range and clearing formats per line or
 * everywhere.
 */
using RenteTix.Formatting;

namespace RenteTix
{
    public interface IFormatting
    {
        void ApplyFormat(int offset, int lenght, TextRunFormat customFormat);
        void ClearFormats(int lineIndex);
        void ClearAllFormats();
    }
}
