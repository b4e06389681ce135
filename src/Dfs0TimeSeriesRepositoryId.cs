/*
 * Formats and parses the id of one dfs0 item, made of an item number, an item name and an optional
 * eum quantity, and tests whether a file item matches it. Parse accepts a plain integer, or
 * "<n>(name:<name>)" with an optional "[eum:<eumItem>]" after it. It takes any other string as a
 * bare name.
 */
using System;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Generic.MikeZero.DFS;
using System.Text.RegularExpressions;
using System.Globalization;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// Sample time series id string:
    ///  - "2(name:rainfall)"
    ///  - "2(name:rainfall)[eum:eumItem.eumIPrecipitationRate]"
    /// </summary>
    public class Dfs0TimeSeriesRepositoryId
    {
        public string ItemName { get; private set; }
        public IeumQuantity EumQuantity { get; private set; }
        public int ItemNo { get; private set; }

        public Dfs0TimeSeriesRepositoryId(int itemNo, string name = null, IeumQuantity eQuantity = null)
        {
            ItemName = name;
            ItemNo = itemNo;
            EumQuantity = eQuantity;
        }

        public override string ToString()
        {
            // With number 2 and name "rainfall" this gives "2(name:rainfall)"; the eum part is
            // added only when a quantity is set.
            var result = string.Format(CultureInfo.InvariantCulture, "{0}(name:{1})", ItemNo, ItemName);
            if (EumQuantity != null)
                result = string.Format("{0}[eum:{1}]", result, EumQuantity.Item);

            return result;
        }

        public bool EqualTo(IDfsDynamicItemInfo dfsItem)
        {
            // Null or empty name, negative number or null quantity act as wildcards, so Parse's fallback id
            // with number -1 matches by name only, and "2(name:)" by number only.
            if ((string.IsNullOrEmpty(ItemName) || dfsItem.Name == ItemName) &&
                (ItemNo < 0 || dfsItem.ItemNumber == ItemNo) &&
                (EumQuantity == null || dfsItem.Quantity.Item == EumQuantity.Item))
                return true;
            return false;
        }

        public static Dfs0TimeSeriesRepositoryId Parse(string s)
        {
            try
            {
                int itemNo;

                // Item number only
                if (int.TryParse(s, out itemNo))
                    return new Dfs0TimeSeriesRepositoryId(itemNo);

                // Item name?
                // "2(name:rainfall)"
                var prefix = "";
                var item = "";
                var eum = "";

                // The number prefix must start the string, so "x2(name:a)" has no prefix and ends
                // up as a bare name.
                var matches = Regex.Match(s, "^\\d+\\(name:");
                if (matches.Success)
                    prefix = matches.Value;

                // The greedy match runs from the first "(name:" to the last ")", so "2(name:a(b))"
                // keeps the name "a(b)".
                matches = Regex.Match(s, "\\(name:.*\\)");
                if (matches.Success)
                    item = matches.Value;

                matches = Regex.Match(s, "\\[eum:.+\\]");
                if (matches.Success)
                    eum = matches.Value;

                if (!string.IsNullOrEmpty(prefix) && !string.IsNullOrEmpty(item))
                {
                    // Dropping the six characters of "(name:" leaves the digits; a number too
                    // large for int throws and is rewrapped below.
                    var prefixParts = prefix.Substring(0, prefix.Length - 6);
                    itemNo = int.Parse(prefixParts);
                    var itemName = item.Substring(6, item.Length - 7);

                    if (string.IsNullOrEmpty(eum))
                        return new Dfs0TimeSeriesRepositoryId(itemNo, itemName);
                    else
                    {
                        // Strips "[eum:" and "]"; an unknown enum name throws and is rewrapped
                        // below.
                        var eumStr = eum.Substring(5, eum.Length - 6);
                        var eumValue = (eumItem)Enum.Parse(typeof(eumItem), eumStr);
                        return new Dfs0TimeSeriesRepositoryId(itemNo, itemName, new eumQuantity(eumValue));
                    }
                }

                // Fallback: number -1 makes EqualTo match by name only, and a string with an eum
                // part but no number prefix lands here whole. An empty string gives number -1 and
                // an empty name, which matches any item.
                return new Dfs0TimeSeriesRepositoryId(-1, s);
            }
            catch (Exception ex)
            {
                // A null string fails in Regex.Match and also ends up here.
                throw new ArgumentException("Could not parse time series id string '" + s + "'. A times series id has the following format:" +
                            "\n\n<Item No>(name:<Item Name>)[eum:<eumItem>]" +
                            "\n\n<Item No> is the time series item index - e.g. 1" +
                            "\n<eumItem> is MIKE eum item type - e.g. eumIWaterLevel" +
                            "\n<Item Name> is the time series item name - e.g. rain fall\n", "s", ex);
            }
        }
    }
}
