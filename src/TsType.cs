/*
 * Tells water level time series apart from discharge time series.
 */
namespace LANNOLOR.Amelia.Tools.SubmodelManager
{
    public enum TsType
    {
        WaterLevel,
        Discharge
    }
}
