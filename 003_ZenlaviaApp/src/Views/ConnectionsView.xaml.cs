/*
 * Connections page code-behind; its constructor only builds the XAML-defined layout.
 */
using System.Windows;

namespace Zenlavia.App.Views;

public partial class ConnectionsView
{
    public ConnectionsView() => InitializeComponent();
}
