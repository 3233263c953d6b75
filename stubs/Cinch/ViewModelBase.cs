// Stand-in for Cinch's ViewModelBase (the Cinch MVVM framework, which no package registry serves).
// The view model only derives from it, so it holds nothing.
namespace Cinch
{
    public abstract class ViewModelBase
    {
    }
}
