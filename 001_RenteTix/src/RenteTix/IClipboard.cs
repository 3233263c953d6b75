/*
 * Declares copy, cut and paste operations that take no arguments.
 */
namespace RenteTix
{
    public interface IClipboard
    {
        void Copy();
        void Cut();
        void Paste();
    }
}
