/*
 * Declares the data contracts and a client proxy for a servers web service, so WCF can exchange
 * Server, User, Client and Location objects by the contract names and XML namespace in the
 * attributes. Each ServersClient method forwards its argument through the channel that ClientBase
 * builds from configuration and returns the service's array.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

namespace RallaRix.wsServers
{
    /// <summary>
    /// The serializer matches the contract Name and Namespace against the XML, so renaming the
    /// class does not change the wire format, while changing either attribute value does.
    /// </summary>
    [DataContract(Name = "Server", Namespace = "http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class Server
    {
        [DataMember] public string Domain { get; set; }
        [DataMember] public int Id { get; set; }
        [DataMember] public Location Location { get; set; }
        [DataMember] public string DownloadFolderPath { get; set; }
        [DataMember] public string Scheme { get; set; }
        [DataMember] public string Script { get; set; }
        [DataMember] public string UploadFolderPath { get; set; }
    }

    [DataContract(Name = "User", Namespace = "http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class User
    {
        [DataMember] public Client Client { get; set; }
        [DataMember] public Location Location { get; set; }
    }

    [DataContract(Name = "Client", Namespace = "http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class Client
    {
        [DataMember] public int Id { get; set; }
    }

    [DataContract(Name = "Location", Namespace = "http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class Location
    {
        /// <summary>
        /// The address travels as text, not as an IPAddress object.
        /// </summary>
        [DataMember] public string IPAddress { get; set; }
        [DataMember] public double Latitude { get; set; }
        [DataMember] public double Longitude { get; set; }
        [DataMember] public string CountryCode { get; set; }
        [DataMember] public string City { get; set; }
    }

    /// <summary>
    /// Needs one IServers endpoint in the application configuration.
    /// </summary>
    public class ServersClient : ClientBase<IServers>, IServers
    {
        public ServersClient()
        {
        }

        /// <summary>
        /// Each call blocks until the service replies, and communication faults surface as
        /// exceptions to the caller.
        /// </summary>
        public Server[] GetServers(User userObject)
        {
            return Channel.GetServers(userObject);
        }

        public Server[] GetServersForUser(User value)
        {
            return Channel.GetServersForUser(value);
        }

        public Server[] GetAllServers()
        {
            return Channel.GetAllServers();
        }

        public Server[] ServersForUser(User value)
        {
            return Channel.ServersForUser(value);
        }
    }
}
