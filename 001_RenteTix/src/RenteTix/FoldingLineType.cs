/*
 * Lists how a line relates to folding: none, included, open or closed start, end, and nested
 * variants.
 */
namespace RenteTix
{
    public enum FoldingLineType
    {
        None,
        Included,
        StartOpen,
        StartClosed,
        NestedStartOpen,
        NestedStartClosed,
        End,
        NestedEnd
    }
}
