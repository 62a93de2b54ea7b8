/*
 * Names the relative folder whose contents IISInstaller copies into each new install directory.
 */
namespace Installer
{
    class InstallerConsts
    {
        public static string WebFilesFolderInInstaller = "CSBeHereWeb";
    }
}
