/*
 * Holds the input for cloning a business entity: its names, whether a controller is included and
 * which one, and an error list that starts empty.
 */
using Silver.Core;

namespace Silver.Services.EditorServices
{
    public record CloneBusinessEntityInput
    {
        public string BusinessEntityName { get; set; }
        public string BusinessEntityUiName { get; set; }
        public bool IncludeController { get; set; }
        public string TargetController { get; set; }
        public Errors Errors { get; set; } = new Errors();
    }
}
