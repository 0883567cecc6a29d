// Sostituto della libreria COM IWshRuntimeLibrary (Windows Script Host Object Model),
// che esiste solo su Windows: serve a compilare ed eseguire l'installer altrove.
// Il collegamento viene scritto come file di testo: destinazione, cartella di lavoro, descrizione.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        string Description { get; set; }
        void Save();
    }

    public class WshShellClass
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    internal class WshShortcut : IWshShortcut
    {
        private readonly string fullName;

        public WshShortcut(string fullName)
        {
            this.fullName = fullName;
        }

        public string TargetPath { get; set; } = "";
        public string WorkingDirectory { get; set; } = "";
        public string Description { get; set; } = "";

        public void Save()
        {
            File.WriteAllLines(fullName, new[] { TargetPath, WorkingDirectory, Description });
        }
    }
}
