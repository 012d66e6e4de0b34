/*
 * A borderless, transparent, always-on-top window that shows wrapped bold green text on a
 * translucent black rounded panel and never takes focus or mouse input. SetText swaps the text and
 * PositionTo moves the window near the lower-left corner of another window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Signage_Player_WPF
{
    public sealed class StatusOverlayWindow : Window
    {
        private readonly TextBlock _text;

        public StatusOverlayWindow()
        {
            Width = 900;
            Height = 180;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Focusable = false;
            // With hit testing, focus and activation all off, the overlay never takes clicks or
            // keyboard focus from the window beneath it.
            IsHitTestVisible = false;
            Topmost = true;
            AllowsTransparency = true;
            Background = Brushes.Transparent;

            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xB4, 0x00, 0x00, 0x00)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0xB4, 0x00, 0xFF, 0x00)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12)
            };

            _text = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xFF, 0x00)),
                FontFamily = new FontFamily("Meiryo UI"),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap
            };

            border.Child = _text;
            Content = border;
        }

        public void SetText(string text)
        {
            // A null text shows as an empty panel rather than failing.
            _text.Text = text ?? "";
        }

        public void PositionTo(Window owner)
        {
            if (owner == null) return;
            try
            {
                Left = owner.Left + 20;
                // The window stays 40 above the owner's bottom edge but never less than 20 below
                // its top: a 1080-high owner gives an offset of 1080 - 180 - 40 = 860, while a
                // 200-high owner gives -20, which is raised to 20.
                Top = owner.Top + Math.Max(20, owner.Height - Height - 40);
            }
            catch { }
        }
    }
}
