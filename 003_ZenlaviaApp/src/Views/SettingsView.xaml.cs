/*
 * Code-behind for a settings view that only loads its markup.
 */
using System.Windows.Controls;
using Zenlavia.App.ViewModels;

namespace Zenlavia.App.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView() => InitializeComponent();
    }
}
