namespace IntegrationAPI.CyveTro {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://online.syrolio.com", ConfigurationName="CyveTro.CyveTroSoap")]
    public interface CyveTroSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://online.syrolio.com/GetParams", ReplyAction="*")]
        IntegrationAPI.CyveTro.GetParamsResponse GetParams(IntegrationAPI.CyveTro.GetParamsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://online.syrolio.com/GetParams", ReplyAction="*")]
        System.Threading.Tasks.Task<IntegrationAPI.CyveTro.GetParamsResponse> GetParamsAsync(IntegrationAPI.CyveTro.GetParamsRequest request);
    }
}
