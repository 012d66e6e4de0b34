/*
 * Declares nothing but an empty nested settings class with no members.
 */
namespace Signage_Player_WPF;

public static class VpsClient
{
    /// <summary>OsdView.SetData が受け取るキオスク設定（中身は読まれない）。</summary>
    public sealed class KioskSettings { }
}
