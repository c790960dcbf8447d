/*
 * Sends HTML to a remote conversion service and returns the PDF bytes it produces. The constructor
 * configures the injected HttpClient once, with a bearer token and a base address read from
 * environment variables, and each RequestPdf call posts JSON to a relative path resolved against
 * that base.
 */
using Newtonsoft.Json;
using Silver.Models;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Silver.Services
{
    public class PdfGeneratorWebService : IPdfGeneratorWebService
    {
        private readonly HttpClient _client;

        public PdfGeneratorWebService(HttpClient client)
        {
            _client = client;

            var pdfToken = Environment.GetEnvironmentVariable("SilverPdfToken");
            var pdfUrl = Environment.GetEnvironmentVariable("SilverPdfUrl");

            // Default headers go with every request sent through this client, so RequestPdf adds
            // no authorization of its own.
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", pdfToken);
            _client.BaseAddress = new Uri(pdfUrl);
        }

        public async Task<byte[]> RequestPdf(string html, HtmlToPdfRequest pdfRequest)
        {
            // The html argument overwrites any HtmlString the caller set, and the caller's request
            // object is changed.
            pdfRequest.HtmlString = html;
            string json = JsonConvert.SerializeObject(pdfRequest);
            var data = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _client.PostAsync("/pdf/convert", data);
            // Any non-2xx status throws HttpRequestException, so an error body is never returned
            // as PDF bytes.
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsByteArrayAsync();
        }
    }
}
