/*
 * Parses a Dfs2d series id made of ';'-separated key=value parts. The parts name an item and a
 * location given as an element id, a Latitude/Longitude pair or an X/Y pair. The raw string is
 * kept as Id and drives equality, hashing and ToString.
 */
using System;
using System.Linq;
using System.Globalization;

namespace LANNOLOR.Services.Provider.MIKE
{
    internal class Dfs2dTimeSeriesId
    {
        public Dfs2dTimeSeriesId(string id)
        {
            if (id == null)
                throw new ArgumentNullException("id");

            // -1 marks an element id that was not given, since the checks below test ElementId <
            // 0.
            ElementId = -1;

            try
            {
                Id = id;

                var parts = id.Split(';');
                // A part without '=' or a key given twice makes this throw, and any text after a
                // second '=' in a part is dropped. A trailing ';' leaves an empty part that also
                // throws.
                var dict = parts.ToDictionary(r => r.Split('=')[0], r => r.Split('=')[1]);
                foreach (var s in dict)
                {
                    switch (s.Key)
                    {
                        case "ElementId":
                            ElementId = Convert.ToInt32(s.Value);
                            break;
                        case "Item":
                            Item = s.Value;
                            break;
                        case "Latitude":
                            // Invariant culture makes "123.4" parse the same whatever the
                            // machine's locale.
                            Latitude = double.Parse(s.Value, CultureInfo.InvariantCulture);
                            break;
                        case "Longitude":
                            Longitude = double.Parse(s.Value, CultureInfo.InvariantCulture);
                            break;
                        case "X":
                            X = double.Parse(s.Value, CultureInfo.InvariantCulture);
                            break;
                        case "Y":
                            Y = double.Parse(s.Value, CultureInfo.InvariantCulture);
                            break;
                        default:
                            throw new ArgumentException("Unknown part of id " + s.Key);
                    }
                }

                // Errors
                if ((!X.HasValue || !Y.HasValue) && (!Longitude.HasValue || !Latitude.HasValue) && ElementId < 0)
                    throw new ArgumentException("Either X and Y or Latitude and Longitude or ElementId must be provided");
                if (((X.HasValue && Y.HasValue) || (Longitude.HasValue && Latitude.HasValue)) && ElementId >= 0)
                    throw new ArgumentException("Specify either ElementId or coordinates. Not both.");
            }
            catch (Exception ex)
            {
                // Every failure, including the ArgumentExceptions thrown above, is rethrown with
                // the format help and the cause's message appended, not as an inner exception.
                throw new ArgumentException("Could not parse time series id string '" + id + "'. A times series id has the following format:" +
                            "\n\nItem=<field>;ElementId=<element id>\n" +
                            "Item=<item>;Latitude=<latitude>;Longitude=<longitude>\n" +
                            "Item=<item>;X=<x>;Y=<y>" +
                            "\nTime series id example: Item=PWD;X=123.4;Y=567.8" +
                            "\n" + ex.Message);
            }
        }

        public string Id { get; private set; }
        public int ElementId { get; private set; }
        public string Item { get; private set; }
        public double? Latitude { get; private set; }
        public double? Longitude { get; private set; }
        public double? X { get; private set; }
        public double? Y { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as Dfs2dTimeSeriesId;
            if (other == null)
                return base.Equals(obj);
            // Equality is on the raw string, so "Item=a;X=1;Y=2" and "X=1;Y=2;Item=a" are
            // different ids even though they parse alike.
            return object.Equals(Id, other.Id);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public override string ToString()
        {
            return Id;
        }
    }
}
