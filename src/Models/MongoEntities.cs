/*
 * Declares a string-Id interface and an enum of disruption kinds.
 */
namespace Schedules.Models
{  
    public interface IIdentifiable
    {
        string Id { get; }
    }

    public enum DisruptionType
    {
        Accident,
        Carrier,
        Construction,
        Other = 999
    }
}
