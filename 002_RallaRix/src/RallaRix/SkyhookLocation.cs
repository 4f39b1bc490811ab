namespace RallaRix
{
    /// <summary>
    /// A located position: HPE is the horizontal positioning error in metres.
    /// </summary>
    public class SkyhookLocation
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string CountryCode { get; set; }
        public double HPE { get; set; }
    }
}
