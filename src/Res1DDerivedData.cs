/*
 * Adds derived result quantities (flood, depth, water minus critical level, absolute discharge,
 * pipe filling and pressure) to the nodes and reaches of a result set, and computes their values
 * from water level or discharge. The work has two phases that act on the same ResultData in place.
 * EnableDerivedData appends empty data items wherever a capability check allows the quantity.
 * CalculateDerivedData then fills those items for each time step. Both phases use the same
 * CanAddQuantityForNode and CanAddQuantityForReach checks, so the calculation expects the items to
 * exist already and throws when a node or reach passes a check but has no matching item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.ResultDataAccess;
using System.Diagnostics.CodeAnalysis;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// A class that handles the calculated derived quantities for ItemTypeGroup.ReachItem and ItemTypeGroup.NodeItem.
    /// </summary>
    [SuppressMessage("ReSharper", "AccessToStaticMemberViaDerivedType")]
    internal class Res1DDerivedData
    {
        #region Constants & Fields

        /// <summary>
        /// Each name serves as both the Id and the Description of the quantity built by
        /// GetDerivedQuantityByName; IsDerivedQuantity and the reach dependency switch match on Id,
        /// while the capability and calculation code match on Description.
        /// </summary>
        public const string QuantityNameFlood = "Flood";
        public const string QuantityNameDepth = "Depth";
        public const string QuantityNameCrit = "Water minus Critical Level";
        public const string QuantityNameAbsDischarge = "Absolute discharge";
        public const string QuantityNamePipeFilling = "Filling";
        public const string QuantityNamePressure = "Pressure";

        /// <summary>
        /// The result set that both phases read and change in place: derived items are appended to
        /// its nodes and reaches and then filled with time series.
        /// </summary>
        private readonly ResultData _resultData;

        #endregion Constants & Fields

        #region Construction

        public Res1DDerivedData(ResultData resultData)
        {
            _resultData = resultData;
        }

        #endregion Construction

        #region Public methods

        /// <summary>
        /// Matches on Id only, so a quantity carrying one of these names only in its Description is
        /// not treated as derived here.
        /// </summary>
        public static bool IsDerivedQuantity(IQuantity quantity)
        {
            switch (quantity.Id)
            {
                case QuantityNameFlood:
                case QuantityNameDepth:
                case QuantityNameCrit:
                case QuantityNameAbsDischarge:
                case QuantityNamePipeFilling:
                case QuantityNamePressure:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns a new Quantity instance on each call and null for any other name. Filling is a
        /// ratio of depth to section height, so it gets an undefined item and unit; pressure is
        /// expressed in metres of water.
        /// </summary>
        public static IQuantity GetDerivedQuantityByName(string quantityName)
        {
            if (quantityName == QuantityNameFlood)
                return new Quantity(QuantityNameFlood, QuantityNameFlood, eumItem.eumIWaterLevel, eumUnit.eumUmeter);

            if (quantityName == QuantityNameDepth)
                return new Quantity(QuantityNameDepth, QuantityNameDepth, eumItem.eumIWaterDepth, eumUnit.eumUmeter);

            if (quantityName == QuantityNameCrit)
                return new Quantity(QuantityNameCrit, QuantityNameCrit, eumItem.eumIWaterLevel, eumUnit.eumUmeter);

            if (quantityName == QuantityNameAbsDischarge)
                return new Quantity(QuantityNameAbsDischarge, QuantityNameAbsDischarge, eumItem.eumIDischarge,
                    eumUnit.eumUm3PerSec);

            if (quantityName == QuantityNamePipeFilling)
                return new Quantity(QuantityNamePipeFilling, QuantityNamePipeFilling,
                    eumItem.eumIItemUndefined, eumUnit.eumUUnitUndefined);

            if (quantityName == QuantityNamePressure)
                return new Quantity(QuantityNamePressure, QuantityNamePressure, eumItem.eumIPressure,
                    eumUnit.eumUmeter);

            return null;
        }

        /// <summary>
        /// Linear scan that relies on Quantity.Equals. It returns false for an empty collection,
        /// which lets EnableDerivedData add an item only once per node or reach.
        /// </summary>
        private bool IsContainDataItem(IDataItems DataItems, IQuantity quantity)
        {
            var isContain = false;
            foreach (var dataItem in DataItems)
            {
                if (!dataItem.Quantity.Equals(quantity))
                    continue;
                isContain = true;

                break;
            }

            return isContain;
        }

        /// <summary>
        /// Adds an empty data item for each requested quantity to every node and reach that passes
        /// the capability check, skipping quantities already present, so repeated calls do not
        /// duplicate items. A null argument is replaced by a local list the caller never sees,
        /// while an empty list passed in gets the six defaults added to it.
        /// </summary>
        public void EnableDerivedData(List<IQuantity> quantities)
        {
            if (quantities == null || quantities.Count == 0)
            {
                if (quantities == null)
                    quantities = new List<IQuantity>();

                quantities.Add(GetDerivedQuantityByName(QuantityNameFlood));
                quantities.Add(GetDerivedQuantityByName(QuantityNameDepth));
                quantities.Add(GetDerivedQuantityByName(QuantityNameCrit));
                quantities.Add(GetDerivedQuantityByName(QuantityNameAbsDischarge));
                quantities.Add(GetDerivedQuantityByName(QuantityNamePipeFilling));
                quantities.Add(GetDerivedQuantityByName(QuantityNamePressure));
            }

            #region Node

            // Node items get one element per time step, because the node calculation reads only
            // element 0 of the node's water level.
            for (var nodeIndex = 0; nodeIndex < _resultData.Nodes.Count; nodeIndex++)
            {
                foreach (var quantity in quantities)
                {
                    if (IsContainDataItem(_resultData.Nodes[nodeIndex].DataItems, quantity))
                        continue;
                    if (!CanAddQuantityForNode(quantity, nodeIndex))
                        continue;
                    // NumberWithinGroup is the node's position in Nodes, which ties the item to
                    // its node.
                    var dataItem = new DataItem(false)
                    {
                        Quantity = quantity,
                        ItemTypeGroup = ItemTypeGroup.NodeItem,
                        NumberWithinGroup = nodeIndex, 
                        TimeData = new TimeDataVectorTS(1)
                    };
                    _resultData.Nodes[nodeIndex].DataItems.Add(dataItem);
                }
            }

            #endregion Node

            #region Reach

            // Reach items copy the shape and index list of the water level item, or of the
            // discharge item for absolute discharge, so element i of a derived item maps to the
            // same grid point as element i of its source.
            for (var reachIndex = 0; reachIndex < _resultData.Reaches.Count; reachIndex++)
            {
                var dataItemWaterLevel =
                    _resultData.Reaches[reachIndex].GetDataItem(Quantity.Create(PredefinedQuantity.WaterLevel));

                var dataItemDischarge =
                    _resultData.Reaches[reachIndex].GetDataItem(Quantity.Create(PredefinedQuantity.Discharge));
                // Falls back to any item whose Description is "Discharge". CanAddQuantityForReach
                // and the absolute discharge calculation apply the same fallback, so the three
                // lookups find the same item.
                if (dataItemDischarge == null)
                {
                    dataItemDischarge = _resultData.Reaches[reachIndex].DataItems.FirstOrDefault(item =>
                        item.Quantity.Description == "Discharge");
                }

                // Both aliases refer to the discharge item: one supplies the element count, the
                // other the index list.
                var dataItemForTimeData = dataItemDischarge;
                var dataItemForIndexList = dataItemDischarge;

                foreach (var quantity in quantities)
                {
                    if (IsContainDataItem(_resultData.Reaches[reachIndex].DataItems, quantity))
                        continue;
                    if (!CanAddQuantityForReach(quantity, reachIndex))
                        continue;
                    // Absolute discharge is shaped like discharge; every other reach quantity is
                    // shaped like water level.
                    var isAbsDischarge = quantity.Description == QuantityNameAbsDischarge;
                    var item = new DataItem(true)
                    {
                        Quantity = quantity,
                        ItemTypeGroup = ItemTypeGroup.ReachItem,
                        NumberWithinGroup = reachIndex,
                        IndexList = new int[isAbsDischarge ? dataItemForIndexList.IndexList.Length : dataItemWaterLevel.IndexList.Length],
                        TimeData = new TimeDataVectorTS(isAbsDischarge ? dataItemForTimeData.TimeData.NumberOfElements : dataItemWaterLevel.TimeData.NumberOfElements)
                    };

                    // Copies element by element, so the new item gets its own array and does not
                    // share the source's.
                    for (var index = 0; index < item.IndexList.Length; index++)
                    {
                        item.IndexList[index] = isAbsDischarge ? dataItemForIndexList.IndexList[index] : dataItemWaterLevel.IndexList[index];
                    }

                    _resultData.Reaches[reachIndex].DataItems.Add(item);
                }
            }

            // Runs after both loops so that the derived properties of the result set take the
            // newly appended items into account.
            _resultData.GenerateDerivedProperties();

            #endregion Reach
        }

        #region Private methods

        /// <summary>
        /// Reports whether the quantity can be computed for the reach. This needs at least one grid
        /// point, because First throws InvalidOperationException on an empty sequence.
        /// </summary>
        private bool CanAddQuantityForReach(IQuantity quantity, int iReachIndex)
        {
            var startNode = _resultData.Nodes[_resultData.Reaches[iReachIndex].StartNodeIndex];
            var endNode = _resultData.Nodes[_resultData.Reaches[iReachIndex].EndNodeIndex];
            var startSewerNode = startNode as IRes1DSewerNode;
            var endSewerNode = endNode as IRes1DSewerNode;
            var startOutlet = startNode as IRes1DOutlet;
            var endOutlet = endNode as IRes1DOutlet;
            double? levelStartNode = null;
            double? levelEndNode = null;

            // Cross-section code taken from the first grid point: circular is 1, rectangular is 3,
            // any other closed section is 2, and 0 means no closed section or no H grid point.
            // Only the zero versus non-zero distinction is used below.
            var typeReach = 0;
            var gridPoint = _resultData.Reaches[iReachIndex].GridPoints;
            var hPoint = gridPoint.First() as IRes1DHGridPoint;
            if (hPoint != null)
            {
                if (hPoint.CrossSection is IRes1DCircularCrossSection)
                    typeReach = 1;
                else if (hPoint.CrossSection is IRes1DRectangularCrossSection)
                    typeReach = 3;
                else
                {
                    typeReach = 2;
                    // A section that is neither circular nor rectangular counts only if it is
                    // closed, so an open section leaves 0 and rules out filling and pressure.
                    if (!(hPoint.CrossSection is IRes1DClosedCrossSection))
                        typeReach = 0;
                }
            }

            if (startSewerNode != null)
                levelStartNode = startSewerNode.GroundLevel;
            if (endSewerNode != null)
                levelEndNode = endSewerNode.GroundLevel;
            // The outlet checks run after the sewer-node checks, so a node that is both takes its
            // ground level from the outlet.
            if (startOutlet != null)
                levelStartNode = startOutlet.GroundLevel;
            if (endOutlet != null)
                levelEndNode = endOutlet.GroundLevel;

            // These quantities interpolate between the ground levels of both end nodes, so both
            // levels and a reach water level item are required.
            if (quantity.Description == QuantityNameFlood || quantity.Description == QuantityNameDepth ||
                quantity.Description == QuantityNameCrit)
            {
                if (!levelStartNode.HasValue || !levelEndNode.HasValue)
                    return false;

                var dataItem =
                    _resultData.Reaches[iReachIndex].GetDataItem(Quantity.Create(PredefinedQuantity.WaterLevel));
                if (dataItem == null)
                    return false;
                return true;
            }

            // Absolute discharge needs only a discharge item and does not depend on node types or
            // the cross-section.
            if (quantity.Description == QuantityNameAbsDischarge)
            {
                var dataItem = _resultData.Reaches[iReachIndex].GetDataItem(Quantity.Create(PredefinedQuantity.Discharge));
                if (dataItem == null)
                {
                    dataItem = _resultData.Reaches[iReachIndex].DataItems.FirstOrDefault(item =>
                        item.Quantity.Description == "Discharge");
                }

                if (dataItem == null)
                    return false;
                return true;
            }

            // Filling and pressure additionally need a closed cross-section; typeReach 0 covers
            // both open sections and a first grid point that is not an H point.
            if (quantity.Description == QuantityNamePipeFilling || quantity.Description == QuantityNamePressure)
            {
                // The calculation also reads the end nodes' ground and bottom levels.
                if (typeReach == 0 || !levelStartNode.HasValue || !levelEndNode.HasValue)
                    return false;
                return true;
            }

            // Every other quantity, including a non-derived one, is refused, so EnableDerivedData
            // never adds it to a reach.
            return false;
        }

        /// <summary>
        /// Every node quantity needs a node water level. Flood and critical read the ground and
        /// critical levels of a sewer node, while depth also accepts an outlet's bottom level.
        /// Absolute discharge, filling and pressure are never admitted for nodes.
        /// </summary>
        private bool CanAddQuantityForNode(IQuantity quantity, int iNodeIndex)
        {
            var sewerNode = _resultData.Nodes[iNodeIndex] as IRes1DSewerNode;
            var outlet = _resultData.Nodes[iNodeIndex] as IRes1DOutlet;

            var waterLevel = _resultData.Nodes[iNodeIndex].GetDataItem(Quantity.Create(PredefinedQuantity.WaterLevel));
            if (waterLevel == null)
                return false;

            if (quantity.Description == QuantityNameFlood || quantity.Description == QuantityNameCrit)
            {
                if (sewerNode == null)
                    return false;
                return true;
            }

            if (quantity.Description == QuantityNameDepth)
            {
                if (sewerNode == null && outlet == null)
                    return false;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Any derived quantity maps to water level, including ones that CanAddQuantityForNode
        /// never admits on nodes. Returns null for a non-derived quantity.
        /// </summary>
        public static IQuantity[] DerivedDependentHDQuantityForNode(IQuantity derivedQuantity)
        {
            if (IsDerivedQuantity(derivedQuantity))
                return new IQuantity[] { PredefinedQuantityData.Table[PredefinedQuantity.WaterLevel] };
            return null;
        }

        /// <summary>
        /// Five quantities are matched by Id and depend on water level; absolute discharge is
        /// matched by Description and depends on discharge. Anything else returns null.
        /// </summary>
        public static IQuantity[] DerivedDependentHDQuantityForReach(IQuantity derivedQuantity)
        {
            switch (derivedQuantity.Id)
            {
                case QuantityNameFlood:
                case QuantityNameDepth:
                case QuantityNameCrit:
                case QuantityNamePipeFilling:
                case QuantityNamePressure:
                    return new IQuantity[] { PredefinedQuantityData.Table[PredefinedQuantity.WaterLevel] };
            }

            if (derivedQuantity.Description == QuantityNameAbsDischarge)
                return new IQuantity[] { PredefinedQuantityData.Table[PredefinedQuantity.Discharge] };

            return null;
        }

        #endregion Private methods

        #endregion Public methods

        #region Calculate Data

        /// <summary>
        /// Non-derived quantities in the result set pass through both group branches without
        /// effect, because neither branch handles them.
        /// </summary>
        public void CalculateDerivedData()
        {
            foreach (var quantity in _resultData.Quantities)
            {
                CalculateDerivedData(quantity);
            }
        }

        /// <summary>
        /// Reaches are processed before nodes. The order does not affect the results, because each
        /// pass writes only to its own group's items.
        /// </summary>
        private void CalculateDerivedData(IQuantity quantity)
        {
            if (quantity == null)
                throw new ArgumentNullException(nameof(quantity));

            AddDerivedDataItemTSData(quantity, ItemTypeGroup.ReachItem);
            AddDerivedDataItemTSData(quantity, ItemTypeGroup.NodeItem);
        }

        private void AddDerivedDataItemTSData(IQuantity quantity, ItemTypeGroup group)
        {
            if (group == ItemTypeGroup.NodeItem)
            {
                // Only flood, depth and critical are computed on nodes, which matches the
                // quantities CanAddQuantityForNode admits.
                if (quantity.Description == QuantityNameFlood || quantity.Description == QuantityNameDepth ||
                    quantity.Description == QuantityNameCrit)
                {
                    for (var iNodeIndex = 0; iNodeIndex < _resultData.Nodes.Count; iNodeIndex++)
                    {
                        if (!CanAddQuantityForNode(quantity, iNodeIndex))
                            continue;

                        var waterLevel =
                            _resultData.Nodes[iNodeIndex].GetDataItem(
                                Quantity.Create(PredefinedQuantity.WaterLevel));
                        var sewerNode = _resultData.Nodes[iNodeIndex] as IRes1DSewerNode;
                        var outlet = _resultData.Nodes[iNodeIndex] as IRes1DOutlet;
                        var dataItem = _resultData.Nodes[iNodeIndex].DataItems.FirstOrDefault(item1 =>
                                item1.Quantity.Equals(quantity));

                        // A node passing the check without an item means EnableDerivedData did not
                        // run for this quantity.
                        if (dataItem == null)
                            throw new Exception("Missing derived data item");

                        for (var timestep = 0; timestep < waterLevel.NumberOfTimeSteps; timestep++)
                        {
                            // Each node water level has a single element at index 0.
                            var value = waterLevel.GetValue(timestep, 0);
                            var valueToSet = new float[1];
                            if (quantity.Description == QuantityNameFlood)
                            {
                                // Negative means the water is below ground. Example: water level
                                // 12.5 and ground level 14.0 give -1.5.
                                var valueDer = value - sewerNode.GroundLevel;
                                valueToSet[0] = (float)valueDer;
                            }
                            else if (quantity.Description == QuantityNameDepth)
                            {
                                // An outlet's bottom level takes precedence over a sewer node's.
                                // Example: water level 12.5 and bottom level 10.0 give a depth of
                                // 2.5.
                                var bottomLevel = (outlet != null) ? outlet.BottomLevel : sewerNode.BottomLevel;
                                var valueDer = value - bottomLevel;
                                valueToSet[0] = (float)valueDer;
                            }
                            else if (quantity.Description == QuantityNameCrit)
                            {
                                // A critical level that is NaN or 0 counts as unset and is
                                // replaced by the ground level. Example: critical level 0, ground
                                // level 14.0 and water level 12.5 give -1.5.
                                var valueDer = value - (Double.IsNaN(sewerNode.CriticalLevel) || sewerNode.CriticalLevel == 0
                                                   ? sewerNode.GroundLevel
                                                   : sewerNode.CriticalLevel);
                                valueToSet[0] = (float)valueDer;
                            }

                            // One single-value array is added per time step, in time-step order.
                            dataItem.TimeData.Add(valueToSet);
                        }
                    }

                    // Returning here keeps the node pass from reaching the reach branch; other
                    // quantities in the node group fall through that branch without effect.
                    return;
                }
            }

            if (group == ItemTypeGroup.ReachItem)
            {
                switch (quantity.Description)
                {
                    case QuantityNameAbsDischarge:
                        // Each reach that has a discharge item gets the absolute value of every
                        // element at every time step.
                        for (var iReachIndex = 0; iReachIndex < _resultData.Reaches.Count; iReachIndex++)
                        {
                            if (!CanAddQuantityForReach(quantity, iReachIndex))
                                continue;

                            var discharge =
                                _resultData.Reaches[iReachIndex].GetDataItem(Quantity.Create(
                                    PredefinedQuantity.Discharge));
                            if (discharge == null)
                            {
                                discharge =
                                    _resultData.Reaches[iReachIndex].DataItems.FirstOrDefault(item => item.Quantity.Description == "Discharge");
                                if (discharge == null)
                                    continue;
                            }

                            var dataItem =
                                _resultData.Reaches[iReachIndex].DataItems.FirstOrDefault(item1 =>
                                    item1.Quantity.Equals(quantity));

                            if (dataItem == null)
                                throw new Exception("Missing derived data item");

                            for (var timestep = 0; timestep < discharge.NumberOfTimeSteps; timestep++)
                            {
                                var valueToSet = new float[discharge.NumberOfElements];

                                for (var index = 0; index < discharge.NumberOfElements; index++)
                                {
                                    // Example: a discharge of -0.3 m3/s in a reversed-flow element
                                    // is stored as 0.3.
                                    var value = Math.Abs(discharge.GetValue(timestep, index));
                                    valueToSet[index] = (float) value;
                                }

                                dataItem.TimeData.Add(valueToSet);
                            }
                        }

                        break;

                    case QuantityNameFlood:
                    case QuantityNameDepth:
                    case QuantityNameCrit:
                    case QuantityNamePipeFilling:
                    case QuantityNamePressure:
                        // The remaining quantities are interpolated linearly between the end
                        // nodes, using each element's chainage divided by the reach length.
                        for (var iReachIndex = 0; iReachIndex < _resultData.Reaches.Count; iReachIndex++)
                        {
                            if (!CanAddQuantityForReach(quantity, iReachIndex))
                                continue;

                            var reach = _resultData.Reaches[iReachIndex];

                            var waterLevel =
                                reach.GetDataItem(Quantity.Create(PredefinedQuantity.WaterLevel));

                            // The capability check for filling and pressure does not test for
                            // water level, so reaches without a water level item are skipped here.
                            if (waterLevel == null)
                                continue;

                            var dataItem =
                                reach.DataItems.FirstOrDefault(item1 =>
                                    item1.Quantity.Equals(quantity));

                            if (dataItem == null)
                                throw new Exception("Missing derived data item");

                            var startNode = _resultData.Nodes[reach.StartNodeIndex];
                            var endNode = _resultData.Nodes[reach.EndNodeIndex];
                            var startSewerNode = startNode as IRes1DSewerNode;
                            var endSewerNode = endNode as IRes1DSewerNode;
                            var startOutlet = startNode as IRes1DOutlet;
                            var endOutlet = endNode as IRes1DOutlet;
                            double? levelStartNode = null;
                            double? levelEndNode = null;
                            double? levelCriticalStartNode = null;
                            double? levelCriticalEndNode = null;
                            double? levelBottomStartNode = null;
                            double? levelBottomEndNode = null;
                            // Stays 0 when the first grid point is not an H point or its section
                            // is not recognised.
                            double crossSectionHeightAtUpStrHeader = 0;
                            var gridPoint = _resultData.Reaches[iReachIndex].GridPoints;


                            // The section height is taken from the first grid point only: diameter
                            // for circular and egg-shaped sections, height for rectangular and
                            // other closed sections.
                            var hPoint = gridPoint.First() as IRes1DHGridPoint;
                            if (hPoint != null)
                            {
                                if (hPoint.CrossSection is IRes1DCircularCrossSection)
                                {
                                    var crossSection = hPoint.CrossSection as IRes1DCircularCrossSection;
                                    crossSectionHeightAtUpStrHeader = crossSection.Diameter;
                                }
                                else if (hPoint.CrossSection is IRes1DEggshapedCrossSection)
                                {
                                    var crossSection = hPoint.CrossSection as IRes1DEggshapedCrossSection;
                                    crossSectionHeightAtUpStrHeader = crossSection.Diameter;
                                }
                                else if (hPoint.CrossSection is IRes1DRectangularCrossSection)
                                {
                                    var crossSection = hPoint.CrossSection as IRes1DRectangularCrossSection;
                                    crossSectionHeightAtUpStrHeader = crossSection.Height;
                                }
                                else
                                {
                                    var crossSection = hPoint.CrossSection as IRes1DClosedCrossSection;
                                    if (crossSection != null)
                                        crossSectionHeightAtUpStrHeader = crossSection.Height;
                                }
                            }

                            // Reach length, used as the denominator of every interpolation below.
                            var L = _resultData.Reaches[iReachIndex].Length;
                            // The reach bottom profile comes from the digi points. If the start Z
                            // is NaN or infinite, both ends are taken from the grid points
                            // instead; only the start value is tested.
                            var startLevel = reach.DigiPoints.First().Z;
                            var endLevel = reach.DigiPoints.Last().Z;

                            if (double.IsNaN(startLevel) || double.IsInfinity(startLevel))
                            {
                                startLevel = reach.GridPoints.First().Z;
                                endLevel = reach.GridPoints.Last().Z;
                            }

                            // Critical levels come only from sewer nodes; for outlets they stay
                            // null and later fall back to the ground level.
                            if (startSewerNode != null)
                            {
                                levelStartNode = startSewerNode.GroundLevel;
                                levelCriticalStartNode = startSewerNode.CriticalLevel;
                            }

                            if (endSewerNode != null)
                            {
                                levelEndNode = endSewerNode.GroundLevel;
                                levelCriticalEndNode = endSewerNode.CriticalLevel;
                            }

                            if (startOutlet != null)
                            {
                                levelStartNode = startOutlet.GroundLevel;
                            }

                            if (endOutlet != null)
                            {
                                levelEndNode = endOutlet.GroundLevel;
                            }

                            // Bottom levels are read without null checks; the capability check
                            // admits only reaches whose end nodes are outlets or sewer nodes.
                            levelBottomStartNode = (startOutlet != null) ? startOutlet.BottomLevel : startSewerNode.BottomLevel;
                            // Outlet bottom levels take precedence over sewer-node bottom levels,
                            // as in the node depth calculation.
                            levelBottomEndNode = (endOutlet != null) ? endOutlet.BottomLevel : endSewerNode.BottomLevel;

                            for (var timestep = 0; timestep < waterLevel.NumberOfTimeSteps; timestep++)
                            {
                                // A new array per time step, sized to the water level item, whose
                                // shape the derived item copied in EnableDerivedData.
                                var valueToSet = new float[waterLevel.NumberOfElements];

                                for (var index = 0; index < waterLevel.NumberOfElements; index++)
                                {
                                    // IndexList maps element index to grid point index, which
                                    // gives the element's chainage along the reach.
                                    var chainage = gridPoint[waterLevel.IndexList[index]].Chainage;

                                    var value = waterLevel.GetValue(timestep, index);
                                    // Example: ground levels 20.0 at the start and 18.0 at the
                                    // end, L 100 and chainage 25 give 20 + (-2/100)*25 = 19.5.
                                    var levelStartNodeChain = levelStartNode.Value +
                                                              (levelEndNode.Value - levelStartNode.Value) / L * chainage;
                                    var levelBottomStartNodeChain = levelBottomStartNode.Value +
                                                                    (levelBottomEndNode.Value - levelBottomStartNode.Value) /
                                                                    L * chainage;
                                    // Depth is measured against the reach's own profile, not the
                                    // node bottom levels. Example: Z 15.0 to 14.0, L 100 and
                                    // chainage 50 give 14.5.
                                    var levelNodeChain = startLevel + (endLevel - startLevel) / L * chainage;

                                    // A critical level that is NaN or zero is treated as unset and
                                    // falls back to the node's ground level, matching the node
                                    // calculation below.
                                    var levelCriticalStartNodeChain =
                                        !levelCriticalStartNode.HasValue || Double.IsNaN(levelCriticalStartNode.Value) || levelCriticalStartNode.Value == 0
                                            ? levelStartNode.Value
                                            : levelCriticalStartNode.Value;
                                    var levelCriticalEndNodeChain =
                                        !levelCriticalEndNode.HasValue || Double.IsNaN(levelCriticalEndNode.Value) || levelCriticalEndNode.Value == 0
                                            ? levelEndNode.Value
                                            : levelCriticalEndNode.Value;

                                    // The fallback critical levels are interpolated like the
                                    // ground levels.
                                    var levelCriticalNodeChain = levelCriticalStartNodeChain + (levelCriticalEndNodeChain -
                                        levelCriticalStartNodeChain) / L * chainage;

                                    var valueCrit = value - (levelCriticalNodeChain);
                                    // Flood is measured against the interpolated ground. Example:
                                    // a water level of 19.0 at a ground level of 19.5 gives -0.5.
                                    var valueFlood = value - levelStartNodeChain;
                                    var valueDepth = value - levelNodeChain;
                                    // Used for pressure: water level above the section top, found
                                    // as the interpolated bottom plus the section height. Example:
                                    // bottom 14.5 plus diameter 1.2 is 15.7, and water level 16.0
                                    // gives 0.3.
                                    var valuePipeFilling = value - (levelBottomStartNodeChain + crossSectionHeightAtUpStrHeader);

                                    if (quantity.Description == QuantityNameFlood)
                                        valueToSet[index] = (float)valueFlood;
                                    else if (quantity.Description == QuantityNameDepth)
                                        valueToSet[index] = (float)valueDepth;
                                    else if (quantity.Description == QuantityNameCrit)
                                        valueToSet[index] = (float)valueCrit;
                                    else if (quantity.Description == QuantityNamePipeFilling)
                                    {
                                        // A zero height becomes 1, so filling equals the depth in
                                        // metres. The new value stays in place for the rest of
                                        // this reach's elements and time steps.
                                        if (crossSectionHeightAtUpStrHeader == 0)
                                            crossSectionHeightAtUpStrHeader = 1;

                                        // Example: a depth of 0.6 in a pipe of diameter 1.2 gives
                                        // a filling of 0.5.
                                        valueToSet[index] = (float)(valueDepth / crossSectionHeightAtUpStrHeader);
                                    }
                                    else if (quantity.Description == QuantityNamePressure)
                                        valueToSet[index] = (float)valuePipeFilling;
                                }

                                // One array per time step, holding one value per water level
                                // element.
                                dataItem.TimeData.Add(valueToSet);
                            }
                        }

                        break;
                }
            }
        }
        #endregion
    }
}
