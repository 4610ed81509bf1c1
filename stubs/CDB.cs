// Stands in for the host's API (not the host): a database is a plain text file at its .gdb path,
// one line a channel: name, unit and the axis it is (X, Y, Z or empty), separated by tabs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GeoEngine.Core.GXNet
{
    public class CDB : IDisposable
    {
        readonly string path;
        readonly List<string[]> channels = new List<string[]>();

        internal CDB(string path) { this.path = path; }

        public static CDB Open(string path, string user, string password)
        {
            if (!File.Exists(path))
                CSYS.Abort("Database not found: " + path);
            var db = new CDB(path);
            db.channels.AddRange(File.ReadAllLines(path).Select(line => line.Split('\t')));
            return db;
        }

        internal void AddChan(string name, string axis)
        {
            if (FindChan(name) < 0)
                channels.Add(new[] { name, "", axis });
        }

        string[] Chan(int symb)
        {
            if (symb < 0 || symb >= channels.Count)
                CSYS.Abort("Channel not found in " + path);
            return channels[symb];
        }

        public int FindChan(string name) { return channels.FindIndex(c => c[0] == name); }

        public void LockSymb(int symb, int mode, int wait) { Chan(symb); }

        public void UnLockSymb(int symb) { Chan(symb); }

        public void SetChanName(int symb, string name) { Chan(symb)[0] = name; }

        public void SetChanUnit(int symb, string unit) { Chan(symb)[1] = unit; }

        public int DupSymbNoLock(int symb, string name)
        {
            channels.Add(new[] { name, Chan(symb)[1], "" });
            return channels.Count - 1;
        }

        public void SetXYZChan(int axis, string name)
        {
            string[] chan = Chan(FindChan(name));
            string axisName = "XYZ".Substring(axis, 1);
            foreach (string[] c in channels.Where(c => c[2] == axisName))
                c[2] = "";
            chan[2] = axisName;
        }

        public void DeleteSymb(int symb)
        {
            Chan(symb);
            channels.RemoveAt(symb);
        }

        public void Commit() { File.WriteAllLines(path, channels.Select(c => string.Join("\t", c))); }

        public void Dispose() { Commit(); }
    }
}
