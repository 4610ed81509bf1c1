/*
 * Checks VoxiFile's interactive and non-interactive Save As on a small VOXI document, rebuilt for
 * each test in its own temporary folder. The document has a root with a fixed id, a voxel whose
 * storage_name points into another folder's .data folder, an executions element, a companion .xml
 * file, and a .data folder with one file at its top and one in a subfolder. Tests read back the
 * copy's XML, which files and folders exist, and the host's current document.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using GeoEngine.Core.GXNet;
using Ixritra.Desktop.GXNet;
using Ixritra.GX.Voxi;
using Xunit;

// The host stand-in keeps its parameters, document and flags in static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class VoxiFileTests : IDisposable
{
    /// <summary>
    /// The namespace in XName's {namespace}local form, so Ns + "voxel" names the namespaced
    /// element.
    /// </summary>
    const string Ns = "{http://ixritra.com/schema/vid/voxelInversionDocument.xsd}";
    const string OldId = "11111111-1111-1111-1111-111111111111";
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    readonly string source;

    public VoxiFileTests()
    {
        source = Path.Combine(dir, "model.voxi");
        // storage_name points under /elsewhere, so the SaveAs test can show that the copy points
        // it into its own .data folder instead.
        new XDocument(new XElement(Ns + "voxi", new XAttribute("id", OldId),
            new XElement(Ns + "voxel", new XAttribute("storage_name", "/elsewhere/model.voxi.data/density.bin")),
            new XElement(Ns + "executions"))).Save(source);
        File.WriteAllText(source + ".xml", "<insight/>");
        Directory.CreateDirectory(Path.Combine(source + ".data", "sub"));
        File.WriteAllText(Path.Combine(source + ".data", "density.bin"), "1");
        File.WriteAllText(Path.Combine(source + ".data", "sub", "mesh.bin"), "2");
    }

    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// Sets every VOXI_SAVE_AS parameter on each call, with OVERWRITE always 1, because values left
    /// by an earlier test stay in the static store.
    /// </summary>
    void SaveAsNonInteractive(string dest, string xslt, int keepResults, int deepCopy)
    {
        CSYS.SetString("VOXI_SAVE_AS", "SOURCE_FILENAME", source);
        CSYS.SetString("VOXI_SAVE_AS", "DEST_FILENAME", dest);
        CSYS.SetString("VOXI_SAVE_AS", "XSLT_FILENAME", xslt);
        CSYS.SetString("VOXI_SAVE_AS", "KEEP_RESULTS", keepResults.ToString());
        CSYS.SetString("VOXI_SAVE_AS", "OVERWRITE", "1");
        CSYS.SetString("VOXI_SAVE_AS", "DEEP_COPY", deepCopy.ToString());
        using (var gx = new VoxiFile(0))
            gx.SaveAsNonInteractive();
    }

    [Fact]
    public void SaveAsCopiesTheOpenDocumentToTheAnsweredPathAndOpensTheCopy()
    {
        string dest = Path.Combine(dir, "copy.voxi");
        CEDOC.Load(source, 2);
        Console.SetIn(new StringReader(dest + "\n"));
        using (var gx = new VoxiFile(0))
            gx.SaveAs();

        XElement root = XDocument.Load(dest).Root;
        Assert.NotEqual(Guid.Parse(OldId), Guid.Parse((string)root.Attribute("id")));
        Assert.Equal(dest + ".data" + Path.DirectorySeparatorChar + "density.bin", (string)root.Element(Ns + "voxel").Attribute("storage_name"));
        Assert.NotNull(root.Element(Ns + "executions"));
        Assert.True(File.Exists(dest + ".xml"));
        Assert.True(File.Exists(Path.Combine(dest + ".data", "sub", "mesh.bin")));
        string current = "";
        CEDOC.CurrentIfExists(2).IGetName(ref current);
        Assert.Equal(dest, current);
    }

    /// <summary>
    /// The interactive flag is static, so the finally sets it back to 1 for all later tests,
    /// including the import test that asserts it.
    /// </summary>
    [Fact]
    public void SaveAsAbortsWhenTheHostIsNotInteractive()
    {
        CSYS.SetInteractive(0);
        try
        {
            using (var gx = new VoxiFile(0))
                Assert.Equal("This GX must be run interactively", Assert.ThrowsAny<Exception>(() => gx.SaveAs()).Message);
        }
        finally
        {
            CSYS.SetInteractive(1);
        }
    }

    /// <summary>
    /// With KEEP_RESULTS and DEEP_COPY at 0, the copy is expected to open with the stylesheet
    /// processing instruction, lose its executions element and take only the top-level data file.
    /// </summary>
    [Fact]
    public void SaveAsNonInteractiveDropsResultsAndSubfoldersAndPutsTheStylesheetFirst()
    {
        string dest = Path.Combine(dir, "light.voxi");
        SaveAsNonInteractive(dest, "view.xsl", 0, 0);

        XDocument copy = XDocument.Load(dest);
        var stylesheet = Assert.IsType<XProcessingInstruction>(copy.FirstNode);
        Assert.Equal("xml-stylesheet", stylesheet.Target);
        Assert.Equal("type='text/xsl' href='view.xsl'", stylesheet.Data);
        Assert.Null(copy.Root.Element(Ns + "executions"));
        Assert.True(File.Exists(Path.Combine(dest + ".data", "density.bin")));
        Assert.False(Directory.Exists(Path.Combine(dest + ".data", "sub")));
    }

    /// <summary>
    /// Saving onto its own path, even with a deep copy, must leave the document text and the nested
    /// data file as they were.
    /// </summary>
    [Fact]
    public void SaveAsNonInteractiveOntoTheSourceChangesNothing()
    {
        string before = File.ReadAllText(source);
        SaveAsNonInteractive(source, "view.xsl", 0, 1);

        Assert.Equal(before, File.ReadAllText(source));
        Assert.True(File.Exists(Path.Combine(source + ".data", "sub", "mesh.bin")));
    }

    /// <summary>
    /// Setting the private stopRequested flag makes iCheckStop return 1. The call is not wrapped in
    /// an exception assertion, so the stop is expected to end the save without throwing and to
    /// leave no main file, companion or data folder. The flag is cleared in finally.
    /// </summary>
    [Fact]
    public void AStopDuringTheCopyRemovesThePartialCopy()
    {
        string dest = Path.Combine(dir, "stopped.voxi");
        // As after Ctrl+C in the console, the stand-in's Cancel.
        FieldInfo stop = typeof(CSYS).GetField("stopRequested", BindingFlags.NonPublic | BindingFlags.Static);
        stop.SetValue(null, true);
        try
        {
            SaveAsNonInteractive(dest, "", 1, 1);
        }
        finally
        {
            stop.SetValue(null, false);
        }
        Assert.False(File.Exists(dest));
        Assert.False(File.Exists(dest + ".xml"));
        Assert.False(Directory.Exists(dest + ".data"));
    }

    [Fact]
    public void ADataFileThatFailsToCopyFailsTheSave()
    {
        string dest = Path.Combine(dir, "locked.voxi");
        // While density.bin is held open with FileShare.None, the save is expected to throw an
        // IOException and leave no main file behind.
        using (File.Open(Path.Combine(source + ".data", "density.bin"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.ThrowsAny<IOException>(() => SaveAsNonInteractive(dest, "", 1, 1));
        Assert.False(File.Exists(dest));
    }
}
