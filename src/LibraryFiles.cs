using System.IO;

namespace EVRARO.Shot;

// 라이브러리에서 파일·폴더 이름을 바꾸고 옮기고 복사한다. 디스크는 이름의 진실이다.
public static class LibraryFiles
{
	// 새 폴더에 붙는 기본 이름.
	public const string NewFolderName = "새 폴더";

	static readonly HashSet<string> Reserved = new(
		new[] { "CON", "PRN", "AUX", "NUL" }.Concat(
			Enumerable.Range(1, 9).SelectMany(i => new[] { "COM" + i, "LPT" + i })),
		StringComparer.OrdinalIgnoreCase);

	// 다른 드라이브로 옮기는 동안 원본 하나를 복사하기 직전에 한 번 부른다. 시험은 이 틈에 실패를 넣는다.
	internal static Action<string> BeforeAcrossCopy;

	// 쓸 수 있는 이름인지 본다. 앞뒤 공백은 떼고, 윈도우가 막는 글자와 예약 이름은 거절한다.
	public static string CheckName(string name) {
		var trimmed = (name ?? "").Trim();
		if (trimmed.Length == 0 || trimmed is "." or ".."
		    || trimmed.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0
		    || trimmed.EndsWith('.') || trimmed.EndsWith(' ') || trimmed.Any(char.IsControl))
			throw new ArgumentException("쓸 수 없는 이름입니다 · " + (trimmed.Length == 0 ? "(빈 이름)" : trimmed));
		// Reserved names are matched on the part before the first dot, so "con.txt" and "NUL .png"
		// are refused too.
		if (Reserved.Contains(trimmed.Split('.')[0].TrimEnd()))
			throw new ArgumentException("윈도우가 쓰는 이름이라 쓸 수 없습니다 · " + trimmed);
		return trimmed;
	}

	// path가 folder 자신이거나 그 안에 있으면 참이다.
	public static bool Inside(string folder, string path) {
		var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
		var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
		if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
		// The separator check stops a sibling sharing a prefix from counting as inside: with root
		// C:\a, C:\ab is false and C:\a\b is true.
		return full.Length == root.Length || Path.EndsInDirectorySeparator(root) || full[root.Length] is '/' or '\\';
	}

	// 새 폴더를 만들어 실제 경로를 돌려준다. 새 폴더 2처럼 비켜 간다. 이름은 검사한다.
	public static string MakeFolder(string parent, string name = NewFolderName) {
		var safe = CheckName(name);
		var path = Path.Combine(parent, safe);
		// Name search starts at 2, so collisions give "새 폴더 2", "새 폴더 3"; the check covers files
		// too, since a file blocks a folder of that name.
		for (var n = 2; Directory.Exists(path) || File.Exists(path); ++n) path = Path.Combine(parent, safe + " " + n);
		Directory.CreateDirectory(path);
		return path;
	}

	// 이름을 바꿔 옮긴다. 돌아온 경로는 실제로 자리잡은 곳이다. 파일은 확장자가 다르면 원래 확장자를
	// 붙인다. 대소문자만 다른 이름도 바꿀 수 있다.
	public static string Rename(string path, string name) {
		var safe = CheckName(name);
		var full = Path.GetFullPath(path);
		var folder = Directory.Exists(full);
		if (!folder && !File.Exists(full)) throw new FileNotFoundException("없는 파일입니다 · " + Path.GetFileName(full));
		// Files keep their own extension: renaming "a.png" to "b" gives "b.png", and "b.jpg" gives
		// "b.jpg.png".
		if (!folder && !string.Equals(Path.GetExtension(safe), Path.GetExtension(full), StringComparison.OrdinalIgnoreCase))
			safe += Path.GetExtension(full);
		var to = Path.Combine(Path.GetDirectoryName(full) ?? "", safe);
		// An exact match means nothing changes, so return before any existence check; otherwise
		// the target would be found to exist and rejected as a duplicate.
		if (string.Equals(to, full, StringComparison.Ordinal)) return full;
		// A case-only change resolves to the same entry on a case-insensitive disk, so it must
		// skip the exists check and take the temporary-name route for folders.
		var caseOnly = string.Equals(to, full, StringComparison.OrdinalIgnoreCase);
		if (!caseOnly && (Directory.Exists(to) || File.Exists(to))) throw new IOException("같은 이름이 이미 있습니다 · " + safe);
		Move(full, to, folder, caseOnly);
		return to;
	}

	// 여러 개를 폴더 안으로 옮긴다. 끌어다 놓기의 본체다. 한 항목의 실패는 그 항목의 결과로만 남기고
	// 다음 항목을 잇는다. 취소되면 거기서 멈춘다.
	public static List<Outcome> MoveInto(IEnumerable<string> paths, string folder, bool keepBoth = false, IProgress<int> progress = null, CancellationToken token = default) {
		folder = Path.GetFullPath(folder);
		// Paths are made full and deduplicated ignoring case so one item named two ways is moved
		// only once.
		var items = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		var moved = items.Where(Directory.Exists).ToList();
		var done = new List<Outcome>();
		foreach (var from in items) {
			if (token.IsCancellationRequested) break;
			progress?.Report(done.Count);
			// 이미 끌어낸 폴더 안에 든 것은 폴더 하나로 따라간다. 밖에서도 안 옮기고 결과에서도 뺀다.
			if (moved.Any(f => !string.Equals(f, from, StringComparison.OrdinalIgnoreCase) && Inside(f, from))) continue;
			// An item already directly in the target folder is skipped with no result, since
			// moving it would only hit its own name.
			if (string.Equals(Path.GetDirectoryName(from), folder, StringComparison.OrdinalIgnoreCase)) continue;
			var isFolder = Directory.Exists(from);
			// Moving a folder into itself or a descendant can never succeed, so it becomes a
			// failed result before any disk work.
			if (isFolder && Inside(from, folder)) {
				done.Add(new Outcome(from, null, "폴더를 자기 안으로 옮길 수는 없습니다"));
				continue;
			}
			var to = Path.Combine(folder, Path.GetFileName(from));
			// With keepBoth a free name is chosen; without it the exists check in the try turns a
			// collision into a per-item failure.
			if (keepBoth) to = Unique(folder, from, isFolder);
			try {
				if (Directory.Exists(to) || File.Exists(to)) throw new IOException("같은 이름이 이미 있습니다 · " + Path.GetFileName(to));
				Move(from, to, isFolder, false, token);
				done.Add(new Outcome(from, to, null));
			} catch (OperationCanceledException) {
				break;
			} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
				done.Add(new Outcome(from, null, Failure(from, ex)));
			}
		}
		return done;
	}

	// 여러 개를 폴더 안으로 복사한다. 옮기기와 달리 있던 것을 비우지 않고, 원본 하나가 실패해도 나머지는 이어 간다.
	public static List<Outcome> CopyInto(IEnumerable<string> paths, string folder, IProgress<int> progress = null, CancellationToken token = default) {
		var done = new List<Outcome>();
		foreach (var source in paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)) {
			if (token.IsCancellationRequested) break;
			progress?.Report(done.Count);
			try {
				if (Directory.Exists(source)) {
					if (Inside(source, folder)) throw new IOException("폴더를 자기 안으로 복사할 수는 없습니다");
					var stem = Path.GetFileName(Path.TrimEndingDirectorySeparator(source));
					var dest = Path.Combine(folder, stem);
					// Folder copies never merge into an existing folder; a numbered name such as
					// "shots (2)" is picked instead.
					for (var n = 2; File.Exists(dest) || Directory.Exists(dest); ++n) dest = Path.Combine(folder, stem + " (" + n + ")");
					// 트리 복사가 취소되면 복사한 만큼만 그대로 두고 결과에 넣은 뒤 멈춘다.
					try { CopyFolder(source, dest, token); }
					catch (OperationCanceledException) {
						done.Add(new Outcome(source, dest, null));
						break;
					}
					done.Add(new Outcome(source, dest, null));
				} else if (File.Exists(source)) {
					// 복사는 원본을 건드리지 않는다. 있는 것을 지우지 않고 번호를 붙여 곁에 둔다.
					var stem = Path.GetFileNameWithoutExtension(source);
					var ext = Path.GetExtension(source);
					var dest = Path.Combine(folder, stem + ext);
					for (var n = 2; File.Exists(dest) || Directory.Exists(dest); ++n) dest = Path.Combine(folder, stem + " (" + n + ")" + ext);
					File.Copy(source, dest, false);
					done.Add(new Outcome(source, dest, null));
				} else throw new IOException("없는 파일입니다");
			} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
				done.Add(new Outcome(source, null, Failure(source, ex)));
			}
		}
		return done;
	}

	// 한 항목의 실패를 기록에 남기고, 사용자에게 보일 설명을 돌려준다.
	static string Failure(string from, Exception ex) {
		CrashGuard.Note("library-files", Path.GetFileName(Path.TrimEndingDirectorySeparator(from)) + " · " + ex.GetType().Name + " · " + ex.Message);
		return FileErrors.Describe(ex);
	}

	// 이름이 겹치면 비켜 간다. 파일은 확장자 앞에 " (n)"을 붙인다.
	internal static string Unique(string folder, string from, bool isFolder) {
		var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(from));
		var stem = isFolder ? name : Path.GetFileNameWithoutExtension(name);
		var ext = isFolder ? "" : Path.GetExtension(name);
		var to = Path.Combine(folder, name);
		for (var n = 2; File.Exists(to) || Directory.Exists(to); ++n) to = Path.Combine(folder, stem + " (" + n + ")" + ext);
		return to;
	}

	// 위치까지 고르는 옮기기다. 받을 부모 폴더가 없으면 만든다.
	public static void MoveTo(string from, string to) {
		var src = Path.GetFullPath(from);
		var dst = Path.GetFullPath(to);
		var isFolder = Directory.Exists(src);
		if (!isFolder && !File.Exists(src)) throw new FileNotFoundException("없는 파일입니다 · " + Path.GetFileName(src));
		var caseOnly = string.Equals(src, dst, StringComparison.OrdinalIgnoreCase);
		if (!caseOnly && (Directory.Exists(dst) || File.Exists(dst))) throw new IOException("같은 이름이 이미 있습니다 · " + Path.GetFileName(dst));
		var parent = Path.GetDirectoryName(dst);
		if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
		Move(src, dst, isFolder, caseOnly, default);
	}

	// 폴더는 드라이브가 갈리면 Directory.Move로 옮길 수 없다. 갈리면 복사하고 지운다.
	static bool SameRoot(string a, string b) => string.Equals(Path.GetPathRoot(Path.GetFullPath(a)), Path.GetPathRoot(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

	// 파일은 옮긴 뒤 목록에 든 영상이면 곁 파일도 함께 옮긴다. 대소문자만 다른 폴더 이름은 임시 이름을
	// 거쳐 바꾸고, 다른 드라이브의 폴더는 복사한 뒤 원본을 지운다.
	static void Move(string from, string to, bool isFolder, bool caseOnly, CancellationToken token = default) {
		if (!isFolder) {
			// Companion files move only after the video itself has moved, so a failed video move
			// leaves them untouched.
			File.Move(from, to, false);
			if (MediaFolders.IsListedVideo(from)) MediaFolders.MoveCompanions(from, to, null);
		} else if (caseOnly) {
			// Directory.Move refuses a case-only rename of a folder, so it goes through a short
			// random name first; if the second step fails, the folder is moved back under its old
			// name before rethrowing.
			var temp = from + ".axe-" + Guid.NewGuid().ToString("N")[..8];
			Directory.Move(from, temp);
			try { Directory.Move(temp, to); } catch { Directory.Move(temp, from); throw; }
		} else if (SameRoot(from, to)) Directory.Move(from, to);
		else MoveAcross(from, to, token);
	}

	public readonly record struct Outcome(string From, string To, string Error);

	// 복사가 다 끝나기 전에 실패하거나 취소되면 받은 쪽에 만든 것을 지우고 원본은 그대로 둔다.
	// 다 복사한 뒤 지우지 못한 원본이 있으면 기록에 남긴다.
	static void MoveAcross(string from, string to, CancellationToken token) {
		var copied = new List<string>();
		var made = new List<string>();
		// If anything fails before the whole tree is copied, only the files made here are deleted,
		// and the source stays whole; the exception still reaches the caller.
		try { CopyTree(from, to, copied, made, token); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException) {
			foreach (var file in made) TryDelete(file);
			RemoveEmptyFolders(to);
			throw;
		}
		// Originals are deleted only after every copy succeeded, so a failure never leaves an item
		// missing from both sides; undeletable originals are counted and logged, not thrown.
		var undeleted = copied.Count(file => !TryDelete(file));
		RemoveEmptyFolders(from);
		if (undeleted > 0) CrashGuard.Note("library-move-across", from + " → " + to + " · 다 옮겼지만 원본 " + undeleted + "개를 지우지 못해 남김");
	}

	// 폴더 트리를 복사하며 복사한 원본과 만든 파일을 적어 둔다.
	static void CopyTree(string from, string to, List<string> copied, List<string> made, CancellationToken token) {
		Directory.CreateDirectory(to);
		foreach (var file in Directory.EnumerateFiles(from)) {
			token.ThrowIfCancellationRequested();
			var dest = Path.Combine(to, Path.GetFileName(file));
			BeforeAcrossCopy?.Invoke(file);
			File.Copy(file, dest, false);
			// made and copied are added in step after File.Copy returns, so a failed copy is never
			// listed for cleanup or deletion.
			made.Add(dest);
			copied.Add(file);
		}
		foreach (var child in Directory.EnumerateDirectories(from))
			CopyTree(child, Path.Combine(to, Path.GetFileName(child)), copied, made, token);
	}

	// 읽기 전용 따위 속성을 풀고 지운다. 못 지우면 거짓을 돌려준다.
	static bool TryDelete(string file) {
		try {
			// Attributes are cleared first because File.Delete refuses read-only files.
			File.SetAttributes(file, FileAttributes.Normal);
			File.Delete(file);
			return true;
		} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
			return false;
		}
	}

	// 파일은 따로 지우니 여기 남은 것은 빈 폴더뿐이다. 비어 있는 것만 지운다.
	static void RemoveEmptyFolders(string dir) {
		if (!Directory.Exists(dir)) return;
		// Children are emptied first so a parent can become empty and be removed in the same pass;
		// folders with leftover files stay.
		foreach (var child in Directory.EnumerateDirectories(dir).ToList()) RemoveEmptyFolders(child);
		try { if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
	}

	// 폴더 트리를 통째로 복사한다. 있는 파일은 덮어쓰지 않는다.
	static void CopyFolder(string from, string to, CancellationToken token = default) {
		Directory.CreateDirectory(to);
		foreach (var file in Directory.EnumerateFiles(from)) {
			token.ThrowIfCancellationRequested();
			File.Copy(file, Path.Combine(to, Path.GetFileName(file)), false);
		}
		foreach (var child in Directory.EnumerateDirectories(from))
			CopyFolder(child, Path.Combine(to, Path.GetFileName(child)), token);
	}

	// 붙여 넣은 그림의 png 바이트를 시각과 번호가 붙은 새 파일로 쓴다. 이미 있는 이름은 건너뛴다.
	public static string WritePasted(byte[] png, string folder, DateTime now) {
		Directory.CreateDirectory(folder);
		var stem = "paste_img_" + now.ToString("yyyyMMdd_HHmmss");
		for (var n = 1; ; ++n) {
			// Numbers start at 0001 within the same second, for example
			// paste_img_20240101_120000_0002.png as the second paste.
			var path = Path.Combine(folder, stem + "_" + n.ToString("0000") + ".png");
			if (File.Exists(path)) continue;
			FileStream fs = null;
			try {
				// CreateNew fails if the file appeared after the exists check, so an existing file
				// is never overwritten.
				using (fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write)) {
					fs.Write(png);
				}
				return path;
			} catch (IOException) when (fs == null && File.Exists(path)) {  // 그 사이에 다른 곳이 채갔으면 다음 번호로
				continue;
			} catch when (fs != null) {  // 쓰다 실패한 것(디스크가 참)은 이름 충돌이 아니다: 반쯤 쓴 파일을 지우고 알린다
				File.Delete(path);
				throw;
			}
		}
	}
}
