// Stands in for the host's API (not the host): a grid or polygon file is plain text whose first
// line is the unit of its coordinate system (m, ft, ...).
using System;
using System.IO;
using System.Linq;
using UnitsNet;

namespace Ixritra.Core
{
    public class CoordinateSystem
    {
        internal CoordinateSystem(string file) { AbbreviatedUnitName = File.ReadLines(file).First().Trim(); }

        public string AbbreviatedUnitName { get; }

        /// <summary>Converts a length given in unit into this coordinate system's unit.</summary>
        public double ConvertValueFromUnit(string unit, double value)
        {
            return UnitConverter.ConvertByAbbreviation(value, "Length", unit, AbbreviatedUnitName);
        }
    }

    public class Polygon : IDisposable
    {
        readonly CoordinateSystem coordinateSystem;

        Polygon(string file) { coordinateSystem = new CoordinateSystem(file); }

        public static Polygon CreateList(string file) { return new Polygon(file); }

        public CoordinateSystem GetCoordinateSystem() { return coordinateSystem; }

        public void Dispose() { }
    }

    public class Grid : IDisposable
    {
        readonly CoordinateSystem coordinateSystem;

        Grid(string file) { coordinateSystem = new CoordinateSystem(file); }

        public static Grid OpenReadOnly(string file) { return new Grid(file); }

        public string GetCoordinateSystemUnits() { return coordinateSystem.AbbreviatedUnitName; }

        public void Dispose() { }
    }
}
