namespace DalvaLia.Core
{
    /// <summary>The action names <see cref="PixyActivity.Track"/> records for a tool run that ended badly.</summary>
    public static class ActivityOutcomes
    {
        public const string Error = "Error";
    }
}
