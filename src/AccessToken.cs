/*
 * Obtains an API access token by posting a client-credentials grant form, carrying the key and
 * secret, to the OAuth token path on the host named by the AIP_HOST environment variable or the
 * built-in default. GetAccessToken returns the raw response body. GetToken deserializes that body
 * into Token, which maps only access_token and error_description and drops any other JSON fields.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace BigAssistant
{
    public static class AccessToken
    {
        /// <summary>
        /// 获取API访问令牌
        /// </summary>
        /// <param name="clientId">应用的API Key</param>
        /// <param name="clientSecret">应用的Secret Key</param>
        /// <returns></returns>
        public static string GetAccessToken(string clientId, string clientSecret)
        {
            String authHost = (Environment.GetEnvironmentVariable("AIP_HOST") ?? "https://aip.baidubce.com") + "/oauth/2.0/token";
            HttpClient client = new HttpClient();
            List<KeyValuePair<string, string>> paraList = new List<KeyValuePair<string, string>>();
            paraList.Add(new KeyValuePair<string, string>("grant_type", "client_credentials"));
            paraList.Add(new KeyValuePair<string, string>("client_id", clientId));
            paraList.Add(new KeyValuePair<string, string>("client_secret", clientSecret));

            // Blocks on .Result, so the calling thread waits for the whole round trip. The body is
            // read without checking the HTTP status, so an error reply is returned the same way as
            // a success reply.
            HttpResponseMessage response = client.PostAsync(authHost, new FormUrlEncodedContent(paraList)).Result;
            string result = response.Content.ReadAsStringAsync().Result;
            response.Dispose();
            client.Dispose();
            return result;
        }
        public class Token
        {
            
            public string access_token { get; set; }
            public string error_description { set; get; }
        }
        public static Token GetToken(string clientId, string clientSecret)
        {   
            return JsonConvert.DeserializeObject<Token>(GetAccessToken(clientId,clientSecret)); 
        }
    }
}
