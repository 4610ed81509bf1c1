// Stands in for the host's API (not the host): its parameter store, abort, progress, the stop
// check, temporary and grid files, and the host GXs that the plug-in runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Ixritra.Desktop.GXNet;

namespace GeoEngine.Core.GXNet
{
    public static class CSYS
    {
        const string MathExpressionBuilder = "geogxnet.dll(Ixritra.GX.MathExpressionBuilder.MathExpressionBuilder;RunChannel)";

        static readonly Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static int interactive = 1;
        static bool stopRequested;

        static CSYS()
        {
            // Ctrl+C in the console asks the running GX to stop, as the host's Cancel button does.
            Console.CancelKeyPress += (sender, e) => { stopRequested = true; e.Cancel = true; };
        }

        public static void SetString(string group, string name, string value)
        {
            parameters[group + "." + name] = value;
        }

        public static void GtString(string group, string name, ref string value)
        {
            value = parameters.TryGetValue(group + "." + name, out string set) ? set : "";
        }

        public static int iGetInt(string group, string name)
        {
            return int.TryParse(Get(group, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : -2147483647;
        }

        public static double rGetReal(string group, string name)
        {
            return double.TryParse(Get(group, name), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : -1e32;
        }

        static string Get(string group, string name)
        {
            string value = "";
            GtString(group, name, ref value);
            return value;
        }

        public static int iInteractive() { return interactive; }

        public static void SetInteractive(int value) { interactive = value; }

        public static void Abort(string message) { throw new ApplicationException(message); }

        public static void IGetDirectory(int kind, ref string directory) { directory = Directory.GetCurrentDirectory(); }

        public static void Progress(int on) { Console.Error.WriteLine(on == 1 ? "Progress started" : "Progress ended"); }

        public static void ProgName(string name, int reset) { Console.Error.WriteLine(name); }

        public static void ProgUpdateL(int done, int total) { Console.Error.WriteLine("{0} of {1}", done, total); }

        public static int iCheckStop() { return stopRequested ? 1 : 0; }

        public static void ITempFileExt(string extension, ref string name)
        {
            name = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "." + extension);
        }

        public static int iDeleteGridFile(string name)
        {
            File.Delete(name);
            return 0;
        }

        /// <summary>
        /// Runs one of the host's GXs: prints its name and the parameters set for it, then does only
        /// what the plug-in needs of it here. Masking, gridding and sampling values are the host's.
        /// </summary>
        public static int iRunGX(string gx)
        {
            switch (gx)
            {
                case "gridmask.gx":
                    Announce(gx, "GRIDMASK");
                    File.Copy(Get("GRIDMASK", "GRDIN"), Get("GRIDMASK", "GRDOUT"), true);
                    break;
                case "gridgdb.gx":
                    Announce(gx, "GRIDGDB");
                    if (!File.Exists(Get("GRIDGDB", "GRD")))
                        Abort("Grid not found: " + Get("GRIDGDB", "GRD"));
                    using (var db = new CDB(Get("GRIDGDB", "GDB")))
                    {
                        db.AddChan("X", "X");
                        db.AddChan("Y", "Y");
                        db.AddChan(Get("GRIDGDB", "DATACH"), "");
                    }
                    break;
                case "gridsamp.gx":
                    Announce(gx, "GRIDSAMP");
                    using (var db = OpenLoadedDatabase())
                        db.AddChan(Get("GRIDSAMP", "Z"), "");
                    break;
                case MathExpressionBuilder:
                    Announce(gx, "MATHEXPRESSIONBUILDER");
                    using (var db = OpenLoadedDatabase())
                        if (db.FindChan(Get("MATHEXPRESSIONBUILDER", "CHANNELSTOREDVALUE0")) < 0)
                            Abort("Output channel not found: " + Get("MATHEXPRESSIONBUILDER", "CHANNELSTOREDVALUE0"));
                    break;
                default:
                    Abort("Unknown GX: " + gx);
                    break;
            }
            return 0;
        }

        static void Announce(string gx, string group)
        {
            var set = parameters.Where(p => p.Key.StartsWith(group + ".", StringComparison.OrdinalIgnoreCase));
            Console.WriteLine("{0}: {1}", gx, string.Join("; ", set.Select(p => p.Key + "=" + p.Value)));
        }

        static CDB OpenLoadedDatabase()
        {
            if (CEDB.Loaded == null)
                Abort("No database is loaded");
            return CDB.Open(CEDB.Loaded, "SUPER", "");
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CGXAttribute : Attribute
    {
        public CGXAttribute(string name) { }
    }
}
