namespace Torritix.TechHub.Analytics.DataManager.Datastore.Models;

/// <summary>
/// Names of the parameters that select analysis items.
/// </summary>
public static class ReadModels
{
    /// <summary>The parameter that selects by ClientAppId.</summary>
    public const string AppIdParameter = "ClientAppId";

    /// <summary>The parameter that selects by DatatypeId.</summary>
    public const string DatatypeParameter = "DatatypeId";

    /// <summary>The parameter that selects by TypeDetails.</summary>
    public const string TypeDetailsParameter = "TypeDetails";

    /// <summary>The parameter that selects by ItemId.</summary>
    public const string ItemIdParameter = "ItemId";
}
