// Stand-in for the Windows Script Host object model (COM), which is not on these machines: a
// shortcut's Save writes a plain shortcut file at its path that names its target.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string FullName { get; }
        string TargetPath { get; set; }
        string Description { get; set; }
        void Save();
    }

    public class WshShellClass
    {
        public object CreateShortcut(string pathLink)
        {
            return new Shortcut(pathLink);
        }

        private class Shortcut : IWshShortcut
        {
            public Shortcut(string fullName)
            {
                FullName = fullName;
            }

            public string FullName { get; private set; }
            public string TargetPath { get; set; }
            public string Description { get; set; }

            public void Save()
            {
                File.WriteAllLines(FullName, new[] { "[Shortcut]", "Target=" + TargetPath, "Description=" + Description });
            }
        }
    }
}
