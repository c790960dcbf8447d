/*
 * Moves project XML between a remote partner API and local project folders. Authenticate posts
 * login details and writes the returned token and an IsValidEndpoint flag back onto the same view
 * model. RetrieveData and DeployXmls require that flag and send the token to the partner endpoint.
 * SaveProject builds a folder under the application's "projects" directory by copying the
 * "Default" template, then writes each XML file into its "xml" subfolder; the overload taking
 * authentication data fetches the XML first. ValidateProjectName and GetProjectInfos read the same
 * projects directory.
 */
using Newtonsoft.Json;
using Silver.Models.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Silver.Services
{
    public class ProjectTransportHandler : IProjectTransportHandler
    {
        /// <summary>
        /// A fresh client is created from the factory on every call, so no client state is kept
        /// between requests.
        /// </summary>
        private readonly IHttpClientFactory clientFactory;

        public ProjectTransportHandler(IHttpClientFactory clientFactory)
        {
            this.clientFactory = clientFactory;
        }

        public async Task<ApplicationXmlViewModel> RetrieveData(ApiAuthenticationViewModel apiAuthenticationViewModel)
        {
            // The flag is set to true only by a successful Authenticate; any other value falls
            // through to the "Endpoint is invalid" exception below.
            if (apiAuthenticationViewModel.IsValidEndpoint == true)
            {
                var client = clientFactory.CreateClient();
                var baseUri = new Uri(apiAuthenticationViewModel.Endpoint);
                var partnerUrl = new Uri(baseUri, "api/partner");

                var documentRequest = new HttpRequestMessage(HttpMethod.Get, partnerUrl);

                // The factory client carries no default headers, so the token from Authenticate is
                // attached to each request here.
                documentRequest.Headers.Add("Authorization", "Bearer " + apiAuthenticationViewModel.AccessToken);

                var documentResponse = await client.SendAsync(documentRequest);

                if (documentResponse.IsSuccessStatusCode)
                {
                    var responseContent = await documentResponse.Content.ReadAsStringAsync();
                    // A JSON null body deserializes to null rather than throwing.
                    return JsonConvert.DeserializeObject<ApplicationXmlViewModel>(responseContent);
                }
                else
                {
                    throw new InvalidOperationException("Response from the server was invalid");
                }
            }
            throw new InvalidOperationException("Endpoint is invalid");
        }

        public async Task<ApiAuthenticationViewModel> Authenticate(ApiAuthenticationViewModel apiAuthenticationViewModel)
        {
            var client = clientFactory.CreateClient();
            var baseUri = new Uri(apiAuthenticationViewModel.Endpoint);
            var authenticationUrl = new Uri(baseUri, "api/User/Authentication");

            var loginRequest = new HttpRequestMessage(HttpMethod.Post, authenticationUrl);
            // Only the nested LoginViewModel is serialized; the endpoint and any old token are not
            // sent.
            loginRequest.Content = new StringContent(JsonConvert.SerializeObject(apiAuthenticationViewModel.LoginViewModel), Encoding.UTF8, "application/json");

            var response = await client.SendAsync(loginRequest);
            if (response.IsSuccessStatusCode)
            {
                // The body is read as a JSON string, so the server must return the token as a
                // quoted JSON value.
                apiAuthenticationViewModel.AccessToken = await response.Content.ReadFromJsonAsync<string>();
                apiAuthenticationViewModel.IsValidEndpoint = true;

                return apiAuthenticationViewModel;
            }

            // A failed login does not throw: the model comes back with the token cleared, and
            // later calls using it throw "Endpoint is invalid".
            apiAuthenticationViewModel.IsValidEndpoint = false;
            apiAuthenticationViewModel.AccessToken = null;

            return apiAuthenticationViewModel;
        }

        public async Task DeployXmls(ApiAuthenticationViewModel apiAuthenticationViewModel, ApplicationXmlViewModel applicationXmlViewModel)
        {
            if (apiAuthenticationViewModel.IsValidEndpoint == true)
            {
                var client = clientFactory.CreateClient();
                var baseUri = new Uri(apiAuthenticationViewModel.Endpoint);
                var partnerUrl = new Uri(baseUri, "api/partner");

                // The URL is the same as in RetrieveData, but this request uses POST and sends the
                // whole XML view model as the JSON body.
                var deployRequest = new HttpRequestMessage(HttpMethod.Post, partnerUrl);

                deployRequest.Headers.Add("Authorization", "Bearer " + apiAuthenticationViewModel.AccessToken);

                var json = JsonConvert.SerializeObject(applicationXmlViewModel);
                deployRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");

                var documentResponse = await client.SendAsync(deployRequest);

                if (!documentResponse.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException("Response from the server was invalid");
                }
            }
            else
            {
                throw new InvalidOperationException("Endpoint is invalid");
            }
        }

        public async Task SaveProject(string projectName, ApplicationXmlViewModel applicationXmlViewModel)
        {
            // Characters that are invalid in file names are removed rather than rejected, so
            // "my/proj" becomes "myproj".
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                projectName = projectName.Replace(c.ToString(), "");

            var projectDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "projects", projectName);
            // The template is copied first, so the XML written below overwrites any same-named
            // files from Default. Nothing here creates the "xml" folder, so the writes depend on
            // the template supplying it.
            CreateProjectFolder(projectDirectory);

            var xmlDirectory = Path.GetFullPath(Path.Combine(projectDirectory, "xml"));

            foreach (var item in applicationXmlViewModel.XmlFiles)
            {
                // Malformed XML throws here before that item is written, but files already written
                // by earlier iterations stay on disk. The content is saved from the parsed
                // document, so it is reformatted.
                XDocument doc = XDocument.Parse(item.Xml);
                var solutionFileName = Path.GetFullPath(Path.Combine(xmlDirectory, item.FileName));
                // The resolved full path must stay inside the xml folder, so a name like
                // "../other.xml" throws. Appending the separator stops a sibling folder such as
                // "xml2" from passing the prefix test.
                if (!solutionFileName.StartsWith(xmlDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("File name is invalid");
                }
                await File.WriteAllTextAsync(solutionFileName, doc.ToString());
            }
        }

        /// <summary>
        /// Create Project folder
        /// </summary>
        private static void CreateProjectFolder(string destinationDir)
        {
            // The template is "projects/Default" under the base directory; GetDirectories throws
            // if that folder is missing.
            var sourceDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "projects", "Default");
            //Now Create all of the directories
            foreach (string dirPath in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                // Each template path is mapped into the destination by replacing the text of the
                // source prefix.
                string newDir = dirPath.Replace(sourceDir, destinationDir);
                Directory.CreateDirectory(newDir);
            }

            //Copy all the files & Replaces any files with the same name
            foreach (string filePath in Directory.GetFiles(sourceDir, "*.*", SearchOption.AllDirectories))
            {
                // The overwrite flag replaces destination files that already exist.
                File.Copy(filePath, filePath.Replace(sourceDir, destinationDir), true);
            }
        }

        public async Task SaveProject(string projectName, ApiAuthenticationViewModel apiAuthenticationViewModel)
        {
            // Exceptions from RetrieveData propagate, so nothing is written when the endpoint is
            // invalid or the fetch fails.
            var applicationXmlViewModel = await RetrieveData(apiAuthenticationViewModel);
            await SaveProject(projectName, applicationXmlViewModel);
        }

        public string ValidateProjectName(string projectName)
        {
            // The name is cleaned the same way as in SaveProject, so the folder checked is the one
            // SaveProject would create.
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                projectName = projectName.Replace(c.ToString(), "");

            var projectFolderName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "projects", projectName);

            //Validate Project name, checks for project with the same name in projects folder
            if (Directory.Exists(projectFolderName))
            {
                // A clash returns a message instead of throwing; null means the name is free.
                return "Project with the same name already exists!";
            }

            return null;
        }

        public List<DirectoryInfo> GetProjectInfos()
        {
            var dirInfoList = new List<DirectoryInfo>();
            var projectsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "projects");
            var dirList = Directory.GetDirectories(projectsDir);
            foreach (var dir in dirList)
            {
                var dirInfo = new DirectoryInfo(dir);
                // The template folder is left out; only the direct children of "projects" are
                // listed, without recursion.
                if (dirInfo.Name != "Default")
                {
                    dirInfoList.Add(dirInfo);
                }
            }
            return dirInfoList;

        }
    }
}
