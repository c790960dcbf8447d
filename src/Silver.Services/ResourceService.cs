/*
 * Loads the FontAwesome icon list from a JSON resource embedded in the assembly that contains
 * HelpText. The list is deserialized on first use and cached on this service instance.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Silver.Models.ViewModels;
using Silver.Resources;

namespace Silver.Services
{
    public class ResourceService : IResourceService
    {
        FontAwesomeIcons fontAwesomeIcons;

        public FontAwesomeIcons GetFontAwosomeIcons()
        {
            // The cache lives on this instance only and is filled without any locking.
            if (fontAwesomeIcons == null)
            {
                fontAwesomeIcons = new FontAwesomeIcons();

                var assembly = Assembly.GetAssembly(typeof(HelpText));
                var resources = assembly.GetManifestResourceNames();

                // FontAwesoneIcons.json
                var fontAwesomeIconResourceKey = resources.FirstOrDefault(x => x.EndsWith("FontAwesoneIcons.json"));
                using (Stream stream = assembly.GetManifestResourceStream(fontAwesomeIconResourceKey))
                {
                    using (StreamReader streamReader = new StreamReader(stream))
                    {
                        var content = streamReader.ReadToEnd();
                        // The deserialized object replaces the empty placeholder created above.
                        fontAwesomeIcons = JsonConvert.DeserializeObject<FontAwesomeIcons>(content);
                    }
                }
            }

            return fontAwesomeIcons;
        }

    }
}
