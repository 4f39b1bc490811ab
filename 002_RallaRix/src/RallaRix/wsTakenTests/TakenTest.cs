using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Threading;
namespace RallaRix.wsTakenTests {
	[DebuggerStepThrough()]
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [Serializable()]
    [DataContract(Name="TakenTest", Namespace="http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class TakenTest : object, IExtensibleDataObject, INotifyPropertyChanged {
        [NonSerialized()]
        private ExtensionDataObject extensionDataField;
        [OptionalField()]
        private BandwidthMonitor BandwidthMonitorField;
        [OptionalField()]
        private DownloadTest DownloadField;
        [OptionalField()]
        private int IdField;
        [OptionalField()]
        private PingTest PingField;
        [OptionalField()]
        private Server ServerField;
        [OptionalField()]
        private UploadTest UploadField;
        [OptionalField()]
        private User UserField;
        [OptionalField()]
        private WebPage WebPageField;
        [OptionalField()]
        private int packageIdField;
        [OptionalField()]
        private int ratingField;
        private PropertyChangedEventHandler PropertyChangedEvent;
        [Browsable(false)]
        public ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        [DataMember()]
        public BandwidthMonitor BandwidthMonitor {
            get {
                return this.BandwidthMonitorField;
            }
            set {
                if ((object.ReferenceEquals(this.BandwidthMonitorField, value) != true)) {
                    this.BandwidthMonitorField = value;
                    RaisePropertyChanged("BandwidthMonitor");
                }
            }
        }
        [DataMember()]
        public DownloadTest Download {
            get {
                return this.DownloadField;
            }
            set {
                if ((object.ReferenceEquals(this.DownloadField, value) != true)) {
                    this.DownloadField = value;
                    RaisePropertyChanged("Download");
                }
            }
        }
        [DataMember()]
        public int Id {
            get {
                return this.IdField;
            }
            set {
                if ((this.IdField.Equals(value) != true)) {
                    this.IdField = value;
                    RaisePropertyChanged("Id");
                }
            }
        }
        [DataMember()]
        public PingTest Ping {
            get {
                return this.PingField;
            }
            set {
                if ((object.ReferenceEquals(this.PingField, value) != true)) {
                    this.PingField = value;
                    RaisePropertyChanged("Ping");
                }
            }
        }
        [DataMember()]
        public Server Server {
            get {
                return this.ServerField;
            }
            set {
                if ((object.ReferenceEquals(this.ServerField, value) != true)) {
                    this.ServerField = value;
                    RaisePropertyChanged("Server");
                }
            }
        }
        [DataMember()]
        public UploadTest Upload {
            get {
                return this.UploadField;
            }
            set {
                if ((object.ReferenceEquals(this.UploadField, value) != true)) {
                    this.UploadField = value;
                    RaisePropertyChanged("Upload");
                }
            }
        }
        [DataMember()]
        public User User {
            get {
                return this.UserField;
            }
            set {
                if ((object.ReferenceEquals(this.UserField, value) != true)) {
                    this.UserField = value;
                    RaisePropertyChanged("User");
                }
            }
        }
        [DataMember()]
        public WebPage WebPage {
            get {
                return this.WebPageField;
            }
            set {
                if ((object.ReferenceEquals(this.WebPageField, value) != true)) {
                    this.WebPageField = value;
                    RaisePropertyChanged("WebPage");
                }
            }
        }
        [DataMember()]
        public int packageId {
            get {
                return this.packageIdField;
            }
            set {
                if ((this.packageIdField.Equals(value) != true)) {
                    this.packageIdField = value;
                    RaisePropertyChanged("packageId");
                }
            }
        }
        [DataMember()]
        public int rating {
            get {
                return this.ratingField;
            }
            set {
                if ((this.ratingField.Equals(value) != true)) {
                    this.ratingField = value;
                    RaisePropertyChanged("rating");
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged {
            add {
                PropertyChangedEventHandler priorHandler;
                PropertyChangedEventHandler newHandler;
                do {
                    priorHandler = this.PropertyChangedEvent;
                    newHandler = ((PropertyChangedEventHandler)(System.Delegate.Combine(priorHandler, value)));
                    if ((object)(priorHandler) == (object)(System.Threading.Interlocked.CompareExchange(ref this.PropertyChangedEvent, newHandler, priorHandler))) {
                        break;
                    }
                }
                    while (true);
            }
            remove {
                PropertyChangedEventHandler priorHandler;
                PropertyChangedEventHandler newHandler;
                do {
                    priorHandler = this.PropertyChangedEvent;
                    newHandler = ((PropertyChangedEventHandler)(System.Delegate.Remove(priorHandler, value)));
                    if ((object)(priorHandler) == (object)(System.Threading.Interlocked.CompareExchange(ref this.PropertyChangedEvent, newHandler, priorHandler))) {
                        break;
                    }
                }
                    while (true);
            }
        }
        protected void RaisePropertyChanged(string propertyName) {
            PropertyChangedEventHandler propertyChanged = this.PropertyChangedEvent;
            if ((propertyChanged != null)) {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
	[DebuggerStepThrough()]
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [Serializable()]
    [DataContract(Name="BandwidthMonitor", Namespace="http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class BandwidthMonitor : object, IExtensibleDataObject, INotifyPropertyChanged {
        [NonSerialized()]
        private ExtensionDataObject extensionDataField;
        [OptionalField()]
        private long TotalDownloadedKiloBytesField;
        [OptionalField()]
        private long TotalUploadedKiloBytesField;
        private PropertyChangedEventHandler PropertyChangedEvent;
        [Browsable(false)]
        public ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        [DataMember()]
        public long TotalDownloadedKiloBytes {
            get {
                return this.TotalDownloadedKiloBytesField;
            }
            set {
                if ((this.TotalDownloadedKiloBytesField.Equals(value) != true)) {
                    this.TotalDownloadedKiloBytesField = value;
                    RaisePropertyChanged("TotalDownloadedKiloBytes");
                }
            }
        }
        [DataMember()]
        public long TotalUploadedKiloBytes {
            get {
                return this.TotalUploadedKiloBytesField;
            }
            set {
                if ((this.TotalUploadedKiloBytesField.Equals(value) != true)) {
                    this.TotalUploadedKiloBytesField = value;
                    RaisePropertyChanged("TotalUploadedKiloBytes");
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged {
            add {
                PropertyChangedEventHandler priorHandler;
                PropertyChangedEventHandler newHandler;
                do {
                    priorHandler = this.PropertyChangedEvent;
                    newHandler = ((PropertyChangedEventHandler)(System.Delegate.Combine(priorHandler, value)));
                    if ((object)(priorHandler) == (object)(System.Threading.Interlocked.CompareExchange(ref this.PropertyChangedEvent, newHandler, priorHandler))) {
                        break;
                    }
                }
                    while (true);
            }
            remove {
                PropertyChangedEventHandler priorHandler;
                PropertyChangedEventHandler newHandler;
                do {
                    priorHandler = this.PropertyChangedEvent;
                    newHandler = ((PropertyChangedEventHandler)(System.Delegate.Remove(priorHandler, value)));
                    if ((object)(priorHandler) == (object)(System.Threading.Interlocked.CompareExchange(ref this.PropertyChangedEvent, newHandler, priorHandler))) {
                        break;
                    }
                }
                    while (true);
            }
        }
        protected void RaisePropertyChanged(string propertyName) {
            PropertyChangedEventHandler propertyChanged = this.PropertyChangedEvent;
            if ((propertyChanged != null)) {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
	[DebuggerStepThrough()]
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [Serializable()]
    [DataContract(Name="BaseTest", Namespace="http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    [KnownType(typeof(DownloadTest))]
    [KnownType(typeof(UploadTest))]
    public class BaseTest : object, IExtensibleDataObject, INotifyPropertyChanged {
        [NonSerialized()]
        private ExtensionDataObject extensionDataField;
        [OptionalField()]
        private int estimatedTimeField;
        [OptionalField()]
        private int speedInKbpsField;
        private PropertyChangedEventHandler PropertyChangedEvent;
        [Browsable(false)]
        public ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        [DataMember()]
        public int estimatedTime {
            get {
                return this.estimatedTimeField;
            }
            set {
                if ((this.estimatedTimeField.Equals(value) != true)) {
                    this.estimatedTimeField = value;
                    RaisePropertyChanged("estimatedTime");
                }
            }
        }
        [DataMember()]
        public int speedInKbps {
            get {
                return this.speedInKbpsField;
            }
            set {
                if ((this.speedInKbpsField.Equals(value) != true)) {
                    this.speedInKbpsField = value;
                    RaisePropertyChanged("speedInKbps");
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged {
            add {
                PropertyChangedEventHandler priorHandler;
                PropertyChangedEventHandler newHandler;
                do {
                    priorHandler = this.PropertyChangedEvent;
                    newHandler = ((PropertyChangedEventHandler)(System.Delegate.Combine(priorHandler, value)));
                    if ((object)(priorHandler) == (object)(System.Threading.Interlocked.CompareExchange(ref this.PropertyChangedEvent, newHandler, priorHandler))) {
                        break;
                    }
                }
                    while (true);
            }
            remove {
                PropertyChangedEventHandler priorHandler;
                PropertyChangedEventHandler newHandler;
                do {
                    priorHandler = this.PropertyChangedEvent;
                    newHandler = ((PropertyChangedEventHandler)(System.Delegate.Remove(priorHandler, value)));
                    if ((object)(priorHandler) == (object)(System.Threading.Interlocked.CompareExchange(ref this.PropertyChangedEvent, newHandler, priorHandler))) {
                        break;
                    }
                }
                    while (true);
            }
        }
        protected void RaisePropertyChanged(string propertyName) {
            PropertyChangedEventHandler propertyChanged = this.PropertyChangedEvent;
            if ((propertyChanged != null)) {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
	[DebuggerStepThrough()]
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [Serializable()]
    [DataContract(Name="DownloadTest", Namespace="http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class DownloadTest : BaseTest {
    }
	[DebuggerStepThrough()]
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [Serializable()]
    [DataContract(Name="PingTest", Namespace="http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class PingTest : object, IExtensibleDataObject, INotifyPropertyChanged {
        [NonSerialized()]
        private ExtensionDataObject extensionDataField;
        [OptionalField()]
        private int timeField;
        private PropertyChangedEventHandler PropertyChangedEvent;
        [Browsable(false)]
        public ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        [DataMember()]
        public int time {
            get {
                return this.timeField;
            }
            set {
                if ((this.timeField.Equals(value) != true)) {
                    this.timeField = value;
                    RaisePropertyChanged("time");
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged {
            add {
                PropertyChangedEventHandler priorHandler;
                PropertyChangedEventHandler newHandler;
                do {
                    priorHandler = this.PropertyChangedEvent;
                    newHandler = ((PropertyChangedEventHandler)(System.Delegate.Combine(priorHandler, value)));
                    if ((object)(priorHandler) == (object)(System.Threading.Interlocked.CompareExchange(ref this.PropertyChangedEvent, newHandler, priorHandler))) {
                        break;
                    }
                }
                    while (true);
            }
            remove {
                PropertyChangedEventHandler priorHandler;
                PropertyChangedEventHandler newHandler;
                do {
                    priorHandler = this.PropertyChangedEvent;
                    newHandler = ((PropertyChangedEventHandler)(System.Delegate.Remove(priorHandler, value)));
                    if ((object)(priorHandler) == (object)(System.Threading.Interlocked.CompareExchange(ref this.PropertyChangedEvent, newHandler, priorHandler))) {
                        break;
                    }
                }
                    while (true);
            }
        }
        protected void RaisePropertyChanged(string propertyName) {
            PropertyChangedEventHandler propertyChanged = this.PropertyChangedEvent;
            if ((propertyChanged != null)) {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
	[DebuggerStepThrough()]
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [Serializable()]
    [DataContract(Name="Server", Namespace="http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class Server : object, IExtensibleDataObject, INotifyPropertyChanged {
        [NonSerialized()]
        private ExtensionDataObject extensionDataField;
        [OptionalField()]
        private string DomainField;
        [OptionalField()]
        private string DownloadFolderPathField;
        [OptionalField()]
        private int IdField;
        [OptionalField()]
        private Location LocationField;
        [OptionalField()]
        private string SchemeField;
        [OptionalField()]
        private string ScriptField;
        [OptionalField()]
        private string UploadFolderPathField;
        [OptionalField()]
        private int VersionField;
        private PropertyChangedEventHandler PropertyChangedEvent;
        [Browsable(false)]
        public ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        [DataMember()]
        public string Domain {
            get {
                return this.DomainField;
            }
            set {
                if ((object.ReferenceEquals(this.DomainField, value) != true)) {
                    this.DomainField = value;
                    RaisePropertyChanged("Domain");
                }
            }
        }
        [DataMember()]
        public string DownloadFolderPath {
            get {
                return this.DownloadFolderPathField;
            }
            set {
                if ((object.ReferenceEquals(this.DownloadFolderPathField, value) != true)) {
                    this.DownloadFolderPathField = value;
                    RaisePropertyChanged("DownloadFolderPath");
                }
            }
        }
        [DataMember()]
        public int Id {
            get {
                return this.IdField;
            }
            set {
                if ((this.IdField.Equals(value) != true)) {
                    this.IdField = value;
                    RaisePropertyChanged("Id");
                }
            }
        }
        [DataMember()]
        public Location Location {
            get {
                return this.LocationField;
            }
            set {
                if ((object.ReferenceEquals(this.LocationField, value) != true)) {
                    this.LocationField = value;
                    RaisePropertyChanged("Location");
                }
            }
        }
        [DataMember()]
        public string Scheme {
            get {
                return this.SchemeField;
            }
            set {
                if ((object.ReferenceEquals(this.SchemeField, value) != true)) {
                    this.SchemeField = value;
                    RaisePropertyChanged("Scheme");
                }
            }
        }
        [DataMember()]
        public string Script {
            get {
                return this.ScriptField;
            }
            set {
                if ((object.ReferenceEquals(this.ScriptField, value) != true)) {
                    this.ScriptField = value;
                    RaisePropertyChanged("Script");
                }
            }
        }
        [DataMember()]
        public string UploadFolderPath {
            get {
                return this.UploadFolderPathField;
            }
            set {
                if ((object.ReferenceEquals(this.UploadFolderPathField, value) != true)) {
                    this.UploadFolderPathField = value;
                    RaisePropertyChanged("UploadFolderPath");
                }
            }
        }
        [DataMember()]
        public int Version {
            get {
                return this.VersionField;
            }
            set {
                if ((this.VersionField.Equals(value) != true)) {
                    this.VersionField = value;
                    RaisePropertyChanged("Version");
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged {
            add {
                PropertyChangedEventHandler priorHandler;
                PropertyChangedEventHandler newHandler;
                do {
                    priorHandler = this.PropertyChangedEvent;
                    newHandler = ((PropertyChangedEventHandler)(System.Delegate.Combine(priorHandler, value)));
                    if ((object)(priorHandler) == (object)(System.Threading.Interlocked.CompareExchange(ref this.PropertyChangedEvent, newHandler, priorHandler))) {
                        break;
                    }
                }
                    while (true);
            }
            remove {
                PropertyChangedEventHandler priorHandler;
                PropertyChangedEventHandler newHandler;
                do {
                    priorHandler = this.PropertyChangedEvent;
                    newHandler = ((PropertyChangedEventHandler)(System.Delegate.Remove(priorHandler, value)));
                    if ((object)(priorHandler) == (object)(System.Threading.Interlocked.CompareExchange(ref this.PropertyChangedEvent, newHandler, priorHandler))) {
                        break;
                    }
                }
                    while (true);
            }
        }
        protected void RaisePropertyChanged(string propertyName) {
            PropertyChangedEventHandler propertyChanged = this.PropertyChangedEvent;
            if ((propertyChanged != null)) {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
	[DebuggerStepThrough()]
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [Serializable()]
    [DataContract(Name="UploadTest", Namespace="http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class UploadTest : BaseTest {
    }
	[DebuggerStepThrough()]
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [Serializable()]
    [DataContract(Name="User", Namespace="http://schemas.datacontract.org/2004/07/SyviZaService.Model")]
    public class User : object, IExtensibleDataObject, INotifyPropertyChanged {
        [NonSerialized()]
        private ExtensionDataObject extensionDataField;
        [OptionalField()]
        private Client ClientField;
        [OptionalField()]
        private string CountryCodeField;
        [OptionalField()]
        private int IdField;
        [OptionalField()]
        private Location LocationField;
        [OptionalField()]
        private Session SessionField;
        private PropertyChangedEventHandler PropertyChangedEvent;
        [Browsable(false)]
        public ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        [DataMember()]
        public Client Client {
            get {
                return this.ClientField;
            }
            set {
                if ((object.ReferenceEquals(this.ClientField, value) != true)) {
                    this.ClientField = value;
                    RaisePropertyChanged("Client");
                }
            }
        }
        [DataMember()]
        public string CountryCode {
            get {
                return this.CountryCodeField;
            }
            set {
                if ((object.ReferenceEquals(this.CountryCodeField, value) != true)) {
                    this.CountryCodeField = value;
                    RaisePropertyChanged("CountryCode");
                }
            }
        }
        [DataMember()]
        public int Id {
            get {
                return this.IdField;
            }
            set {
                if ((this.IdField.Equals(value) != true)) {
                    this.IdField = value;
                    RaisePropertyChanged("Id");
                }
            }
        }
        [DataMember()]
        public Location Location {
            get {
                return this.LocationField;
            }
            set {
                if ((object.ReferenceEquals(this.LocationField, value) != true)) {
                    this.LocationField = value;
                    RaisePropertyChanged("Location");
                }
            }
        }
        [DataMember()]
        public Session Session {
            get {
                return this.SessionField;
            }
            set {
                if ((object.ReferenceEquals(this.SessionField, value) != true)) {
                    this.SessionField = value;
                    RaisePropertyChanged("Session");
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged {
            add {
                PropertyChangedEventHandler priorHandler;
                PropertyChangedEventHandler newHandler;
                do {
                    priorHandler = this.PropertyChangedEvent;
                    newHandler = ((PropertyChangedEventHandler)(System.Delegate.Combine(priorHandler, value)));
                    if ((object)(priorHandler) == (object)(System.Threading.Interlocked.CompareExchange(ref this.PropertyChangedEvent, newHandler, priorHandler))) {
                        break;
                    }
                }
                    while (true);
            }
            remove {
                PropertyChangedEventHandler priorHandler;
                PropertyChangedEventHandler newHandler;
                do {
                    priorHandler = this.PropertyChangedEvent;
                    newHandler = ((PropertyChangedEventHandler)(System.Delegate.Remove(priorHandler, value)));
                    if ((object)(priorHandler) == (object)(System.Threading.Interlocked.CompareExchange(ref this.PropertyChangedEvent, newHandler, priorHandler))) {
                        break;
                    }
                }
                    while (true);
            }
        }
        protected void RaisePropertyChanged(string propertyName) {
            PropertyChangedEventHandler propertyChanged = this.PropertyChangedEvent;
            if ((propertyChanged != null)) {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
