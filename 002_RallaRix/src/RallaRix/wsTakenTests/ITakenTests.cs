namespace RallaRix.wsTakenTests
{
    using System.Xml.Serialization;
    using System.IO;
    using System;
    using System.ServiceModel;
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(ConfigurationName = "wsTakenTests.ITakenTests")]
    public interface ITakenTests
    {

        [OperationContractAttribute(Action = "http://tempuri.org/ITakenTests/SaveTakenTest", ReplyAction = "http://tempuri.org/ITakenTests/SaveTakenTestResponse")]
        TakenTestSaved SaveTakenTest(TakenTest value);

        [OperationContractAttribute(Action = "http://tempuri.org/ITakenTests/GetTakenTestTemplate", ReplyAction = "http://tempuri.org/ITakenTests/GetTakenTestTemplateResponse")]
        TakenTest GetTakenTestTemplate();

        [OperationContractAttribute(Action = "http://tempuri.org/ITakenTests/GetPingTest", ReplyAction = "http://tempuri.org/ITakenTests/GetPingTestResponse")]
        PingTest GetPingTest(PingTest pingTest);

        [OperationContractAttribute(Action = "http://tempuri.org/ITakenTests/GetTakenTest", ReplyAction = "http://tempuri.org/ITakenTests/GetTakenTestResponse")]
        GetTakenTestCallback GetTakenTest(int takenTestID);

        [OperationContractAttribute(Action = "http://tempuri.org/ITakenTests/UpdateProvider", ReplyAction = "http://tempuri.org/ITakenTests/UpdateProviderResponse")]
        TakenTestProviderChanged UpdateProvider(TakenTest takenTest, InternetServiceProvider provider);

        [OperationContractAttribute(Action = "http://tempuri.org/ITakenTests/Filter", ReplyAction = "http://tempuri.org/ITakenTests/FilterResponse")]
        TakenTestFiltered Filter([System.ServiceModel.MessageParameterAttribute(Name = "filter")] TakenTestFilter filter1);

        [OperationContractAttribute(Action = "http://tempuri.org/ITakenTests/UpdateTakenTest", ReplyAction = "http://tempuri.org/ITakenTests/UpdateTakenTestResponse")]
        TakenTestUpdated UpdateTakenTest(TakenTest takenTest);

        [OperationContractAttribute(Action = "http://tempuri.org/ITakenTests/ShareResult", ReplyAction = "http://tempuri.org/ITakenTests/ShareResultResponse")]
        ResultShared ShareResult(TakenTest takenTest, string emailTo);

        [OperationContractAttribute(Action = "http://tempuri.org/ITakenTests/GetReport", ReplyAction = "http://tempuri.org/ITakenTests/GetReportResponse")]
        System.IO.Stream GetReport(System.DateTime dateFrom, System.DateTime dateTo, int userID, int pin, int siteID);

        [OperationContractAttribute(Action = "http://tempuri.org/ITakenTests/SendTakenTestLog", ReplyAction = "http://tempuri.org/ITakenTests/SendTakenTestLogResponse")]
        TakenTestLogSent SendTakenTestLog(string log, TakenTest takenTest, string[] customRecipients, string customSubject);

        [OperationContractAttribute(Action = "http://tempuri.org/ITakenTests/SendDebugMessage", ReplyAction = "http://tempuri.org/ITakenTests/SendDebugMessageResponse")]
        DebugMessageSent SendDebugMessage(string value, string[] customRecipients, string customSubject);
    }

}
