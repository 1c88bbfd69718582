namespace Tortabex
{
    public partial class PatternGenerator
    {
    }
}
