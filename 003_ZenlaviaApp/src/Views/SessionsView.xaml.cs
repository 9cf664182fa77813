/*
 * Keeps a panel of remote-session surfaces in step with a sessions view model and turns file drops
 * from File Explorer into send requests. Attach runs on every data context change: it moves the
 * event subscriptions from the old model to the new one and docks the surfaces of existing
 * sessions. After that, collection changes add or remove surfaces, and changes to Selected or
 * IsFullScreen rerun Sync, which decides what is shown. The drag handlers only restyle the drop
 * strip and pass the dropped paths to the model.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zenlavia.App.Rdp;
using Zenlavia.App.ViewModels;

namespace Zenlavia.App.Views
{
    /// Hosts one surface per open session, shows only the active one, and
    /// offers a drop target for sending local files to the remote desktop.
    public partial class SessionsView : UserControl
    {
        private SessionsViewModel? _vm;
        private const string Idle = "Drag files from File Explorer onto this strip to send them to the remote desktop";

        public SessionsView()
        {
            InitializeComponent();
            // A context that is not a SessionsViewModel passes null, which only unsubscribes from
            // the previous model.
            DataContextChanged += (_, _) => Attach(DataContext as SessionsViewModel);
        }

        /// Immersive mode calls this: a borderless, zero-margin surface.
        public void SetImmersive(bool on)
        {
            // Off gives a 1-unit border, 10-unit corners and a 4-unit top gap; on sets all three
            // to zero.
            SurfaceFrame.BorderThickness = new Thickness(on ? 0 : 1);
            SurfaceFrame.CornerRadius = new CornerRadius(on ? 0 : 10);
            SurfaceFrame.Margin = new Thickness(0, on ? 0 : 4, 0, 0);
        }

        // ---- drop local files onto the remote desktop ------------------

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Copy is offered only while a session is selected and the data carries file paths;
            // anything else shows the no-drop cursor and the idle text.
            var ok = _vm?.Selected != null && e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;

            DropText.Text = ok ? "Release to choose how to send these files" : Idle;
            DropStrip.Background = (Brush)FindResource(ok ? "SuccessSoft" : "AccentSoft");
            e.Handled = true;
        }

        private void OnDragLeave(object sender, DragEventArgs e)
        {
            DropText.Text = Idle;
            DropStrip.Background = (Brush)FindResource("AccentSoft");
        }

        private void OnDropFiles(object sender, DragEventArgs e)
        {
            // The strip is reset first, so it returns to its idle look even when the drop is
            // ignored below.
            OnDragLeave(sender, e);
            e.Handled = true;
            if (_vm is null || e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
            _vm.SendDropped(paths);
        }

        // ---- one surface per session, docked, switched by selection -----------

        private void Attach(SessionsViewModel? vm)
        {
            if (_vm is not null)
            {
                _vm.Sessions.CollectionChanged -= OnSessions;
                _vm.PropertyChanged -= OnVm;
            }
            _vm = vm;
            if (vm is null) return;
            vm.Sessions.CollectionChanged += OnSessions;
            vm.PropertyChanged += OnVm;
            foreach (var s in vm.Sessions) Add(s);
            Sync();
        }

        private void OnSessions(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null) foreach (RdpSession s in e.OldItems) SurfaceHost.Children.Remove(s.Surface);
            if (e.NewItems != null) foreach (RdpSession s in e.NewItems) Add(s);
            Sync();
        }

        private void Add(RdpSession s)
        {
            // A WPF element can have only one parent, so the surface is removed from any other
            // panel before it is added here; the Contains check stops it being added twice.
            if (s.Surface.Parent is Panel p && p != SurfaceHost) p.Children.Remove(s.Surface);
            if (!SurfaceHost.Children.Contains(s.Surface)) SurfaceHost.Children.Add(s.Surface);
        }

        private void OnVm(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(SessionsViewModel.Selected) or nameof(SessionsViewModel.IsFullScreen)) Sync();
        }

        private void Sync()
        {
            if (_vm is null) return;
            foreach (var s in _vm.Sessions)
                s.Surface.Visibility = ReferenceEquals(s, _vm.Selected) ? Visibility.Visible : Visibility.Hidden;
            Empty.Visibility = _vm.Sessions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            DropStrip.Visibility = _vm.Selected != null && !_vm.IsFullScreen ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
