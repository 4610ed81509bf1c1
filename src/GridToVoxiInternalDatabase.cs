using System;
using System.Globalization;
using System.Linq;
using Ixritra.GX.Controls.Helpers;
using Ixritra.GX;
using GeoEngine.Core.GXNet;

namespace Ixritra.GX.Voxi
{
    [Translation("core", "GX/Voxi")]
    class GridToVoxiInternalDatabase : TranslateCGXNETCore, IDisposable
    {
        #region Constructors
        public GridToVoxiInternalDatabase(int i) : base((IntPtr)i) { }
        #endregion

        // Fields.
        int elevationType;
        string gridFileName = string.Empty;
        string gdbFileName = string.Empty;
        string elevationGridFileName = string.Empty;
        string polygonFileName = string.Empty;
        double constantValue = -1e32;
        int sampleDecimation = -2147483647;
        
        // Methods.
        [GeoEngine.Core.GXNet.CGXAttribute("")]		// Import grd to VOXI gdb.
        public void Import()
        {
            int iStored = CSYS.iInteractive();	// Interactive flag.
            try
            {
                // Read import parameters.
                elevationType = CSYS.iGetInt("VOXI_GRID_GDB_IMPORT", "ELEVATION_TYPE");
                // Case 0 reads only the constant; case 1 reads the terrain grid and the constant;
                // case 2 reads the elevation grid and forces the constant to 0, so the later
                // expression leaves the sampled heights unshifted.
                switch (elevationType)
                {
                    case 0: // Constant elevation
                        constantValue = CSYS.rGetReal("VOXI_GRID_GDB_IMPORT", "CONSTANT");
                        break;
                    case 1: // Constant above terrain
                        CSYS.GtString("VOXI_GRID_GDB_IMPORT", "ELEVATION_GRD", ref gridFileName);
                        constantValue = CSYS.rGetReal("VOXI_GRID_GDB_IMPORT", "CONSTANT");
                        break;
                    case 2: // Elevation grid
                        CSYS.GtString("VOXI_GRID_GDB_IMPORT", "ELEVATION_GRD", ref gridFileName);
                        constantValue = 0;
                        break;
                    default:
                        CSYS.Abort("Elevation type not set in VOXI_GRID_GDB_IMPORT.TYPE");
                        break;
                }

                // The terrain grid is read into gridFileName here, and that field is overwritten
                // by the GRD parameter further down, so this check only sees the value read in the
                // switch.
                if (string.IsNullOrEmpty(gridFileName))
                {
                    if (elevationType == 1 || elevationType == 2)
                        CSYS.Abort("Elevation grid not set for Constant above terrain or for elevation grid");
                }

                // -1e32 is the field's starting value, so an equal value here means the switch
                // never replaced it. For types 0 and 1 that is treated as a missing constant.
                if (constantValue == -1e32)
                {
                    if (elevationType == 0 || elevationType == 1)
                        CSYS.Abort("Constant value not set for Constant elevation or for Constant above terrain");
                }

                // Only from here on does gridFileName hold the grid to import, replacing the value
                // the switch read for the checks above.
                CSYS.GtString("VOXI_GRID_GDB_IMPORT", "GRD", ref gridFileName);
                CSYS.GtString("VOXI_GRID_GDB_IMPORT", "GDB", ref gdbFileName);
                CSYS.GtString("VOXI_GRID_GDB_IMPORT", "ELEVATION_GRD", ref elevationGridFileName);
                CSYS.GtString("VOXI_GRID_GDB_IMPORT", "POLYGON", ref polygonFileName);
                sampleDecimation = CSYS.iGetInt("VOXI_GRID_GDB_IMPORT", "DECIMATION");

                // The interactive state is switched off while the GX steps below run and put back
                // afterwards, also when a step throws.
                CSYS.SetInteractive(0);

                // Importing grid into VOXI gdb.
                ImportGridToDatabase();
                // The database is loaded once the import has written it, and stays loaded through
                // sampling and the constant step. It is unloaded before the channel deletion,
                // which opens it directly.
                Desktop.GXNet.CEDB.Load(gdbFileName);

                // Sampling grid into VOXI gdb.
                if (elevationType != 0)
                    SampleGrid();

                // Apply constant or shift the surface.
                AddConstant();

                // Delete DEM channel if elevation grid
                Desktop.GXNet.CEDB.UnLoad(gdbFileName);

                // For an elevation grid, the sampled _DEM values are already copied into Z by the
                // expression, so the helper channel can be removed. For terrain plus constant,
                // _DEM is kept.
                if (elevationType == 2)
                    DeleteChannel("_DEM");

            }
            catch (Exception x)
            {
                // An exception with an empty message passes without an abort, so the run ends
                // quietly.
                if (x.Message.Length > 0)	// Exception with empty message should be ignored.
                    CSYS.Abort(x.Message);
            }
            finally
            {
                CSYS.SetInteractive(iStored);
            }
        }

        /// <summary>
        /// Clips the grid with the polygon when one is set, imports it with GRIDGDB, then renames
        /// the data channel to sensor and adds a new Z channel.
        /// </summary>
        void ImportGridToDatabase()
        {
            // We will run GRIDMASK to mask the input grid. We will output the 
            // data to a temporary cell file.
            string maskedGrid = string.Empty;
            // A temporary grid name is reserved every time, even with no polygon, and the finally
            // block deletes that file whichever path runs.
            CSYS.ITempFileExt("grd", ref maskedGrid);

            try
            {
                // Mask and re-write.
                if (!string.IsNullOrEmpty(polygonFileName))
                {
                    // Run GRIDMASK with grid name and "Outside" masking.
                    CSYS.SetString("GRIDMASK", "GRDIN", gridFileName);
                    CSYS.SetString("GRIDMASK", "GRDOUT", maskedGrid);
                    CSYS.SetString("GRIDMASK", "POLY", polygonFileName);
                    CSYS.SetString("GRIDMASK", "MASKOPT", "OUTSIDE");
                    CSYS.SetString("GRIDMASK", "RESIZE", "YES");
                    CSYS.iRunGX("gridmask.gx");
                    Desktop.GXNet.CEDB.UnLoad(maskedGrid);
                    // After masking, the import reads the temporary clipped grid in place of the
                    // user's grid.
                    gridFileName = maskedGrid;
                }

                // Import the (masked) grid data.
                CSYS.SetString("GRIDGDB", "GRD", gridFileName);   // Grid file name.
                CSYS.SetString("GRIDGDB", "GDB", gdbFileName);   // Database file name.
                // The same decimation is sent for both X and Y. For example, 2 keeps every second
                // sample in each direction.
                CSYS.SetString("GRIDGDB", "XDEC", sampleDecimation.ToString());   // X channel decimation.
                CSYS.SetString("GRIDGDB", "YDEC", sampleDecimation.ToString());    // Y channel decimation.
                CSYS.SetString("GRIDGDB", "INDEXCH", "No"); // Create index channel.
                CSYS.SetString("GRIDGDB", "TRIMDUM", "Trim leading/trailing dummies"); // "Trim leading/trailing dummies".
                CSYS.SetString("GRIDGDB", "DATACH", "Z"); // Name of data channel.
                CSYS.iRunGX("gridgdb.gx");
                Desktop.GXNet.CEDB.UnLoad(gdbFileName);

                // Needs GRIDGDB to have written a data channel named Z, which is set a few lines
                // up.
                CreateSensorAndZChannels();
            }
            finally
            {
                // Destroy the temporary masked grid file.
                CSYS.iDeleteGridFile(maskedGrid);
            }
        }

        // Create sensor channel and necessary duplicated Z channel.
        void CreateSensorAndZChannels()
        {
            // Renames the imported data channel Z to sensor, then duplicates X under the name Z
            // and marks it as the third coordinate channel. The new Z starts as a copy of X, and
            // the expression step later overwrites it.
            using (var db = CDB.Open(gdbFileName, "SUPER", ""))
            {
                // Create unclipped Z from "Z" data channel. Create sensor channel with original "Z" channel name.
                int zChanIndex = db.FindChan("Z");
                db.LockSymb(zChanIndex, 1, -1);
                db.SetChanName(zChanIndex, "sensor");
                db.UnLockSymb(zChanIndex);
                int xChanIndex = db.FindChan("X");
                db.DupSymbNoLock(xChanIndex, "Z");
                db.SetXYZChan(2, "Z");
            }
        }

        /// <summary>
        /// Samples the elevation grid at each X/Y into the _DEM channel. When a polygon was used,
        /// _DEM is scaled to the polygon's units and given that unit.
        /// </summary>
        void SampleGrid()
        {
            // GRIDSAMP from "_DEM" channel.
            // Set GX arguments of "Elevation grid".
            CSYS.SetString("GRIDSAMP", "X", "X");
            CSYS.SetString("GRIDSAMP", "Y", "Y");
            CSYS.SetString("GRIDSAMP", "Z", "_DEM");
            CSYS.SetString("GRIDSAMP", "GRID", elevationGridFileName);
            CSYS.iRunGX("gridsamp.gx");

            // Apply polygon to mask DEM channel outside grid mask and multiple by units factor.
            if (!string.IsNullOrEmpty(polygonFileName)) // Polygon was used.
            {
                using (var polygons = Core.Polygon.CreateList(polygonFileName))
                using (var dem = Core.Grid.OpenReadOnly(elevationGridFileName))
                {
                    string polyUnits = polygons.GetCoordinateSystem().AbbreviatedUnitName;
                    string demUnits = dem.GetCoordinateSystemUnits();
                    if (!polyUnits.Equals(demUnits))
                    {
                        // The factor converts one DEM unit into polygon units; for example, feet
                        // into metres gives about 0.3048. A factor of exactly 1.0 skips the extra
                        // expression run.
                        double unitsFactor = polygons.GetCoordinateSystem().ConvertValueFromUnit(demUnits, 1.0);
                        if (unitsFactor != 1.0)
                            MultiplyByConstant("_DEM", unitsFactor);
                    }
                    // Set units for output channel to the same as polygon or grid.
                    using (var db = CDB.Open(gdbFileName, "SUPER", ""))
                    {
                        int chanIndex = db.FindChan("_DEM");
                        db.LockSymb(chanIndex, 1, -1);
                        db.SetChanUnit(chanIndex, polyUnits);
                        db.UnLockSymb(chanIndex);
                    }
                }
            }
        }

        void DeleteChannel(string chanName)
        {
            using (var db = CDB.Open(gdbFileName, "SUPER", ""))
            {
                int chanIndex = db.FindChan(chanName);
                db.LockSymb(chanIndex, 1, -1);
                db.DeleteSymb(chanIndex);
                db.Commit();
            }
        }

        /// <summary>
        /// Writes Z as either the constant alone (type 0) or _DEM plus the constant (types 1 and
        /// 2). Type 2 adds 0. Both cases need the database loaded, because the expression runs on
        /// the current database.
        /// </summary>
        void AddConstant()
        {
            if (elevationType == 0)
            {
                // The constant a part of the expression
                CSYS.SetString("MATHEXPRESSIONBUILDER", "CHANNELINPUTBOX", string.Format(CultureInfo.InvariantCulture, "C0 = {0}", constantValue));
            }
            else
            {
                // The _DEM + constant part of the expression
                CSYS.SetString("MATHEXPRESSIONBUILDER", "CHANNELINPUTBOX", string.Format(CultureInfo.InvariantCulture, "C0 = _DEM+{0}", constantValue));
            }

            CSYS.SetString("MATHEXPRESSIONBUILDER", "CHANNELEXPRESSIONFILE", ""); // Math expression not stored as Ixritra VV file.
            CSYS.SetString("MATHEXPRESSIONBUILDER", "CHANNELSTOREDID0", "C0");
            CSYS.SetString("MATHEXPRESSIONBUILDER", "CHANNELSTOREDVALUE0", "Z"); // Output channel is Z
            CSYS.SetString("MATHEXPRESSIONBUILDER", "CHANNELNUMSTORED", "1");
            CSYS.SetString("MATHEXPRESSIONBUILDER", "CHANNELTRIGUNITS", "Radians");

            CSYS.iRunGX("geogxnet.dll(Ixritra.GX.MathExpressionBuilder.MathExpressionBuilder;RunChannel)");
        }

        /// <summary>
        /// Overwrites the channel in place with factor times the channel. The value is written with
        /// the invariant culture, so the decimal separator is always a point.
        /// </summary>
        void MultiplyByConstant(string channel, double unitsFactor)
        {
            CSYS.SetString("MATHEXPRESSIONBUILDER", "CHANNELINPUTBOX", string.Format(CultureInfo.InvariantCulture, "C0 = {0}*{1}", unitsFactor, channel));
            CSYS.SetString("MATHEXPRESSIONBUILDER", "CHANNELEXPRESSIONFILE", ""); // Math expression not stored as Ixritra VV file.
            CSYS.SetString("MATHEXPRESSIONBUILDER", "CHANNELSTOREDID0", "C0");
            CSYS.SetString("MATHEXPRESSIONBUILDER", "CHANNELSTOREDVALUE0", channel); // Output channel is channel argument.
            CSYS.SetString("MATHEXPRESSIONBUILDER", "CHANNELNUMSTORED", "1");

            // Run mathexpressionbuilder
            CSYS.iRunGX("geogxnet.dll(Ixritra.GX.MathExpressionBuilder.MathExpressionBuilder;RunChannel)");
        }
    }
}
