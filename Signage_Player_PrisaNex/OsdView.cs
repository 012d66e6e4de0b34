/*
 * Shows a small text panel of yellow text on translucent black, collapsed at construction. SetData
 * renders known dictionary entries as one KEY=value line each and replaces the whole text.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Signage_Player_WPF
{
    public class OsdView : UserControl
    {
        private readonly TextBlock _text;

        public OsdView()
        {
            _text = new TextBlock
            {
                Foreground = Brushes.Yellow,
                FontSize = 14,
                Margin = new Thickness(4, 2, 4, 2),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0))
            };
            Content = _text;
            // The view starts collapsed, and SetData never changes Visibility, so filling in text
            // alone shows nothing.
            Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Keys appear in a fixed order, and absent keys are skipped. A key whose value is null
        /// still prints, as "KEY=", because string concatenation treats null as empty.
        /// </summary>
        public void SetData(Dictionary<string, object?> data, VpsClient.KioskSettings settings)
        {
            var t = new System.Text.StringBuilder();
            if (data.TryGetValue("platform", out var p)) t.AppendLine("PLATFORM=" + p);
            if (data.TryGetValue("runtime", out var r))
                t.AppendLine("RUNTIME=" + r);
            else
                t.AppendLine("RUNTIME=.NET " + Environment.Version.ToString(2));
            if (data.TryGetValue("wpf", out var w)) t.AppendLine("WPF=" + w);
            if (data.TryGetValue("wpf_version", out var wv)) t.AppendLine("WPF_VERSION=" + wv);
            if (data.TryGetValue("edge", out var e)) t.AppendLine("EDGE=" + e);
            if (data.TryGetValue("webview2_runtime", out var wv2))
                t.AppendLine("WEBVIEW2=" + wv2);
            if (data.TryGetValue("cpu_count", out var cpu)) t.AppendLine("CPU=" + cpu);
            if (data.TryGetValue("os", out var os)) t.AppendLine("OS=" + os);
            if (data.TryGetValue("os_arch", out var arch)) t.AppendLine("OS_ARCH=" + arch);
            if (data.TryGetValue("app_arch", out var appArch)) t.AppendLine("APP_ARCH=" + appArch);
            if (data.TryGetValue("app_version", out var ver)) t.AppendLine("APP=" + ver);
            if (data.TryGetValue("device_code", out var dev)) t.AppendLine("DEVICE=" + dev);
            // AppendLine leaves a trailing newline after the last line.
            _text.Text = t.ToString();
        }
    }
}
