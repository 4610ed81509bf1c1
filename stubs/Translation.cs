// Stands in for the host's API (not the host): GX classes' base and translation. There is no
// translation catalogue, so every text comes back as it is.
using System;

namespace Ixritra.GX
{
    public abstract class TranslateCGXNETCore
    {
        protected TranslateCGXNETCore(IntPtr handle) { }

        protected string _(string text) { return text; }

        protected string _n(string text) { return text; }

        public void Dispose() { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TranslationAttribute : Attribute
    {
        public TranslationAttribute(string domain, string context) { }
    }
}
