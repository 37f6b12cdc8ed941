using BrilaNor.Shared;
namespace drariZa;
public partial class MainWindow
{
    private sealed class HomeDeviceOption
    {
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public ClientDevice? Device { get; set; }
        public bool IsSectionHeader { get; set; }
        public bool IsAddNew { get; set; }
    }

}
