/*
 * Fetches the domain list from the /v1.0/domains endpoint of the service at ServiceUrls.Graph with
 * a bearer token and returns the id of the domain flagged isDefault. The call blocks on
 * ExecuteAsync(...).Result. The JSON body is mapped onto DomainResponse and its Domain list.
 */
using CommonAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using RestSharp;


namespace MOCommunicator
{
    public class OtherOpearations
    {
        public string GetDomainName(string Token, ref string Error)
        {
            string DomainName = "";
            try
            {
                var client = new RestClient(ServiceUrls.Graph);

                var request = new RestRequest("/v1.0/domains", Method.Get);
                request.AddHeader("Authorization", "Bearer " + Token);

                var response = client.ExecuteAsync(request).Result;
                if (!response.IsSuccessful)
                    Error = response.Content;
                // A failed response body is still deserialized. Any exception this raises lands in
                // the catch block, which keeps the body already stored in Error.
                var result = JsonConvert.DeserializeObject<DomainResponse>(response.Content);
                var defaultDomain = result.value.FirstOrDefault(d => d.isDefault == true);
                DomainName = defaultDomain?.id; // will be null if not found
            }
            catch (Exception ex)
            {
                // A failed call has already put its body in Error; otherwise the exception says why.
                if (string.IsNullOrEmpty(Error)) Error = ex.Message;
            }

            // Gives an empty string when an exception was caught, and null when the list holds no
            // default domain.
            return DomainName;

        }
    }

    public class Domain
    {
        public string id { get; set; }
        public bool isDefault { get; set; }
        public bool isVerified { get; set; }
    }

    public class DomainResponse
    {
        public List<Domain> value { get; set; }
    }
}
