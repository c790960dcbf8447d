/*
 * Holds a fixed map from the scheduler view values kept in a definition to the labels the designer
 * shows; the labels add spaces, e.g. "TimelineWorkWeek" shows as "Timeline Work Week".
 */
namespace Silver.Constants;

public static class SilverOptions
{
    // Scheduler views: value stored in the definition -> text shown in the designer.
    public static readonly IReadOnlyDictionary<string, string> SchedulerDateViewOptions = new Dictionary<string, string>
    {
        ["Day"] = "Day",
        ["Week"] = "Week",
        ["WorkWeek"] = "Work Week",
        ["Month"] = "Month",
        ["Year"] = "Year",
        ["Agenda"] = "Agenda",
        ["MonthAgenda"] = "Month Agenda",
        ["TimelineDay"] = "Timeline Day",
        ["TimelineWeek"] = "Timeline Week",
        ["TimelineWorkWeek"] = "Timeline Work Week",
        ["TimelineMonth"] = "Timeline Month",
        ["TimelineYear"] = "Timeline Year"
    };
}
