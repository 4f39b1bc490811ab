namespace RallaRix.wsServers
{
    using System.Xml.Serialization;
    using System;
    using System.ServiceModel;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(ConfigurationName = "wsServers.IServers")]
    public interface IServers
    {

        [OperationContractAttribute(Action = "http://tempuri.org/IServers/GetServers", ReplyAction = "http://tempuri.org/IServers/GetServersResponse")]
        Server[] GetServers(User userObject);

        [OperationContractAttribute(Action = "http://tempuri.org/IServers/GetServersForUser", ReplyAction = "http://tempuri.org/IServers/GetServersForUserResponse")]
        Server[] GetServersForUser(User value);

        [OperationContractAttribute(Action = "http://tempuri.org/IServers/GetAllServers", ReplyAction = "http://tempuri.org/IServers/GetAllServersResponse")]
        Server[] GetAllServers();

        [OperationContractAttribute(Action = "http://tempuri.org/IServers/ServersForUser", ReplyAction = "http://tempuri.org/IServers/ServersForUserResponse")]
        Server[] ServersForUser(User value);
    }
}
