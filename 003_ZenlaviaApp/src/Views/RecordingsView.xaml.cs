/*
 * Drives a media player with a timeline slider. A 250 ms timer, started when media opens or Play
 * is pressed, copies the player position into the slider and a time label. Releasing the mouse on
 * the slider seeks to its value. The RecordingsViewModel receives a seek callback and a position
 * getter tied to the player, and unloading stops both the timer and playback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Zenlavia.App.ViewModels;

namespace Zenlavia.App.Views;

public partial class RecordingsView : UserControl
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };

    public RecordingsView()
    {
        InitializeComponent();

        _timer.Tick += (_, _) =>
        {
            if (!Player.NaturalDuration.HasTimeSpan) return;
            // While the thumb is dragged it holds the mouse capture; the slider is left to the user
            // so the release seeks to where it was dropped.
            if (!Timeline.IsMouseCaptureWithin) Timeline.Value = Player.Position.TotalSeconds;
            // Prints, for example, 00:01:05 / 00:10:00; custom TimeSpan formats need the colons
            // escaped to appear literally.
            PositionText.Text = $"{Player.Position:hh\\:mm\\:ss} / {Player.NaturalDuration.TimeSpan:hh\\:mm\\:ss}";
        };

        DataContextChanged += (_, _) =>
        {
            if (DataContext is RecordingsViewModel vm)
            {
                vm.Seek = t =>
                {
                    Player.Position = t;
                    Player.Play();
                    // Play followed by Pause leaves the player paused at t.
                    Player.Pause();
                    Timeline.Value = t.TotalSeconds;
                };
                vm.Position = () => Player.Position;
            }
        };

        Unloaded += (_, _) =>
        {
            _timer.Stop();
            Player.Stop();
        };
    }

    private void Player_MediaOpened(object sender, RoutedEventArgs e)
    {
        // Media without a known duration gets a zero-length slider.
        Timeline.Maximum = Player.NaturalDuration.HasTimeSpan ? Player.NaturalDuration.TimeSpan.TotalSeconds : 0;
        Player.Play();
        Player.Pause();
        _timer.Start();
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        Player.Play();
        _timer.Start();
    }

    private void Pause_Click(object sender, RoutedEventArgs e) => Player.Pause();

    private void Timeline_MouseUp(object sender, MouseButtonEventArgs e)
        => Player.Position = TimeSpan.FromSeconds(Timeline.Value);
}
