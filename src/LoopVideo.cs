
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace EVRARO.Shot;

/// <summary>
/// 소리 없는 반복 재생 — 보드에 올린 동영상. 첫 프레임이 열리기 전과 열지 못한 때는 보이지 않는다.
/// </summary>
public sealed class LoopVideo : MediaElement
{
    /// <summary>
    /// Setting PlayPath switches the video immediately through the change callback.
    /// </summary>
    public static readonly DependencyProperty PlayPathProperty =
        DependencyProperty.Register(nameof(PlayPath), typeof(string), typeof(LoopVideo),
            new PropertyMetadata(null, (d, e) => ((LoopVideo)d).Switch(e.NewValue as string)));

    /// <summary>재생할 동영상 파일. null이면 멈추고 비운다.</summary>
    public string? PlayPath { get => (string?)GetValue(PlayPathProperty); set => SetValue(PlayPathProperty, value); }

    public LoopVideo()
    {
        LoadedBehavior = MediaState.Manual;      // Play·Stop은 코드에서 부른다
        // When the control unloads, the media is closed and its file handle released.
        UnloadedBehavior = MediaState.Close;
        // Muted and zero volume together keep the video silent.
        IsMuted = true;
        Volume = 0;
        ScrubbingEnabled = false;
        Stretch = Stretch.UniformToFill;
        IsHitTestVisible = false;                // 영상이 보드의 마우스 입력을 먹지 않는다
        Opacity = 0;                            // 첫 프레임 전에는 보이지 않는다
        MediaOpened += (_, _) => Opacity = 1;   // 열리면 보인다
        MediaEnded += (_, _) =>                  // 끝나면 처음부터 다시
        {
            // Rewinding before Play makes the video loop, since MediaElement has no built-in
            // repeat.
            Position = TimeSpan.Zero;
            Play();
        };
        MediaFailed += (_, _) => Opacity = 0;  // 못 여는 파일 — 빈 칸으로 둔다
    }

    void Switch(string? path)
    {
        if (path is null)
        {
            // A null path stops and closes the media, then clears Source so no old frame stays on
            // screen.
            Stop();
            Close();
            Source = null;
            Opacity = 0;
            return;
        }
        // Opacity is reset first so the old video's last frame does not show until the new file
        // opens.
        Opacity = 0;
        // new Uri needs an absolute path; a relative one throws.
        Source = new Uri(path);
        Play();
    }
}
