using System;
using System.IO;

namespace Infrastructure.Models
{
    public static class ApplicationConstants
    {
        private const string SettingsFolderName = "NssAlexaStateHandler";
        private const string AlexaSettingsFileName = "AlexaSettings.json";

        /// <summary>
        /// The settings file lies in a folder under the user's local application data; the folder
        /// is created when missing, so the first save can write the file.
        /// </summary>
        public static string GetAlexaSettingsPath_External()
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SettingsFolderName);
            Directory.CreateDirectory(folder);

            return Path.Combine(folder, AlexaSettingsFileName);
        }
    }
}
