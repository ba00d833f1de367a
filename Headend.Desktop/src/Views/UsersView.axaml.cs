using Avalonia.Controls;

namespace Headend.Desktop.Views;

/// <summary>People (server mode, admins): the accounts, the form for one, and the audit trail.</summary>
public partial class UsersView : UserControl
{
    public UsersView() => InitializeComponent();
}
