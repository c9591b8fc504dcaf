using System.IO;

namespace EVRARO.Shot;

// 라이브러리가 목록에 올리는 그림과 영상, 그리고 영상을 옮길 때 따라가는 곁 파일.
public static class MediaFolders
{
	// 라이브러리가 그림으로 올리고 캔버스가 그림으로 받는 확장자. Path.GetExtension 처럼 점이 붙어 있다.
	public static readonly string[] ListedImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff"];

	static readonly string[] ListedVideoExtensions = [".mp4", ".m4v", ".mov", ".wmv", ".avi", ".webm"];

	public static bool IsListedVideo(string path) => ListedVideoExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

	// 영상을 옮긴 뒤 부른다. 곁 파일은 영상 곁에서 확장자만 다른 같은 이름의 파일이다(clip.mp4 의 clip.srt,
	// clip.xmp). 목록에 드는 그림과 영상, 보드(.axb)는 제 항목이라 따라가지 않는다. 받는 쪽에 같은 이름이 있거나 옮기지
	// 못한 곁 파일은 그 자리에 두고 기록만 남긴다. moved 를 주면 옮긴 곁 파일을 (원래, 새) 경로로 적는다.
	public static void MoveCompanions(string from, string to, List<(string From, string To)>? moved) {
		var folder = Path.GetDirectoryName(Path.GetFullPath(from));
		var target = Path.GetDirectoryName(Path.GetFullPath(to));
		if (folder is null || target is null || !Directory.Exists(folder)) return;
		var stem = Path.GetFileNameWithoutExtension(from);
		foreach (var file in Directory.EnumerateFiles(folder).ToList()) {
			if (!string.Equals(Path.GetFileNameWithoutExtension(file), stem, StringComparison.OrdinalIgnoreCase)
			    || IsListedVideo(file) || ListedImageExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)
			    || string.Equals(Path.GetExtension(file), ".axb", StringComparison.OrdinalIgnoreCase)) continue;
			var dest = Path.Combine(target, Path.GetFileNameWithoutExtension(to) + Path.GetExtension(file));
			try {
				File.Move(file, dest, false);
				moved?.Add((file, dest));
			} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
				CrashGuard.Note("media-companions", Path.GetFileName(file) + " · " + ex.GetType().Name + " · " + ex.Message);
			}
		}
	}
}
