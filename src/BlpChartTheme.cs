/*
 * Holds a theme's numeric Uuid and ThemeId plus a SaveToG flag.
 */
namespace Talrotro.OfficeTools.BChartLib
{
    public class BlpChartTheme
    {
        public int Uuid { get; set; }
        public int ThemeId { get; set; }
        public bool SaveToG { get; set; }
    }
}
