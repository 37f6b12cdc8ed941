/*
 * Describes one titled list entry that may wrap a client device or be flagged as a section header
 * or add-new item.
 */
namespace drariZa;
public partial class MainWindow
{
    private sealed class HomeDeviceOption
    {
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public ClientDevice? Device { get; set; }
        /// <summary>
        /// Yields 0 whenever Device is null.
        /// </summary>
        public int DeviceId => Device?.Id ?? 0;
        public bool IsSectionHeader { get; set; }
        public bool IsAddNew { get; set; }
    }

}
