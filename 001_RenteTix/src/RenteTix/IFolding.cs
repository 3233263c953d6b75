/*
 * Declares collapsing and expanding folds for the whole document, at an offset or from a level,
 * and toggling the fold at a line.
 */
namespace RenteTix
{
    public interface IFolding
    {
        void CollapseAll();
        void ExpandAll();
        void CollapseAt(int offset);
        bool CanCollapseAt(int offset);
        void CollapseFromLevel(int level);
        void ExpandAt(int offset);
        
        bool ToggleFolderStatusAtLine(TextBoxLine line);
    }
}
