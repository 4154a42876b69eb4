namespace GalsaTix.ServiceReference {
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ServiceReference.IJournalWebApi")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    internal interface IJournalWebApi {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IJournalWebApi/SearchCustomerNames", ReplyAction="http://tempuri.org/IJournalWebApi/SearchCustomerNamesResponse")]
        string[] SearchCustomerNames(string input);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IJournalWebApi/SearchJournal", ReplyAction="http://tempuri.org/IJournalWebApi/SearchJournalResponse")]
        GalsaTix.ServiceReference.mobileJournalPacket[] SearchJournal(string searchText);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IJournalWebApi/Ping", ReplyAction="http://tempuri.org/IJournalWebApi/PingResponse")]
        string Ping();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IJournalWebApi/RegisterLicense", ReplyAction="http://tempuri.org/IJournalWebApi/RegisterLicenseResponse")]
        string RegisterLicense(string content, string hardwareid, string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IJournalWebApi/ActivateLicense", ReplyAction="http://tempuri.org/IJournalWebApi/ActivateLicenseResponse")]
        string ActivateLicense(string licenseid, string hardwareid, string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IJournalWebApi/ValidateLicense", ReplyAction="http://tempuri.org/IJournalWebApi/ValidateLicenseResponse")]
        string ValidateLicense(string licenseid, System.DateTime timestamp, string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IJournalWebApi/UpdateSoftwareInfo", ReplyAction="http://tempuri.org/IJournalWebApi/UpdateSoftwareInfoResponse")]
        string UpdateSoftwareInfo(string licenseid, string hardwareid, string softwareInfo, string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IJournalWebApi/GetRelatedLicenses", ReplyAction="http://tempuri.org/IJournalWebApi/GetRelatedLicensesResponse")]
        string GetRelatedLicenses(string licenseid, string hardwareid, string licenseType, string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IJournalWebApi/GetDeviceLicenses", ReplyAction="http://tempuri.org/IJournalWebApi/GetDeviceLicensesResponse")]
        string GetDeviceLicenses(string serialNr, string token);
    }
}
