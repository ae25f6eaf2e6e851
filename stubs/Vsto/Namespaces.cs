// Stand-in for namespaces of the Office add-in runtime that the add-in's files import but take nothing
// from (ribbon, Excel host items, runtime). Each holds one internal type only so that it exists.
namespace Microsoft.Office.Tools.Ribbon
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Microsoft.Office.Tools.Excel
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    internal static class NamespaceAnchor
    {
    }
}
