using System.IO;

namespace EVRARO.Shot;

// 파일 작업이 실패한 까닭을 사용자에게 보일 한 문장으로 바꾼다.
public static class FileErrors
{
	// 메시지만 주고 만든 IOException 의 HResult(COR_E_IO). 이 프로그램이 던지는 것은 메시지가 이미 사용자에게 보일 말이다.
	const int PlainIo = unchecked((int)0x80131620);
	// 윈도우 오류 번호를 담은 HResult: 다른 프로그램이 씀, 디스크가 참, 같은 이름이 있음.
	const int SharingViolation = unchecked((int)0x80070020), LockViolation = unchecked((int)0x80070021);
	const int HandleDiskFull = unchecked((int)0x80070027), DiskFull = unchecked((int)0x80070070);
	const int FileExists = unchecked((int)0x80070050), AlreadyExists = unchecked((int)0x800700B7);

	public static string Describe(Exception ex) => ex switch {
		FileNotFoundException or DirectoryNotFoundException => "파일이나 폴더가 없습니다 · 옮겨졌거나 지워졌습니다",
		PathTooLongException => "경로가 너무 깁니다",
		UnauthorizedAccessException => "권한이 없거나 읽기 전용이라 손댈 수 없습니다",
		ArgumentException or NotSupportedException => "쓸 수 없는 이름이나 경로입니다",
		IOException { HResult: SharingViolation or LockViolation } => "다른 프로그램이 쓰고 있습니다",
		IOException { HResult: HandleDiskFull or DiskFull } => "디스크 공간이 모자랍니다",
		IOException { HResult: FileExists or AlreadyExists } => "같은 이름이 이미 있습니다",
		IOException { HResult: PlainIo } when ex.GetType() == typeof(IOException) => ex.Message,
		_ => "파일을 다루지 못했습니다",
	};
}
