using Avalonia.Controls;

namespace Headend.Desktop.Views;

// Devices tab: cameras and other stand-alone devices. Each may carry
// network and install details (IP, subnet, gateway, MAC, serial number).
// Door hardware lives directly on the Door List (each door carries its
// own). This tab is for the stand-alone devices.
public partial class DevicesView : UserControl
{
    /// <summary>
    /// Loads DevicesView.axaml, whose compiled bindings expect a DevicesViewModel as DataContext
    /// before any editing works.
    /// </summary>
    public DevicesView() => InitializeComponent();
}
