namespace IntegrationAPI.CyveTro {
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class CyveTroSoapClient : System.ServiceModel.ClientBase<CyveTroSoap>, CyveTroSoap {
        public CyveTroSoapClient() {
        }
        
        public CyveTroSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public CyveTroSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public CyveTroSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public CyveTroSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetParamsResponse CyveTroSoap.GetParams(GetParamsRequest request) {
            return base.Channel.GetParams(request);
        }
        
        public string GetParams(string Params) {
            GetParamsRequest fRequest = new GetParamsRequest();
            fRequest.Body = new GetParamsRequestBody();
            fRequest.Body.Params = Params;
            GetParamsResponse retVal = ((CyveTroSoap)(this)).GetParams(fRequest);
            return retVal.Body.GetParamsResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetParamsResponse> CyveTroSoap.GetParamsAsync(GetParamsRequest request) {
            return base.Channel.GetParamsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetParamsResponse> GetParamsAsync(string Params) {
            GetParamsRequest fRequest = new GetParamsRequest();
            fRequest.Body = new GetParamsRequestBody();
            fRequest.Body.Params = Params;
            return ((CyveTroSoap)(this)).GetParamsAsync(fRequest);
        }
    } //class CyveTroSoapClient
} //namespace
