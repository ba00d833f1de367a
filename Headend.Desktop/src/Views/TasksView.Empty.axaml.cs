using Headend.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Headend.Desktop.ViewModels;
using CommunityToolkit.Mvvm.DependencyInjection;
using Headend.Output;
using Avalonia.Controls.Shapes;

namespace Headend.Desktop.Views;

public partial class TasksView : UserControl
{
}
