/*
 * Client-side contract types and a proxy for a taken-tests service; warning 1591 about missing XML
 * doc comments is silenced until the matching restore at the end. Page is a data contract carrying
 * three paging integers, and it raises PropertyChanged whenever one of them actually changes.
 * TakenTestsClient derives from ClientBase over ITakenTests. Each of its operations passes its
 * arguments straight to the channel and returns the service's reply unchanged. The only state is
 * the channel that ClientBase creates from the chosen constructor's endpoint settings.
 */
#pragma warning disable 1591

namespace RallaRix.wsTakenTests {
    
    
    /// <summary>
    /// The DataContract name and namespace must match what the service sends, or the members will
    /// not bind when the message is read.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.SerializableAttribute()]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="Page", Namespace="http://schemas.datacontract.org/2004/07/SyviZaService.Model.Filter")]
    public class Page : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// Holds members present in incoming data but unknown to this type, so that they are
        /// carried back when the object is serialized again; it is excluded from binary
        /// serialization.
        /// </summary>
        [global::System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        /// <summary>
        /// OptionalField lets older serialized data that lacks this field still deserialize,
        /// leaving the value at 0.
        /// </summary>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int CapacityField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int NumberField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int TotalField;
        
        /// <summary>
        /// Backing delegate for PropertyChanged; it is read and replaced atomically by the event
        /// accessors below.
        /// </summary>
        private global::System.ComponentModel.PropertyChangedEventHandler PropertyChangedEvent;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int Capacity {
            get {
                return this.CapacityField;
            }
            set {
                // Comparing before assigning means that setting the current value again raises no
                // notification.
                if ((this.CapacityField.Equals(value) != true)) {
                    this.CapacityField = value;
                    this.RaisePropertyChanged("Capacity");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int Number {
            get {
                return this.NumberField;
            }
            set {
                if ((this.NumberField.Equals(value) != true)) {
                    this.NumberField = value;
                    this.RaisePropertyChanged("Number");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int Total {
            get {
                return this.TotalField;
            }
            set {
                if ((this.TotalField.Equals(value) != true)) {
                    this.TotalField = value;
                    this.RaisePropertyChanged("Total");
                }
            }
        }
        
        /// <summary>
        /// Subscribing without a lock: read the current delegate, build the combined list, and swap
        /// it in only if no other thread replaced it in the meantime.
        /// </summary>
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged {
            add {
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChangedEvent;
                global::System.ComponentModel.PropertyChangedEventHandler eventDelegate;
                do {
                    eventDelegate = propertyChanged;
                    global::System.ComponentModel.PropertyChangedEventHandler value2 = ((global::System.ComponentModel.PropertyChangedEventHandler)(global::System.Delegate.Combine(eventDelegate, value)));
                    // CompareExchange returns the value it found; if that differs from
                    // eventDelegate, another subscriber won the race and the loop retries with the
                    // newer delegate.
                    propertyChanged = global::System.Threading.Interlocked.CompareExchange(ref this.PropertyChangedEvent, value2, eventDelegate);
                }
                    while ((propertyChanged != eventDelegate));
            }
            // Unsubscribing uses the same retry loop with Delegate.Remove; removing a handler that
            // was never added leaves the list unchanged.
            remove {
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChangedEvent;
                global::System.ComponentModel.PropertyChangedEventHandler eventDelegate;
                do {
                    eventDelegate = propertyChanged;
                    global::System.ComponentModel.PropertyChangedEventHandler value2 = ((global::System.ComponentModel.PropertyChangedEventHandler)(global::System.Delegate.Remove(eventDelegate, value)));
                    propertyChanged = global::System.Threading.Interlocked.CompareExchange(ref this.PropertyChangedEvent, value2, eventDelegate);
                }
                    while ((propertyChanged != eventDelegate));
            }
        }
        
        protected void RaisePropertyChanged(string propertyName) {
            // Copying to a local first means that a concurrent unsubscribe between the null check
            // and the call cannot leave a null delegate to invoke.
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChangedEvent;
            if ((propertyChanged != null)) {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

namespace RallaRix.wsTakenTests {
    
    
    /// <summary>
    /// Each operation is a blocking call through the channel, which ClientBase opens on first use
    /// if Open was not called earlier.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    public class TakenTestsClient : System.ServiceModel.ClientBase<RallaRix.wsTakenTests.ITakenTests>, RallaRix.wsTakenTests.ITakenTests {
        
        /// <summary>
        /// With no arguments, ClientBase takes the endpoint for ITakenTests from the application's
        /// configuration.
        /// </summary>
        public TakenTestsClient() {
        }
        
        public TakenTestsClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        /// <summary>
        /// The address given here overrides the one in the named configuration entry.
        /// </summary>
        public TakenTestsClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public TakenTestsClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <summary>
        /// Binding and address are supplied in code, so no configuration entry is needed.
        /// </summary>
        public TakenTestsClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public RallaRix.wsTakenTests.TakenTestSaved SaveTakenTest(RallaRix.wsTakenTests.TakenTest value) {
            // Service faults and communication failures surface here as exceptions thrown by the
            // channel call.
            return base.Channel.SaveTakenTest(value);
        }
        
        public RallaRix.wsTakenTests.TakenTest GetTakenTestTemplate() {
            return base.Channel.GetTakenTestTemplate();
        }
        
        public RallaRix.wsTakenTests.PingTest GetPingTest(RallaRix.wsTakenTests.PingTest pingTest) {
            return base.Channel.GetPingTest(pingTest);
        }
        
        /// <summary>
        /// Only an int ID is sent; the reply's type is GetTakenTestCallback rather than TakenTest.
        /// </summary>
        public RallaRix.wsTakenTests.GetTakenTestCallback GetTakenTest(int takenTestID) {
            return base.Channel.GetTakenTest(takenTestID);
        }
        
        public RallaRix.wsTakenTests.TakenTestProviderChanged UpdateProvider(RallaRix.wsTakenTests.TakenTest takenTest, RallaRix.wsTakenTests.InternetServiceProvider provider) {
            return base.Channel.UpdateProvider(takenTest, provider);
        }
        
        public RallaRix.wsTakenTests.TakenTestFiltered Filter(RallaRix.wsTakenTests.TakenTestFilter filter1) {
            return base.Channel.Filter(filter1);
        }
        
        public RallaRix.wsTakenTests.TakenTestUpdated UpdateTakenTest(RallaRix.wsTakenTests.TakenTest takenTest) {
            return base.Channel.UpdateTakenTest(takenTest);
        }
        
        public RallaRix.wsTakenTests.ResultShared ShareResult(RallaRix.wsTakenTests.TakenTest takenTest, string emailTo) {
            return base.Channel.ShareResult(takenTest, emailTo);
        }
        
        /// <summary>
        /// The report comes back as a Stream; the caller reads it and is responsible for closing
        /// it.
        /// </summary>
        public System.IO.Stream GetReport(System.DateTime dateFrom, System.DateTime dateTo, int userID, int pin, int siteID) {
            return base.Channel.GetReport(dateFrom, dateTo, userID, pin, siteID);
        }
        
        /// <summary>
        /// customRecipients and customSubject are forwarded as given; any handling of null or empty
        /// values happens on the service side.
        /// </summary>
        public RallaRix.wsTakenTests.TakenTestLogSent SendTakenTestLog(string log, RallaRix.wsTakenTests.TakenTest takenTest, string[] customRecipients, string customSubject) {
            return base.Channel.SendTakenTestLog(log, takenTest, customRecipients, customSubject);
        }
        
        public RallaRix.wsTakenTests.DebugMessageSent SendDebugMessage(string value, string[] customRecipients, string customSubject) {
            return base.Channel.SendDebugMessage(value, customRecipients, customSubject);
        }
    }
}
#pragma warning restore 1591
