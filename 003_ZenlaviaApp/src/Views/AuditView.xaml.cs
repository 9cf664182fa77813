/*
 * Audit page code-behind whose constructor only loads its XAML-defined layout.
 */
using System.Windows;
using Zenlavia.App.ViewModels;

namespace Zenlavia.App.Views;

public partial class AuditView
{
    public AuditView() => InitializeComponent();
}
