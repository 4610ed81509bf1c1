using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GeoEngine.Core.GXNet;
using Ixritra.GX.Voxi;
using Xunit;

public class GridToVoxiInternalDatabaseTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, so every test gets its
    /// own folder, deleted with all that Import wrote.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    readonly string grid;
    readonly string gdb;

    public GridToVoxiInternalDatabaseTests()
    {
        grid = UnitFile("mag.grd", "m");
        gdb = Path.Combine(dir, "mag.gdb");
    }

    public void Dispose() { Directory.Delete(dir, true); }

    // A stand-in grid or polygon file: its first line is its unit.
    string UnitFile(string name, string unit)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, unit + "\n");
        return path;
    }

    // Runs Import as the host does and gives back the lines of the GXs that it ran.
    string Import(string type, string constant, string elevationGrid, string polygon)
    {
        CSYS.SetString("VOXI_GRID_GDB_IMPORT", "ELEVATION_TYPE", type);
        CSYS.SetString("VOXI_GRID_GDB_IMPORT", "CONSTANT", constant);
        CSYS.SetString("VOXI_GRID_GDB_IMPORT", "ELEVATION_GRD", elevationGrid);
        CSYS.SetString("VOXI_GRID_GDB_IMPORT", "GRD", grid);
        CSYS.SetString("VOXI_GRID_GDB_IMPORT", "GDB", gdb);
        CSYS.SetString("VOXI_GRID_GDB_IMPORT", "POLYGON", polygon);
        CSYS.SetString("VOXI_GRID_GDB_IMPORT", "DECIMATION", "2");
        // Announce writes to Console.Out, so it is swapped for a StringWriter; the finally
        // restores the console even when Import aborts. Progress lines go to standard error and
        // stay out of the result.
        var output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try
        {
            using (var gx = new GridToVoxiInternalDatabase(0))
                gx.Import();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    /// <summary>
    /// Type 1 with a DEM in ft and a polygon in m: the DEM is expected as a channel _DEM in m,
    /// scaled by 0.3048 (the metres in a foot) and then raised by the constant 50 into Z. The
    /// channels are expected in the order X, Y, the data channel, Z and _DEM.
    /// </summary>
    [Fact]
    public void ImportAboveTerrainMasksTheGridAndConvertsTheDemToThePolygonUnit()
    {
        string output = Import("1", "50", UnitFile("dem.grd", "ft"), UnitFile("area.ply", "m"));

        string gridgdb = output.Split('\n').Single(line => line.StartsWith("gridgdb.gx:"));
        // The masked grid path is whatever follows GRIDGDB.GRD= up to the next semicolon. It must
        // be the file gridmask.gx wrote, differ from the input grid and be gone once Import
        // returns.
        string masked = Regex.Match(gridgdb, "GRIDGDB.GRD=([^;]*);").Groups[1].Value;
        Assert.Contains("GRIDMASK.GRDIN=" + grid + "; GRIDMASK.GRDOUT=" + masked + ";", output);
        Assert.NotEqual(grid, masked);
        Assert.False(File.Exists(masked));
        Assert.Contains("GRIDGDB.XDEC=2; GRIDGDB.YDEC=2;", gridgdb);
        Assert.Equal(new[] { "X\t\tX", "Y\t\tY", "sensor\t\t", "Z\t\tZ", "_DEM\tm\t" }, File.ReadAllLines(gdb));
        Assert.Contains("CHANNELINPUTBOX=C0 = 0.3048*_DEM;", output);
        Assert.Contains("CHANNELINPUTBOX=C0 = _DEM+50;", output);
        Assert.Equal(1, CSYS.iInteractive());
    }

    /// <summary>
    /// Under de-DE, 50.5 would be written as 50,5, yet the expressions must still carry a point.
    /// The finally restores the culture so that later tests keep theirs.
    /// </summary>
    [Fact]
    public void ImportWritesTheFactorAndConstantWithAPointUnderADecimalCommaCulture()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            string output = Import("1", "50.5", UnitFile("dem.grd", "ft"), UnitFile("area.ply", "m"));

            Assert.Contains("CHANNELINPUTBOX=C0 = 0.3048*_DEM;", output);
            Assert.Contains("CHANNELINPUTBOX=C0 = _DEM+50.5;", output);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// Type 2 samples the elevation grid into Z with nothing added; type 0 sets Z to the constant
    /// without sampling. Neither keeps a _DEM channel in the database.
    /// </summary>
    [Theory]
    [InlineData("2", "", "C0 = _DEM+0", true)]
    [InlineData("0", "5", "C0 = 5", false)]
    public void ImportSetsZFromTheElevationGridOrTheConstantAndKeepsNoDem(string type, string constant, string expression, bool sampled)
    {
        string output = Import(type, constant, UnitFile("dem.grd", "m"), "");

        Assert.Equal(sampled, output.Contains("gridsamp.gx:"));
        Assert.Contains("CHANNELINPUTBOX=" + expression + ";", output);
        Assert.Equal(new[] { "X\t\tX", "Y\t\tY", "sensor\t\t", "Z\t\tZ" }, File.ReadAllLines(gdb));
    }

    [Theory]
    [InlineData("", "5", "dem.grd", "Elevation type not set in VOXI_GRID_GDB_IMPORT.TYPE")]
    [InlineData("2", "", "", "Elevation grid not set for Constant above terrain or for elevation grid")]
    [InlineData("0", "", "", "Constant value not set for Constant elevation or for Constant above terrain")]
    public void ImportAbortsOnAMissingParameter(string type, string constant, string elevationGrid, string message)
    {
        Assert.Equal(message, Assert.ThrowsAny<Exception>(() => Import(type, constant, elevationGrid, "")).Message);
    }
}
