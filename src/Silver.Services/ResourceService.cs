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
        FontAwesomeIcons FontAwesoneIcons;

        public FontAwesomeIcons GetFontAwosomeIcons()
        {
            if (FontAwesoneIcons == null)
            {
                FontAwesoneIcons = new FontAwesomeIcons();

                var assembly = Assembly.GetAssembly(typeof(HelpText));
                var resources = assembly.GetManifestResourceNames();

                // FontAwesoneIcons.json
                var fontAwesomeIconResourceKey = resources.FirstOrDefault(x => x.EndsWith("FontAwesoneIcons.json"));
                using (Stream stream = assembly.GetManifestResourceStream(fontAwesomeIconResourceKey))
                {
                    using (StreamReader streamReader = new StreamReader(stream))
                    {
                        var content = streamReader.ReadToEnd();
                        FontAwesoneIcons = JsonConvert.DeserializeObject<FontAwesomeIcons>(content);
                    }
                }
            }

            return FontAwesoneIcons;
        }

    }
}
