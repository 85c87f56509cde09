using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Quavavo.Britetix.Windows
{
    /// <summary>
    /// <para>The data necessary to create a Desktop icon.</para>
    /// <para>
    /// May currently only be created from a <see cref="StartMenuItem"/>, with the reasoning that all Desktop items
    /// should also be accessible from the Start menu, and that the Start menu data come as a <code>.ico</code> file
    /// which is suitable for both graphics sizes.
    /// </para>
    /// </summary>
    public sealed class DesktopItem
    {
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")] internal string Description;

        /// <summary>
        /// These fields are only filled by StartMenuItem.AsDesktopItem, and nothing here reads
        /// them.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        internal string TargetPath;

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        internal string Arguments;

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        internal string IconLocation;

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        internal string WorkingDirectory;

        /// <summary>
        /// Only Description is used, to name the shortcut file on the common desktop. File.Delete
        /// does not throw for a missing file, so deleting twice is harmless.
        /// </summary>
        public void DeleteForAllUsers()
        {
            File.Delete(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDesktopDirectory),
                                     Description + ".lnk"));
        }
    }
}
