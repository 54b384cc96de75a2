// Stand-in for the host's quantities library (NorleZo.Quantities); not the real library, the
// length units with their scaling to metres.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorleZo.Quantities
{
    /// <summary>
    /// A unit, known by its symbol; two units with the same symbol are equal.
    /// </summary>
    public class Unit
    {
        internal Unit(string symbol, double toBaseUnit)
        {
            Symbol = symbol;
            ToBaseUnit = toBaseUnit;
        }

        public string Symbol { get; }

        /// <summary>The factor that turns a value in this unit into the base unit (metres for lengths).</summary>
        public double ToBaseUnit { get; }

        public override bool Equals(object obj) => obj is Unit other && other.Symbol == Symbol;

        public override int GetHashCode() => Symbol.GetHashCode();

        public override string ToString() => Symbol;
    }

    /// <summary>
    /// A physical quantity and its units.
    /// </summary>
    public class Quantity
    {
        private readonly List<Unit> units;

        internal Quantity(Unit baseUnit, params Unit[] otherUnits)
        {
            units = otherUnits.Prepend(baseUnit).ToList();
        }

        public IEnumerable<Unit> GetCompatibleUnits(bool includeSelf) => includeSelf ? units : units.Skip(1);
    }

    public static class StaticQuantities
    {
        public static Quantity Length { get; } = new Quantity(
            new Unit("m", 1.0),
            new Unit("cm", 0.01),
            new Unit("mm", 0.001),
            new Unit("µm", 1e-6),
            new Unit("km", 1000.0),
            new Unit("in", 0.0254),
            new Unit("ft", 0.3048),
            new Unit("yd", 0.9144));
    }

    public static class UnitFactory
    {
        public static Unit Create(string symbol)
        {
            return StaticQuantities.Length.GetCompatibleUnits(true).FirstOrDefault(unit => unit.Symbol == symbol)
                ?? throw new ArgumentException($"Unknown unit {symbol}.", nameof(symbol));
        }
    }
}
