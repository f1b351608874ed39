/*
 * Lists the lead columns read when an opportunity is created.
 */
namespace TORLANOR.ZENVETO.Plugins.Opportunity.Models
{
    internal static class Constants
    {
        public static readonly string[] OriginatingLeadColumns = new[] { "torlanor_geographicaddress" };
    }
}
