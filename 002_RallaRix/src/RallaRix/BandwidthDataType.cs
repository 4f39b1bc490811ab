/*
 * Tells whether a bandwidth measurement concerns downloaded or uploaded data.
 */
namespace RallaRix
{
    public enum BandwidthDataType
    {
        Download,
        Upload,
    }
}
