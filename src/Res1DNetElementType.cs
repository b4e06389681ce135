namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// Enum containing the specific Res1D network element types.
    /// </summary>
    public enum Res1DNetElementType
    {
        /// <summary>
        /// Node
        /// </summary>
        Node,

        /// <summary>
        /// Generic Link
        /// </summary>
        Link,

        /// <summary>
        /// Pump
        /// </summary>
        Pump,

        /// <summary>
        /// Weir
        /// </summary>
        Weir,

        /// <summary>
        /// Valve
        /// </summary>
        Valve,

        /// <summary>
        /// Orifice
        /// </summary>
        Orifice,

        /// <summary>
        /// Catchment
        /// </summary>
        Catchment,

        /// <summary>
        /// Global data
        /// </summary>
        Global
    }
}
