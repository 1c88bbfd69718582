namespace RevitPano.Ai
{
    /// <summary>The service that restyles renders and panoramas.</summary>
    public enum AiProvider
    {
        OpenRouter,
    }
}
