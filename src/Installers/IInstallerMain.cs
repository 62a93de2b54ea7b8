/*
 * Declares the progress callbacks that installers report through and the text/id contract that
 * CheckedItem wraps.
 */
using System;

namespace Installer.Installers
{
    interface IInstallerMain
    {
        void UpdateProgress(String log);
        void StartAction(string log);
        void EndAction(string result);
    }

    interface IItem
    {
        string Text();
        int Id();
    }
}
