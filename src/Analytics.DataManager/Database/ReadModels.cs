namespace Torritix.TechHub.Analytics.DataManager.Datastore.Models;

/// <summary>
/// Names of the parameters that select analysis items.
/// </summary>
public static class ReadModels
{
    public const string AppIdParameter = "ClientAppId";
    public const string DatatypeParameter = "DatatypeId";
    public const string TypeDetailsParameter = "TypeDetails";
    public const string ItemIdParameter = "ItemId";
}
