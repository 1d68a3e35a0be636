namespace Quariza.Fixedheim
{
    //duck-typed against the Configuration Manager by reflection - the plugin must not depend on, or ship, that DLL
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// nullable so an unset field stays unset for the manager to read.
        /// </summary>
        public bool? Browsable;
        public int? Order;
    }
}
