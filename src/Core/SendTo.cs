using System.IO;
using System.Runtime.InteropServices;

namespace Moniker.Core
{
    /// <summary>
    /// The "Rename with Moniker" entry in Explorer's right-click Send to menu.
    ///
    /// Send to is the one hook Explorer hands paths to without deciding what the program does with
    /// them: a right-clicked file arrives on the command line. The link lives in the user's SendTo
    /// folder and runs the program's executable directly, so removing it from the right-click menu
    /// means deleting the link.
    /// </summary>
    public static class SendTo
    {
        public const string Name = "Rename with Moniker";

        /// <summary>
        /// The link name is the menu text Explorer shows, so renaming Name leaves any link made
        /// under the old name behind in the SendTo folder.
        /// </summary>
        private static string LinkFile =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SendTo), Name + ".lnk");

        /// <summary>Whether the Send to entry is installed.</summary>
        public static bool Exists => File.Exists(LinkFile);

        /// <summary>
        /// Build the link.
        ///
        /// The target is this program's own executable, so the entry follows the install.
        /// </summary>
        public static void Create()
        {
            // ProcessPath is the running executable, so the link points at whichever copy made it.
            // A null path throws before any COM object exists, so nothing needs releasing.
            var target = Environment.ProcessPath
                         ?? throw new InvalidOperationException("The program's own path is not known.");
            // The shortcut is written through the WScript.Shell COM object, looked up by ProgID at
            // run time. If it is not registered this throws here, before any link file is written.
            var type = Type.GetTypeFromProgID("WScript.Shell")
                       ?? throw new InvalidOperationException("Windows Script Host is not available on this PC.");

            // Late-bound COM: from here on every member call goes through dynamic, so a misspelt
            // property name fails only at run time.
            var shell = Activator.CreateInstance(type);
            try
            {
                dynamic link = ((dynamic)shell).CreateShortcut(LinkFile);
                link.TargetPath = target;
                link.WorkingDirectory = Path.GetDirectoryName(target);
                link.Description = "Rename the selected files with Moniker";
                link.Save();
                // If Save throws, this line is skipped and only the shell is released in finally.
                // The shortcut object is then left for the runtime to release.
                Marshal.FinalReleaseComObject(link);
            }
            finally
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }

        /// <summary>Delete the Send to entry; there is nothing to do when it is already gone.</summary>
        public static void Remove()
        {
            // The Exists check makes a second Remove a no-op. File.Delete alone would also pass
            // quietly when the file is missing but the folder exists.
            if (File.Exists(LinkFile))
                File.Delete(LinkFile);
        }
    }
}
