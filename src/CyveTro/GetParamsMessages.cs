namespace IntegrationAPI.CyveTro {
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class GetParamsRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetParams", Namespace="http://online.syrolio.com", Order=0)]
        public IntegrationAPI.CyveTro.GetParamsRequestBody Body;
        
        public GetParamsRequest() {
        }
        
        public GetParamsRequest(IntegrationAPI.CyveTro.GetParamsRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://online.syrolio.com")]
    public partial class GetParamsRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string Params;
        
        public GetParamsRequestBody() {
        }
        
        public GetParamsRequestBody(string Params) {
            this.Params = Params;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class GetParamsResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetParamsResponse", Namespace="http://online.syrolio.com", Order=0)]
        public IntegrationAPI.CyveTro.GetParamsResponseBody Body;
        
        public GetParamsResponse() {
        }
        
        public GetParamsResponse(IntegrationAPI.CyveTro.GetParamsResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://online.syrolio.com")]
    public partial class GetParamsResponseBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string GetParamsResult;
        
        public GetParamsResponseBody() {
        }
        
        public GetParamsResponseBody(string GetParamsResult) {
            this.GetParamsResult = GetParamsResult;
        }
    }
}
