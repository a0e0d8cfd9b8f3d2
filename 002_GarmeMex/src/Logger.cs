/*
 * Writes timestamped messages to a shared log file and to the console, but only when the
 * LoggingEnabled setting in config.ini allows it. Both files sit in the same common application
 * data folder. Each WriteLine call rereads the config through Get_INI. Under a lock, it deletes
 * the log once it grows past the size cap, then appends the new entry.
 */
using IniParser;
using IniParser.Model;
using System;
using System.IO;

namespace GarmeMex
{
    public static class Logger
    {
        private static readonly string LogFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SYRINEX-TO-YeaStar-Sync",
            "application.log");

        private static readonly string configFilePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "SYRINEX-TO-YeaStar-Sync",
                    "config.ini");

        /// <summary>
        /// Equals 5,242,880 bytes. The size is checked before appending, so the file can exceed
        /// this by one entry until the next write deletes it.
        /// </summary>
        private static readonly long MaxFileSize = 5 * 1024 * 1024;
        /// <summary>
        /// Keeps the size check, delete and append in one step across threads of this process.
        /// </summary>
        private static readonly object LockObject = new object();


        public static string Get_INI(string Section, string Key, string DefaultValue)
        {
            FileIniDataParser parser = new FileIniDataParser();
            IniData data;
            try
            {
                data = parser.ReadFile(configFilePath);
            }
            catch (Exception)
            {
                // An absent or unreadable config.ini gives the default, so logging never stops the caller.
                return DefaultValue;
            }

            // A null Section or Key is looked up as an empty name, and a null value yields
            // DefaultValue.
            return data[Section ?? ""][Key ?? ""] ?? DefaultValue;
        }

        public static void WriteLine(string message)
        {
            // Only the exact string "1" enables logging, so values such as "true" disable it. A
            // missing file defaults to enabled.
            if (Get_INI("Settings", "LoggingEnabled", "1")== "1")
            {
                lock (LockObject)
                {
                    if (File.Exists(LogFilePath))
                    {
                        FileInfo log = new FileInfo(LogFilePath);
                        if (log.Length > MaxFileSize)
                        {
                            File.Delete(LogFilePath); // Delete the log file when it exceeds the maximum size
                        }
                    }

                    try
                    {
                        string newEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {message}";
                        File.AppendAllText(LogFilePath, newEntry + Environment.NewLine);
                        Console.WriteLine(newEntry);
                    }
                    catch (Exception ex)
                    {
                        // Write failures, such as a locked file, go to the console with the
                        // original message instead of being thrown.
                        Console.WriteLine("Logging error: " + ex.Message);
                        Console.WriteLine(message);
                    }
                }
            }
        }
    }
}
