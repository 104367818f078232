using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Brimevel.Iconsee
{
    /// <summary>
    /// Holds one world's finished fights in memory and in a text file: one header line, then one
    /// serialized fight per line.
    /// </summary>
    internal static class CombatStore
    {
        private const float SaveDelaySeconds = 2f;
        private const int MaxPlayersPerFight = 64;
        private const string HeaderPrefix = "# Iconsee combat v1 world=";

        private static readonly List<FightRecord> Fights = new List<FightRecord>();
        private static readonly Dictionary<string, FightRecord> ByKey
            = new Dictionary<string, FightRecord>(StringComparer.Ordinal);

        private static long _world;
        private static bool _open;
        private static bool _dirty;
        private static float _nextSave;
        private static string _path;
        // Set when the file could not be read; Flush then leaves it as it is.
        private static bool _readFailed;

        // Version bumps on every fight-set change so board consumers can cache.
        internal static int Version { get; private set; }
        internal static bool IsOpen { get { return _open; } }
        internal static long WorldUid { get { return _world; } }
        internal static IList<FightRecord> All { get { return Fights; } }
        internal static bool Contains(string key) { return key != null && ByKey.ContainsKey(key); }

        // Idempotent; re-entering the same world reuses loaded data.
        internal static void Open(long worldUid)
        {
            if (_open && _world == worldUid) return;
            Close();
            _world = worldUid;
            // Invariant culture keeps the file name the same across locales.
            _path = MapAccess.DataPath("combat_" + worldUid.ToString(CultureInfo.InvariantCulture), ".txt");
            _open = true;
            Load();
            Version++;
        }

        internal static void Close()
        {
            if (!_open) return;
            // Pending fights are written before the old world's data is dropped, unless its file
            // could not be read.
            Flush();
            Fights.Clear();                      // only one world is kept in memory
            ByKey.Clear();
            _open = false;
            _dirty = false;
            Version++;
        }

        private static void Load()
        {
            Fights.Clear();
            ByKey.Clear();
            _readFailed = false;
            if (!File.Exists(_path)) return;
            try
            {
                string[] lines = File.ReadAllLines(_path);
                int bad = 0;
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    if (line.Length == 0 || line[0] == '#') continue;   // header / forward-compat comments
                    FightRecord r;
                    // Unparseable or rejected lines are skipped. Flush writes only the loaded
                    // fights, so the next save drops these lines from the file.
                    if (!FightCodec.TryParse(line, out r) || !Accept(r)) { bad++; continue; }
                    Fights.Add(r);
                    ByKey[r.Key] = r;
                }
                if (bad > 0) Plugin.Log.LogWarning(Loc.T("log.combatLoadFailed") + bad);
            }
            catch (Exception e)
            {
                _readFailed = true;
                Plugin.Log.LogWarning(Loc.T("log.combatLoadFailed") + e.Message);
            }
        }

        private static bool Accept(FightRecord r)
        {
            if (r == null || !r.Finished) return false;
            // Rows from another world are rejected, so one file never mixes worlds.
            if (string.IsNullOrEmpty(r.Key) || r.WorldUid != _world) return false;
            if (r.Players.Count > MaxPlayersPerFight) return false;
            if (r.EndTime < r.StartTime) return false;
            return true;
        }

        // Appends a finished fight; the save is debounced by Tick.
        internal static bool Add(FightRecord r)
        {
            // A closed store, a rejected record or a duplicate key changes nothing and returns
            // false.
            if (!_open || !Accept(r) || ByKey.ContainsKey(r.Key)) return false;
            Fights.Add(r);
            ByKey[r.Key] = r;
            _dirty = true;
            // Each Add restarts the window, so a burst of adds is saved once, 2 s after the last
            // one is seen by Tick.
            _nextSave = 0f;                      // next Tick starts the debounce window
            Version++;
            return true;
        }

        internal static void Tick(float now)
        {
            if (!_open || !_dirty) return;
            // The first Tick after a change only sets the deadline; the write happens on a later
            // Tick.
            if (_nextSave <= 0f) { _nextSave = now + SaveDelaySeconds; return; }
            if (now < _nextSave) return;
            Flush();
        }

        internal static void Flush()
        {
            if (!_open || !_dirty || _readFailed) return;
            // Cleared up front; the catch sets it again if the write fails.
            _dirty = false;
            _nextSave = 0f;
            try
            {
                string dir = Path.GetDirectoryName(_path);
                // Creates the data folder on the first save.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // Header + records in insertion order = oldest first.
                List<string> lines = new List<string>(Fights.Count + 1);
                lines.Add(HeaderPrefix + _world.ToString(CultureInfo.InvariantCulture));
                for (int i = 0; i < Fights.Count; i++) lines.Add(FightCodec.Serialize(Fights[i]));

                // Never leave a half-written file: temp + replace.
                string tmp = _path + ".tmp";
                File.WriteAllLines(tmp, lines.ToArray());
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(tmp, _path);
            }
            catch (Exception e)
            {
                _dirty = true;                   // keep the rows; retry on the next flush
                Plugin.ReportOnce("CombatStore.Save", e);
                Plugin.Log.LogWarning(Loc.T("log.combatSaveFailed") + e.Message);
            }
        }
    }
}
