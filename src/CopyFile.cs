namespace Ixritra.GX.DocUtilities
{
    /// <summary>
    /// One entry of a folder copy: a null Source marks a directory to create at Destination.
    /// </summary>
    public class CopyFile
    {
        public string Source { get; set; }
        public string Destination { get; set; }
    }
}
