namespace DalvaLia.Transport;

/// <summary>Routes and identifiers of the publishing service's model API.</summary>
public static class ModelTransport
{
    /// <summary>A model identifier the service hands out: letters, digits, '-' and '_', 1 to 64 long.</summary>
    public const string IdPattern = "^[A-Za-z0-9_-]{1,64}$";

    public const string ModelsRoute = "api/models";

    public static string ContentRoute(string modelId) => ModelsRoute + "/" + modelId + "/content";

    public static string PublishRoute(string modelId) => ModelsRoute + "/" + modelId + "/publish";
}
