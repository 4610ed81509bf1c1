// Stands in for the host's API (not the host): which database the host has loaded, and its
// current document.
namespace Ixritra.Desktop.GXNet
{
    public static class CEDB
    {
        internal static string Loaded;

        public static void Load(string name) { Loaded = name; }

        public static void UnLoad(string name)
        {
            if (Loaded == name)
                Loaded = null;
        }
    }

    public class CEDOC
    {
        static string current;
        readonly string name;

        CEDOC(string name) { this.name = name; }

        public static CEDOC Load(string file, int type)
        {
            current = file;
            return new CEDOC(file);
        }

        public static CEDOC CurrentIfExists(int type) { return current == null ? null : new CEDOC(current); }

        public void IGetName(ref string name) { name = this.name; }

        public void Dispose() { }
    }
}
