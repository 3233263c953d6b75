// Stand-in for MEFedMVVM's ExportViewModelAttribute (the MEFedMVVM library, which no package
// registry serves): names a view model so that a view's locator can find it.
using System;

namespace MEFedMVVM.ViewModelLocator
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ExportViewModelAttribute : Attribute
    {
        public ExportViewModelAttribute(string viewModelName)
        {
            ViewModelName = viewModelName;
        }

        public string ViewModelName { get; private set; }
    }
}
