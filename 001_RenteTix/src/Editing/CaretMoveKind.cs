/*
 * Lists three kinds of caret move, Reset, Extend and ExtendBlock, valued 0 to 2.
 */
namespace Editing
{
    enum CaretMoveKind
    {
        Reset = 0,
        Extend = 1,
        ExtendBlock = 2
    }
}
