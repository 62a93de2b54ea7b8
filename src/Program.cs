/*
 * Command-line front end that runs IISInstaller with console progress callbacks. StartAction
 * writes a step without a line break, so the result from EndAction finishes the same line, as in
 * "Updating ... ok".
 */
using Installer.Installers;
using System;

namespace Installer
{
    class Program : IInstallerMain
    {
        public void UpdateProgress(string log)
        {
            Console.WriteLine(log);
        }

        public void StartAction(string log)
        {
            Console.Write(log + " ");
        }

        public void EndAction(string result)
        {
            Console.WriteLine(result);
        }

        /// <summary>
        /// Sets the installer's properties from Name=Value arguments, then installs.
        /// </summary>
        public static int Main(string[] args)
        {
            var installer = new IISInstaller(new Program());
            try
            {
                foreach (var arg in args)
                {
                    // Splits at the first '=' only, so a value may itself hold '='; for example,
                    // "UserPasswd=a=b" gives "a=b".
                    var pair = arg.Split(new[] { '=' }, 2);
                    var prop = typeof(IISInstaller).GetProperty(pair[0]);
                    if (pair.Length < 2 || prop == null || !prop.CanWrite)
                    {
                        throw new ArgumentException("Unknown setting: " + arg);
                    }
                    // ChangeType turns the text into the property's type. Arguments apply in
                    // order, so a name given twice keeps its last value.
                    prop.SetValue(installer, Convert.ChangeType(pair[1], prop.PropertyType));
                }
                return installer.Install() ? 0 : 1;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
