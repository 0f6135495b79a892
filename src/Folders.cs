using System;
using System.IO;
using Calvirel.Hammer.UpdateProgram;

namespace Calvirel.Hammer.Utils
{
    public static class Folders
    {
        /// The folder where setup files are downloaded to, created when missing.
        public static string GetUpdatePath()
        {
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                SoftwareUpdate.UPDATE_FOLDER);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
