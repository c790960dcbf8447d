/*
 * Packs SilverPackage objects as gzip-compressed UTF-8 JSON, unpacks them, and loads the default
 * packages stored as *.SilverPackage files under the app's Templates/DefaultPackages folder. One
 * injected Newtonsoft settings object serves both directions, and GetCompressedPackage changes
 * options on it that stay in effect for later calls. Before deserializing, every $type name in the
 * JSON is checked against a narrow set of allowed types, and any other name aborts with
 * JsonSerializationException.
 */
using Newtonsoft.Json;
using Silver.Models;
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace Silver.Services
{
    public class PackageService : IPackageService
    {
        private readonly JsonSerializerSettings jsonSerializerSettings;

        /// <summary>
        /// The only assemblies $type names can resolve from: the one defining SilverPackage and the
        /// core library defining object.
        /// </summary>
        private static readonly Assembly[] PackageAssemblies = { typeof(SilverPackage).Assembly, typeof(object).Assembly };

        public PackageService(JsonSerializerSettings jsonSerializerSettings)
        {
            this.jsonSerializerSettings = jsonSerializerSettings;            
        }

        /// <summary>
        /// A missing folder yields an empty list. A file that fails to read or unpack is written to
        /// the console and skipped, so the remaining files still load. Errors outside the per-file
        /// handler are logged and rethrown.
        /// </summary>
        public async Task<List<SilverPackage>> GetDefaultPackages()
        {
            List<SilverPackage> packages = new List<SilverPackage>();

            try
            {
                string defaultFilesDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "DefaultPackages");
                if (Directory.Exists(defaultFilesDirectory))
                {
                    string[] defaultPackages = Directory.GetFiles(defaultFilesDirectory, "*.SilverPackage");
                    foreach (string packageFile in defaultPackages)
                    {
                        try
                        {
                            byte[] compressedBytes = await File.ReadAllBytesAsync(packageFile);
                            SilverPackage package = DeCompressPackage(compressedBytes);
                            packages.Add(package);
                        }
                        catch (Exception ex)
                        {
                            System.Console.WriteLine(ex.Message);
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                throw;
            }

            return packages;
        }

        public byte[] GetCompressedPackage(SilverPackage package)
        {            
            // Sets options on the shared settings instance itself. A $type is written for each
            // object, which EnsurePackageTypes later checks on unpacking.
            jsonSerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;            
            jsonSerializerSettings.TypeNameHandling = TypeNameHandling.Objects;
            var jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(package, jsonSerializerSettings);            
            // Despite its name, this holds the uncompressed UTF-8 JSON until it is replaced by the
            // gzip output below.
            byte[] compressedBytes = Encoding.UTF8.GetBytes(jsonString);
            using (MemoryStream outputStream = new MemoryStream())
            {
                using (GZipStream gzipStream = new GZipStream(outputStream, CompressionMode.Compress))
                {                    
                    gzipStream.Write(compressedBytes, 0, compressedBytes.Length);
                }
                
                // The gzip stream has been disposed by this point, which flushes its final block
                // into outputStream; reading earlier would give truncated data.
                compressedBytes = outputStream.ToArray();                
            }

            return compressedBytes;
        }

        public SilverPackage DeCompressPackage(byte[] bytes)
        {            
            using (MemoryStream inputStream = new MemoryStream(bytes))
            {
                using (GZipStream gzipStream = new GZipStream(inputStream, CompressionMode.Decompress))
                {
                    using (MemoryStream outputStream = new MemoryStream())
                    {
                        gzipStream.CopyTo(outputStream);
                        byte[] decompressedBytes = outputStream.ToArray();
                        string jsonString = Encoding.UTF8.GetString(decompressedBytes);
                        // The check runs on the raw JSON before Json.NET creates any object, so a
                        // disallowed $type fails before deserialization.
                        EnsurePackageTypes(jsonString);
                        return JsonConvert.DeserializeObject<SilverPackage>(jsonString, jsonSerializerSettings)!;
                    }
                }
            }
        }

        /// <summary>
        /// Walks every token, and for each "$type" property reads the following value as a string.
        /// A null name, or one that resolves to no allowed type, throws.
        /// </summary>
        private static void EnsurePackageTypes(string jsonString)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(jsonString)))
            {
                while (reader.Read())
                {
                    if (reader.TokenType != JsonToken.PropertyName || (string?)reader.Value != "$type") continue;
                    string? typeName = reader.ReadAsString();
                    if (typeName is null || Type.GetType(typeName, ResolvePackageAssembly, ResolvePackageType, false) is null)
                        throw new JsonSerializationException($"Type '{typeName}' is not allowed in a package.");
                }
            }
        }

        /// <summary>
        /// Matches by simple name only, ignoring version, culture and key. Any assembly outside
        /// PackageAssemblies gives null, so the type cannot resolve.
        /// </summary>
        private static Assembly? ResolvePackageAssembly(AssemblyName name) =>
            PackageAssemblies.FirstOrDefault(assembly => string.Equals(assembly.GetName().Name, name.Name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Looks in the named assembly, or, when the name has no assembly, in the SilverPackage
        /// assembly and then the core library. The type is accepted only if it is from the
        /// SilverPackage assembly, is in System.Collections.Generic, is a System value type such as
        /// Int32, or is string or object. Otherwise null is returned and the $type is rejected.
        /// </summary>
        private static Type? ResolvePackageType(Assembly? assembly, string name, bool ignoreCase)
        {
            Type? type = assembly is not null
                ? assembly.GetType(name, false, ignoreCase)
                : typeof(SilverPackage).Assembly.GetType(name, false, ignoreCase) ?? typeof(object).Assembly.GetType(name, false, ignoreCase);
            if (type is null) return null;
            bool allowed = type.Assembly == typeof(SilverPackage).Assembly
                || type.Namespace == "System.Collections.Generic"
                || (type.Namespace == "System" && type.IsValueType)
                || type == typeof(string)
                || type == typeof(object);
            return allowed ? type : null;
        }
    }
}
