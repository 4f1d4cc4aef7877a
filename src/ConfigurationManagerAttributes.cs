/*
 * A sealed holder class with one nullable integer Order field.
 */
namespace TelneVia
{
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
    }
}
