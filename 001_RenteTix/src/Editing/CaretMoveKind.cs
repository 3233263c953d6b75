namespace Editing
{
    enum CaretMoveKind
    {
        Push = 0,
        Merge = 1,
        Verify = 2,
        Notify = 3
    }
}
