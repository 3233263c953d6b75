// Stand-in for ToolboxBrowsableAttribute of Visual Studio's designer assemblies
// (Microsoft.Windows.Design.Interaction, which no package registry serves): tells the designer's
// toolbox whether to list a control.
using System;

namespace Microsoft.Windows.Design
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ToolboxBrowsableAttribute : Attribute
    {
        public ToolboxBrowsableAttribute(bool browsable)
        {
            Browsable = browsable;
        }

        public bool Browsable { get; private set; }
    }
}
