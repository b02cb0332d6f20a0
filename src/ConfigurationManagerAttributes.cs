/*
 * Carries one optional Order value, left null when no ordering is given.
 */
namespace VelraVia
{
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
    }
}
