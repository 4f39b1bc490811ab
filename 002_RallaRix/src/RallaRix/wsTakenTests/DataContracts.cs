/*
 * Declares data contracts for a taken-tests service so WCF can serialize them by the contract
 * names and namespaces given. Only Client, Location and Network carry members; the others are
 * empty contracts, which are written as elements with no content, and any members the service
 * sends for them are dropped on reading. Location nests Network twice, as a single value and as an
 * array.
 */
using System.Runtime.Serialization;

namespace RallaRix.wsTakenTests
{
    [DataContract(Name = "WebPage", Namespace = "http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class WebPage
    {
    }

    [DataContract(Name = "Session", Namespace = "http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class Session
    {
    }

    /// <summary>
    /// This Client has the same contract name and namespace as the Client in wsServers but is a
    /// separate CLR type, so an object of one cannot be passed where the other is expected.
    /// </summary>
    [DataContract(Name = "Client", Namespace = "http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class Client
    {
        [DataMember] public int Id { get; set; }
    }

    /// <summary>
    /// The wsServers Location shares this contract name but declares IPAddress and City, while this
    /// one declares Accuracy and the network members; each type reads and writes only the members
    /// it declares.
    /// </summary>
    [DataContract(Name = "Location", Namespace = "http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class Location
    {
        [DataMember] public double Latitude { get; set; }
        [DataMember] public double Longitude { get; set; }
        [DataMember] public string CountryCode { get; set; }
        [DataMember] public double Accuracy { get; set; }
        [DataMember] public Network Network { get; set; }
        /// <summary>
        /// A null array is written as a nil element and an empty one as an element with no items,
        /// so the service can tell the two apart.
        /// </summary>
        [DataMember] public Network[] AvailableNetworks { get; set; }
    }

    [DataContract(Name = "Network", Namespace = "http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class Network
    {
        [DataMember] public string BSSID { get; set; }
        [DataMember] public string SSID { get; set; }
        [DataMember] public bool IsUserConnected { get; set; }
        [DataMember] public int SignalStrength { get; set; }
        [DataMember] public string Capabilities { get; set; }
        [DataMember] public int ConnectionTypeID { get; set; }
    }

    [DataContract(Name = "TakenTestSaved", Namespace = "http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class TakenTestSaved
    {
    }

    [DataContract(Name = "GetTakenTestCallback", Namespace = "http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class GetTakenTestCallback
    {
    }

    [DataContract(Name = "TakenTestProviderChanged", Namespace = "http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class TakenTestProviderChanged
    {
    }

    [DataContract(Name = "InternetServiceProvider", Namespace = "http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class InternetServiceProvider
    {
    }

    [DataContract(Name = "TakenTestFiltered", Namespace = "http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class TakenTestFiltered
    {
    }

    /// <summary>
    /// Alone among these contracts, this one sits in the Model.Filter namespace, so its elements
    /// are qualified differently from the rest.
    /// </summary>
    [DataContract(Name = "TakenTestFilter", Namespace = "http://schemas.datacontract.org/2004/07/SyviZaService.Model.Filter")]
    public class TakenTestFilter
    {
    }

    [DataContract(Name = "TakenTestUpdated", Namespace = "http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class TakenTestUpdated
    {
    }

    [DataContract(Name = "ResultShared", Namespace = "http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class ResultShared
    {
    }

    [DataContract(Name = "TakenTestLogSent", Namespace = "http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class TakenTestLogSent
    {
    }

    [DataContract(Name = "DebugMessageSent", Namespace = "http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class DebugMessageSent
    {
    }
}
