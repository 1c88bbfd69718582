namespace PixyInstaller.Models
{
    public class InstallerStep
    {
        public int Number { get; set; }
        public string Name { get; set; }
        public StepStatus Status { get; set; }
    }
}
