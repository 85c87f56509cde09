using System.Runtime.InteropServices;

namespace Quavavo.Britetix.Windows
{
    /// <summary>Das Verknüpfungsobjekt der Windows-Shell.</summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    internal class ShellLink
    {
    }
}
