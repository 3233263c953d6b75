/*
 * Lists the caret affinities None, Leading and Trailing, valued 0 to 2.
 */
namespace Folding3
{
    enum CaretAffinity
    {
        None = 0,
        Leading = 1,
        Trailing = 2
    }
}
