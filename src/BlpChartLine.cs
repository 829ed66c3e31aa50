/*
 * Holds one chart line's id, security, data field, PCS and currency as settable strings.
 */
namespace Talrotro.OfficeTools.BChartLib
{
    public class BlpChartLine
    {
        public string Id { get; set; }
		public string Security { get; set; }
		public string DataField { get; set; }
		public string PCS { get; set; }
		public string Currency { get; set; }
    }
}
