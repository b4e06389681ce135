// Stand-in for the maker's EUM (units and quantities) part of the DFS file library: only the members
// that the provider calls. Codes are plain ints, so any code round-trips through a cast.
namespace LANNOLOR.Generic.MikeZero
{
    public enum eumItem
    {
        eumIItemUndefined = 999,
        eumIWaterLevel = 100000,
        eumIDischarge = 100001,
        eumIWaterDepth = 100280,
        eumIPrecipitationRate = 100431,
        eumIPressure = 100450,
    }

    public enum eumUnit
    {
        eumUUnitUndefined = 0,
        eumUmeter = 1000,
        eumUsec = 1400,
        eumUminute = 1401,
        eumUhour = 1402,
        eumUday = 1403,
        eumUmillisec = 1406,
        eumUm3PerSec = 1800,
    }

    public interface IeumQuantity
    {
        eumItem Item { get; }
    }

    public class eumQuantity : IeumQuantity
    {
        public eumQuantity(eumItem item) : this(item, eumUnit.eumUUnitUndefined) { }

        public eumQuantity(eumItem item, eumUnit unit)
        {
            Item = item;
            Unit = unit;
        }

        public static eumQuantity Create(eumItem item, eumUnit unit)
        {
            return new eumQuantity(item, unit);
        }

        public eumItem Item { get; }
        public eumUnit Unit { get; }
        public int ItemInt => (int)Item;
        public int UnitInt => (int)Unit;

        // Display texts; a code without a description shows its enum name.
        public string ItemDescription => Item switch
        {
            eumItem.eumIWaterLevel => "Water Level",
            eumItem.eumIDischarge => "Discharge",
            eumItem.eumIWaterDepth => "Water Depth",
            eumItem.eumIPrecipitationRate => "Precipitation Rate",
            eumItem.eumIPressure => "Pressure",
            _ => Item.ToString(),
        };

        public string UnitDescription => Unit switch
        {
            eumUnit.eumUmeter => "meter",
            eumUnit.eumUsec => "sec",
            eumUnit.eumUm3PerSec => "m^3/s",
            _ => Unit.ToString(),
        };
    }
}
