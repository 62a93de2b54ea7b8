/*
 * Defines the shared installer flow. Install first calls Ready, which uses reflection to find a
 * public string property with public getter and setter that is still null, and throws
 * InstallerIsNotReadyException naming it. Otherwise Install calls the subclass's Run and stores
 * the outcome in Installed. CheckedItem wraps an IItem, copying its text and id once at
 * construction next to a checked flag.
 */
using System;
using System.Reflection;

namespace Installer.Installers
{
    class InstallerIsNotReadyException : Exception
    {
        public InstallerIsNotReadyException(string msg) : base(msg) {}
    }

    class CheckedItem
    {
        public string Text { get; set; }
        public int Id { get; set; }
        public bool IsChecked { get; set; }
        public IItem Item;

        public CheckedItem(IItem item, bool isChecked)
        {
            Text = item.Text();
            Id = item.Id();
            Item = item;
            IsChecked = isChecked;
        }
    }

    abstract class AInstaller
    {
        protected readonly IInstallerMain Owner;

        public bool Installed { get; private set; }

        protected AInstaller(IInstallerMain owner)
        {
            Owner = owner;
        }

        //important, set not nullable properties
        //edit all required variable to install
        public bool Install()
        {
            // Ready reports only the first null property it finds, so a subclass must assign every
            // public read-write string property before calling Install.
            var missingProperty = Ready();
            if (missingProperty != null)
            {
                throw new InstallerIsNotReadyException(GetType().Name + " isn't ready: " + missingProperty);
            }
            // An exception thrown from Run skips this assignment, so Installed keeps its previous
            // value.
            Installed = Run();
            return Installed;
        }

        protected string Ready()
        {
            foreach (PropertyInfo prop in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Non-string properties, such as the int Port in IISInstaller, are never checked,
                // whatever their value.
                if (prop.PropertyType != typeof(string))
                {
                    continue;
                }
                if (!prop.CanWrite || !prop.CanRead)
                {
                    continue;
                }
                MethodInfo mget = prop.GetGetMethod(false);
                MethodInfo mset = prop.GetSetMethod(false);
                if (mget == null || mset == null)
                {
                    continue;
                }
                // Only null counts as missing here; any non-null string, even an empty one, passes
                // the check.
                if (prop.GetValue(this) == null)
                {
                    return prop.Name;
                }
            }
            return null;
        }

        protected abstract bool Run();
    }
}
