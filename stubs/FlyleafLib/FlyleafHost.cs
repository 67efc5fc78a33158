// Stand-in for the FlyleafLib package (WPF host control): holds the player, renders nothing.
using System.Windows;
using System.Windows.Controls;
using FlyleafLib.MediaPlayer;

namespace FlyleafLib.Controls.WPF;

public class FlyleafHost : ContentControl, IDisposable
{
    public static readonly DependencyProperty PlayerProperty =
        DependencyProperty.Register(nameof(Player), typeof(Player), typeof(FlyleafHost));

    public static readonly DependencyProperty IsFullScreenProperty =
        DependencyProperty.Register(nameof(IsFullScreen), typeof(bool), typeof(FlyleafHost));

    public Player? Player
    {
        get => (Player?)GetValue(PlayerProperty);
        set => SetValue(PlayerProperty, value);
    }

    public bool IsFullScreen
    {
        get => (bool)GetValue(IsFullScreenProperty);
        set => SetValue(IsFullScreenProperty, value);
    }

    // Lets go of the player, keeping any binding on the property.
    public void Player_Disposed() => SetCurrentValue(PlayerProperty, null);

    public void Dispose() => Player_Disposed();
}
