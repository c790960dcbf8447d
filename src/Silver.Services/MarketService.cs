/*
 * Wraps the market's HTTP API. One shared HttpClient sends the requests, with its base address
 * taken from the SilverMarketUrl setting or a built-in default, and Newtonsoft.Json turns the JSON
 * bodies into market models. The category, tag and package calls use EnsureSuccessStatusCode, so a
 * non-success status reaches the caller as an HttpRequestException. AuthorizeAsync first probes
 * availability with a short-timeout request, and GetTemplateXml first asks the server whether the
 * client is authorized. On a failure status, both of these return null instead of throwing.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.Extensions.Configuration;
using Silver.Security;
using Silver.Models.ViewModels;
using System.Net.Sockets;
using Silver.Models.SilverMarketModels;
using Silver.Models.Addons;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Components;

namespace Silver.Services
{
    public class MarketService : IMarketService
    {
        #region Fields
        /// <summary>
        /// Created once in the constructor with a fixed base address, so a later change to the
        /// setting does not reach these calls.
        /// </summary>
        private HttpClient _httpClient;
        #endregion Fields


        public IConfiguration Configuration { get; }

        // The Silver Market's address: the host's setting SilverMarketUrl, else the Market's own default.
        private string MarketUrl => Configuration["SilverMarketUrl"] ?? "https://localhost:44386";

        public MarketService(IConfiguration configuration)
        {
      
            Configuration = configuration;
            // MarketUrl reads Configuration, so the assignment above must come first. A value that
            // is not an absolute URI makes the Uri constructor throw, and the service cannot be
            // built.
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(MarketUrl)
            };

        }
        #region Categories

        public async Task<List<MarketCategory>> GetMarketCategoriesAsync()
        {
            var response = await _httpClient.GetAsync("/api/MarketCategories");
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            // A body of null deserializes to null, not to an empty list.
            return JsonConvert.DeserializeObject<List<MarketCategory>>(content);
        }
        public async Task<List<MarketTag>> GetMarketTags()
        {
            var response = await _httpClient.GetAsync("/api/Tags");
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<MarketTag>>(content);
        }
        public async Task<MarketCategory> GetMarketCategoryByIdAsync(string id)
        {
            var response = await _httpClient.GetAsync($"/api/MarketCategories/{id}");
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<MarketCategory>(content);
        }
        /// <summary>
        /// Returns the category the server sends back after the POST, not the object passed in.
        /// </summary>
        public async Task<MarketCategory> CreateMarketCategoryAsync(MarketCategory category)
        {
            var json = JsonConvert.SerializeObject(category);
            var response = await _httpClient.PostAsync("/api/MarketCategories", new StringContent(json, Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<MarketCategory>(content);
        }
        /// <summary>
        /// Nothing is read from the response; a failure status throws.
        /// </summary>
        public async Task UpdateMarketCategoryAsync(string id, MarketCategory category)
        {
            var json = JsonConvert.SerializeObject(category);
            var response = await _httpClient.PutAsync($"/api/MarketCategories/{id}", new StringContent(json, Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
        }

        public async Task DeleteMarketCategoryAsync(string id)
        {
            var response = await _httpClient.DeleteAsync($"/api/MarketCategories/{id}");
            response.EnsureSuccessStatusCode();
        }
        #endregion Cateogires

        #region Packages

        public async Task<List<MarketPackage>> GetMarketPackagesAsync()
        {
            var response = await _httpClient.GetAsync("/api/MarketPackages");
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<MarketPackage>>(content);
        }
        public async Task<MarketPackage> GetMarketPackageByIdAsync(string id)
        {
            var response = await _httpClient.GetAsync($"/api/MarketPackages/{id}");
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<MarketPackage>(content);
        }
        #endregion Packages

        #region Authorization
        /// <summary>
        /// The body must be a JSON boolean such as true. A failure status throws instead of giving
        /// false, and GetTemplateXml lets that exception through.
        /// </summary>
        public async Task<bool> CheckAuthorizationAsync()
        {
            


            var response = await _httpClient.GetAsync("/api/User/CheckAuthorization");
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
             
            return JsonConvert.DeserializeObject<bool>(content);
        }
        public async Task<bool> IsMarketAvailable()
        {

            try
            {
                // A separate client with a two-second timeout keeps this probe from waiting out
                // HttpClient's much longer default timeout.
                var httpClient = new HttpClient
                {
                    BaseAddress = new Uri(MarketUrl),
                    Timeout = TimeSpan.FromSeconds(2)
                };
                var response = await httpClient.GetAsync("/api/User/Connection");


                if (response.IsSuccessStatusCode)
                {


                    return true;
                }


            }
            catch (Exception)
            {

                // Timeouts, refused connections and bad addresses all end up here and count as
                // unavailable.
                return false; // Market Halted
            }

            // Reached when the server answers with a non-success status.
            return false; // Market Not Available
        }
        public async Task<String> AuthorizeAsync(LoginViewModel model)
        {


            bool connected = await IsMarketAvailable();


            if (!connected)
            {


                return null; // Market Not Available
            }



            // The hash is stored on the caller's model before it is serialized. It is therefore
            // part of the posted JSON, and the model stays changed after the call.
            model.HashedPassword = SecurityUtils.HashCode(model.Password);


            var json = JsonConvert.SerializeObject(model);
            var response = await _httpClient.PostAsync("/api/User/Authorize", new StringContent(json, Encoding.UTF8, "application/json"));


            if (response.IsSuccessStatusCode)
            {

                string content = await response.Content.ReadAsStringAsync();

                // The body is returned as it comes, without JSON parsing.
                return content;
            }

            return null;

        }




        #endregion Authorization



        #region Template

        /// <summary>
        /// Returns the raw template body. Returns null when the authorization check answers false
        /// or the request ends with a failure status.
        /// </summary>
        public async Task<String> GetTemplateXml()
        {

            var isConnected = await CheckAuthorizationAsync();

            if (!isConnected)
            {
                return null;
            }


            var response = await _httpClient.GetAsync("/api/Resources/Template");

            if (response.IsSuccessStatusCode)
            {

                var content = await response.Content.ReadAsStringAsync();

                return content;

            }


            return null;


        }
        #endregion Template
    }
}
