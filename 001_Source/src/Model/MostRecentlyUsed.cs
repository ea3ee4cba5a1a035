/*
 * Keeps a list of recently used scenario file paths with their last-used times, stored as one
 * "path;time" line per entry in a UTF-8 text file under the user's application data folder. The
 * constructor loads the entries and sorts them newest first. AddFile moves or inserts a path at
 * the front, trims the list and rewrites the file through Serialize. Files exposes the observable
 * collection directly for binding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Melmevo.LabSat.Model
{
    public class MostRecentlyUsed
    {
        #region Fields and Consts
        private const string MruFileName = "recent_scenarios.txt";    
        private const int MaxMruEntries = 11;
        #endregion

        public MostRecentlyUsed()
        {
            var list = new List<MruEntry>();
            if (File.Exists(MruFilePath))
            {
                using (var sr = new StreamReader(MruFilePath, Encoding.UTF8))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        var entries = line.Split(';');
                        // Lines whose file no longer exists are dropped on load; they leave the
                        // stored file only when Serialize next rewrites it.
                        if (entries.Length > 0 && File.Exists(entries[0]))
                        {
                            // A line with no time keeps "now" and so sorts as newest; a time that
                            // fails TryParse leaves DateTime.MinValue and sorts last.
                            var mruEntry = new MruEntry {path = entries[0], lastUsed = DateTime.Now};

                            if(entries.Length > 1)
                            {
                                DateTime.TryParse(entries[1], out mruEntry.lastUsed);
                            }
                            list.Add(mruEntry);

                        }
                    }
                }
            }
            // Comparing b to a gives a descending order, newest first.
            list.Sort((a, b) => b.lastUsed.CompareTo(a.lastUsed));
            _filenames = new System.Collections.ObjectModel.ObservableCollection<MruEntry>(list);
        }

        public System.Collections.ObjectModel.ObservableCollection<MruEntry> Files
        {
            get
            {
                return _filenames;
            }
        }

        public void AddFile(string filename)
        {
            // Iterating backwards keeps RemoveAt from shifting entries that have not been visited
            // yet; every exact, case-sensitive duplicate of the path is removed.
            for (int i = _filenames.Count - 1; i >= 0; i--)
            {
                if (_filenames[i].path == filename)
                {
                    _filenames.RemoveAt(i);
                }
            }
            _filenames.Insert(0, new MruEntry{path = filename, lastUsed = DateTime.Now});

            // The >= test keeps at most MaxMruEntries - 1 entries, which is 10; an eleventh entry
            // after an insert drops the oldest one.
            while (_filenames.Count >= MaxMruEntries)
            {
                _filenames.RemoveAt(_filenames.Count - 1);
            }
            Serialize();
        }

        public void Serialize()
        {
            using (TextWriter writer = new StreamWriter(MruFilePath, false, Encoding.UTF8))
            {
                foreach (var filename in _filenames)
                {
                    // Times are written with the current culture's default format, which matches
                    // the current-culture TryParse used on load.
                    writer.WriteLine("{0};{1}", filename.path, filename.lastUsed);
                }
            }
        }

        #region Properties
        #region Protected Properties
        /// <summary>
        /// Gets the path to the file containing the most recently used scenario files.
        /// </summary>
        protected string MruFilePath
        {
            get
            {
                // Reading this property creates the folder if it is missing, so Serialize can
                // always open the file.
                var folderPath = String.Format(@"{0}\Racelogic\LabSat", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                return String.Format(@"{0}\{1}", folderPath, MruFileName);
            }
        }
        #endregion
        #endregion

        #region Fields
        private readonly System.Collections.ObjectModel.ObservableCollection<MruEntry> _filenames;
        #endregion
    }
}
