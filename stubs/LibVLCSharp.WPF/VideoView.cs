// 代替品（stand-in）: LibVLCSharp.WPF の VideoView。LibVLCSharp.WPF パッケージはここで入手できないため、
// プレイヤーが使う分だけ（MediaPlayer を持つ WPF コントロール）をプレイヤーへ直接コンパイルする。
// 映像は描画しない。本物は libvlc の映像を自前の子ウィンドウへ出す。
using System.Windows.Controls;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public LibVLCSharp.Shared.MediaPlayer? MediaPlayer { get; set; }
}
