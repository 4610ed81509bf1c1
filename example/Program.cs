// The start: plays the host's part for the plug-in and no more. Sets each GROUP.NAME=value
// argument, opens the document of --open FILE, then creates the named class of the plug-in with
// handle 0, calls the named method and disposes the object. An abort's message goes to standard
// error, with exit code 1.
using System;
using System.Reflection;
using GeoEngine.Core.GXNet;
using Ixritra.Desktop.GXNet;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: Example.exe CLASS METHOD [GROUP.NAME=value ...] [--open FILE]");
            return 2;
        }
        for (int i = 2; i < args.Length; i++)
        {
            if (args[i] == "--open")
            {
                CEDOC.Load(args[++i], 2);
                continue;
            }
            int dot = args[i].IndexOf('.'), equals = args[i].IndexOf('=');
            CSYS.SetString(args[i].Substring(0, dot), args[i].Substring(dot + 1, equals - dot - 1), args[i].Substring(equals + 1));
        }
        Type gxClass = Assembly.Load("Ixritra.GX.Voxi").GetType(args[0], true);
        var gx = (IDisposable)Activator.CreateInstance(gxClass, 0);
        try
        {
            gxClass.GetMethod(args[1]).Invoke(gx, null);
            return 0;
        }
        catch (TargetInvocationException x)
        {
            Console.Error.WriteLine(x.InnerException.Message);
            return 1;
        }
        finally
        {
            gx.Dispose();
        }
    }
}
