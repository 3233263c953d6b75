namespace Folding3
{
    enum CaretAffinity
    {
        Collapse = 0,
        Expand = 1,
        Toggle = 2
    }
}
