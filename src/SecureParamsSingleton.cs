using System;
using System.Collections.Generic;
using IntegrationAPI.CyveTro;
using Newtonsoft.Json;

namespace IntegrationAPI
{
    /// <summary>
    /// The secret parameters (connection strings, SendGrid key, e-mail templates), loaded once from the CyveTro service.
    /// The CyveTro endpoint comes from the caller's App.config (system.serviceModel/client, contract CyveTro.CyveTroSoap).
    /// </summary>
    public sealed class SecureParamsSingleton
    {
        private static readonly Lazy<SecureParamsSingleton> instance = new Lazy<SecureParamsSingleton>(() => new SecureParamsSingleton(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        public static SecureParamsSingleton Instance
        {
            get { return instance.Value; }
        }

        public Dictionary<string, string> CyveTro { get; }

        private SecureParamsSingleton()
        {
            CyveTroSoapClient client = new CyveTroSoapClient();
            CyveTro = JsonConvert.DeserializeObject<Dictionary<string, string>>(client.GetParams("CyveTro"));
            client.Close();
        }
    } //class SecureParamsSingleton
} //namespace
