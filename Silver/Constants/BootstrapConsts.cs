/*
 * Builds a flat list of Bootstrap class names when the type is first used: a fixed set, then
 * classes for each colour, grid and display classes for each breakpoint, and margin and padding
 * utilities.
 */
namespace Silver.Constants;

// The Bootstrap CSS classes the action editor offers as completions.
public static class BootstrapConsts
{
    /// <summary>
    /// Typed as IReadOnlyList, so callers see the list BuildClasses returns without its Add
    /// methods.
    /// </summary>
    public static readonly IReadOnlyList<string> BootstrapClasses = BuildClasses();

    private static List<string> BuildClasses()
    {
        // The empty breakpoint yields the classes without a size infix, e.g. "col-6"; the others
        // give forms like "col-md-6".
        string[] breakpoints = ["", "sm-", "md-", "lg-", "xl-", "xxl-"];
        string[] colors = ["primary", "secondary", "success", "danger", "warning", "info", "light", "dark"];
        List<string> classes =
        [
            "container", "container-fluid", "row", "col", "col-auto", "g-0", "gx-0", "gy-0",
            "d-flex", "d-inline-flex", "d-block", "d-inline", "d-inline-block", "d-none", "d-grid",
            "flex-row", "flex-column", "flex-wrap", "flex-nowrap", "flex-grow-1", "flex-shrink-0",
            "justify-content-start", "justify-content-end", "justify-content-center", "justify-content-between", "justify-content-around",
            "align-items-start", "align-items-end", "align-items-center", "align-items-baseline", "align-items-stretch",
            "text-start", "text-end", "text-center", "text-wrap", "text-nowrap", "text-truncate",
            "text-lowercase", "text-uppercase", "text-capitalize", "text-muted", "text-white", "text-body",
            "fw-bold", "fw-bolder", "fw-normal", "fw-light", "fst-italic", "fs-1", "fs-2", "fs-3", "fs-4", "fs-5", "fs-6",
            "border", "border-0", "border-top", "border-end", "border-bottom", "border-start",
            "rounded", "rounded-0", "rounded-circle", "rounded-pill", "shadow", "shadow-sm", "shadow-lg", "shadow-none",
            "w-25", "w-50", "w-75", "w-100", "w-auto", "h-25", "h-50", "h-75", "h-100", "h-auto", "mw-100", "mh-100",
            "position-relative", "position-absolute", "position-fixed", "position-sticky",
            "overflow-auto", "overflow-hidden", "visible", "invisible",
            "btn", "btn-sm", "btn-lg", "card", "card-body", "card-header", "card-footer", "card-title", "card-text",
            "badge", "alert", "table", "table-striped", "table-hover", "table-sm", "img-fluid", "img-thumbnail",
        ];

        foreach (string color in colors)
        {
            // Six classes per colour, 48 in all, e.g. "primary" gives "text-primary",
            // "bg-primary", "border-primary", "btn-primary", "btn-outline-primary" and
            // "alert-primary".
            classes.AddRange([$"text-{color}", $"bg-{color}", $"border-{color}", $"btn-{color}", $"btn-outline-{color}", $"alert-{color}"]);
        }

        foreach (string breakpoint in breakpoints)
        {
            for (int i = 1; i <= 12; i++)
            {
                // Twelve grid columns per breakpoint: "col-1" to "col-12", then "col-sm-1" and so
                // on, 72 in all.
                classes.Add($"col-{breakpoint}{i}");
            }
            // Skipped for the empty breakpoint, since "col", "d-none", "d-block" and "d-flex" are
            // already in the fixed list; e.g. "md-" adds "col-md", "d-md-none", "d-md-block" and
            // "d-md-flex".
            if (breakpoint.Length > 0)
            {
                classes.AddRange([$"col-{breakpoint.TrimEnd('-')}", $"d-{breakpoint}none", $"d-{breakpoint}block", $"d-{breakpoint}flex"]);
            }
        }

        // The empty side gives spacing on all sides ("m-3"); the letters give top, bottom, start,
        // end, horizontal and vertical, e.g. "px-2".
        foreach (string side in new[] { "", "t", "b", "s", "e", "x", "y" })
        {
            for (int size = 0; size <= 5; size++)
            {
                classes.Add($"m{side}-{size}");
                classes.Add($"p{side}-{size}");
            }
            // Only margins get an auto value; there is no "p-auto".
            classes.Add($"m{side}-auto");
        }

        return classes;
    }
}
