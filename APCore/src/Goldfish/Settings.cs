using System;
using System.Collections.Generic;
using LanleLia.Data;

namespace LanleLia.Goldfish
{
    /// <summary>
    /// The client's settings, kept in settings.xml in GoldfishCore.MAIN_PATH (XmlSerializer): the
    /// databases it may open, the language, where audio goes and the audio output.
    /// </summary>
    public class Settings
    {
        private DatabaseInfo[] databases = new DatabaseInfo[0];
        private string language;
        private string audioPath;
        private string triggerTemplatePath;
        private int? audioDevice;
        private float? speakerCalibration;
        private bool checkForUpdates;

        /// <summary>
        /// For XmlSerializer.
        /// </summary>
        public Settings()
        {
        }

        /// <summary>
        /// Settings with one database, enabled.
        /// </summary>
        public Settings(DatabaseInfo database, int? audioDevice, string audioPath, string triggerTemplatePath, bool checkForUpdates)
        {
            database.Enabled = true;
            this.databases = new DatabaseInfo[] { database };
            this.audioDevice = audioDevice;
            this.audioPath = audioPath;
            this.triggerTemplatePath = triggerTemplatePath;
            this.checkForUpdates = checkForUpdates;
        }

        public DatabaseInfo[] Databases { get { return databases; } set { databases = value; } }

        /// <summary>
        /// Culture name such as "de-DE"; empty keeps the system culture.
        /// </summary>
        public string Language { get { return language; } set { language = value; } }

        public string AudioPath { get { return audioPath; } set { audioPath = value; } }

        /// <summary>
        /// The wave-out device number for playback; null plays on the default device.
        /// </summary>
        public int? AudioDevice { get { return audioDevice; } set { audioDevice = value; } }

        /// <summary>
        /// Scale of full-scale playback to the speaker; null plays unscaled.
        /// </summary>
        public float? SpeakerCalibration { get { return speakerCalibration; } set { speakerCalibration = value; } }

        public bool CheckForUpdates { get { return checkForUpdates; } set { checkForUpdates = value; } }
    }
}
