namespace PixyInstaller.Models
{
    public enum StepStatus { Pending, Active, Done, Error }
}
