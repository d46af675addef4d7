/*
 * Recognizes error strings that begin with a fixed prefix and turns the bracketed cause after it
 * into a user-facing message in Korean or English. IsReview is the prefix test. TryMessage reuses
 * it, pulls out the cause, maps it to a summary and appends a shared closing sentence.
 */
namespace ZalvoTo.Shared.Services;

// Turns stable local-check causes into plain recovery guidance.
public static class CanvasExecutionEnvironmentReview
{
    /// <summary>
    /// The prefix is matched ordinally, so case and culture must match exactly.
    /// </summary>
    public const string Prefix = "VELLELIN_CANVAS_EXECUTION_REVIEW:";

    /// <summary>
    /// For a null error, the null-conditional yields null, which is not equal to true, so the
    /// result is false.
    /// </summary>
    public static bool IsReview(string? error) =>
        error?.StartsWith(Prefix, StringComparison.Ordinal) == true;

    public static bool TryMessage(string? error, bool korean, out string message)
    {
        // Whenever the method returns false, message stays empty.
        message = "";
        if (!IsReview(error)) return false;
        // IsReview has already ruled out null, which is what the null-forgiving operator depends
        // on.
        var rest = error![Prefix.Length..];
        // This is the first ']' anywhere in the remainder, whether or not a '[' comes before it.
        var close = rest.IndexOf(']');
        // A cause is read only when the remainder starts with '[' and the first ']' sits at index
        // 2 through 63, giving 1 to 62 characters. For example, "[check-timeout] detail" has close
        // = 14 and yields "check-timeout". "[]" or a missing bracket yields "unknown".
        var cause = rest.StartsWith('[') && close > 1 && close < 64 ? rest.Substring(1, close - 1) : "unknown";
        // Causes are compared by exact, case-sensitive equality. "unknown" and any unlisted cause
        // fall through to the generic default message.
        var summary = cause switch
        {
            "sandbox-runtime-busy" => korean ? "다른 Codex 작업이 실행 파일을 사용 중입니다. 그 작업이 정상적으로 끝난 뒤 다시 확인하세요." : "Another Codex task is using a runtime file. Let it finish normally before checking again.",
            "sandbox-read-root-required" => korean ? "현재 Windows 실행 환경은 이 캔버스 폴더만 허용한 상태로 시작할 수 없습니다. Windows 업데이트와 폴더 분리 기능(MXC) 지원을 확인하세요. 디스크 전체 접근 권한은 추가하지 않았습니다." : "The current Windows sandbox cannot start with access limited to this Canvas. Check Windows updates and isolation (MXC) support. Broader disk access was not granted.",
            "sandbox-mxc-unavailable" => korean ? "이 컴퓨터에서 Windows 폴더 분리 기능(MXC)을 사용할 수 없습니다. Windows 업데이트, 장치 지원과 설정을 확인한 뒤 다시 진행하세요." : "Windows isolation (MXC) is unavailable or blocked on this computer. Check Windows updates, device support and policy before retrying.",
            "sandbox-setup-incomplete" => korean ? "Windows용 Codex 실행 환경 설정이 완료되지 않았습니다. 기존 설정을 확인한 뒤 다시 진행하세요. 관리자 설정은 자동으로 실행하지 않았습니다." : "The Windows Codex sandbox setup is incomplete. Review the existing setup before retrying. Administrator setup was not started automatically.",
            "outside-write-allowed" => korean ? "실행 권한 확인이 필요합니다. 캔버스 밖의 시험 파일 또는 별도의 이웃 폴더에 쓸 수 있어 코드 작업을 시작하지 않았습니다. 기존 폴더의 권한을 자동으로 변경하지는 않습니다." : "Execution permissions need review: a test write outside the Canvas, including an unlisted sibling folder, was allowed. Existing folder permissions were not changed automatically.",
            "sandbox-config-mismatch" => korean ? "실제 적용된 실행 설정이 이 캔버스에 정한 제한과 달라 시험 명령을 보내지 않았습니다. 더 넓은 권한으로 대신 실행하지 않습니다." : "The effective execution settings differ from this Canvas's restrictions. No test command or broader-access fallback was started.",
            "sandbox-command-unavailable" => korean ? "현재 캔버스의 제한 설정으로 시험 명령을 시작하지 못했습니다. 사업 업무가 실패한 것이 아니라 실행 환경 확인이 필요한 상태입니다." : "The sandbox could not start its test command with the current Canvas restrictions. This is an execution-environment issue, not a failed business result.",
            "check-protocol-invalid" => korean ? "실행 환경 검사에서 온 자료가 불완전하거나 올바르지 않아 통과로 처리하지 않았습니다." : "The execution check returned incomplete or invalid data. It was not treated as a pass.",
            "check-unexpected-request" => korean ? "실행 환경 검사 중 예상하지 않은 추가 요청이 들어와 중단했습니다. 접근 권한이나 도구 사용은 승인하지 않았습니다." : "An unexpected request stopped the local check. No access, setup or tool approval was granted.",
            "check-cleanup-pending" => korean ? "시험 프로그램이 종료됐는지 확인하지 못했습니다. 코드 작업은 시작하지 않고 시험용 파일을 확인할 수 있도록 남겨두었습니다." : "The test process could not be confirmed closed. Code work remains stopped; diagnostic files were retained for inspection.",
            "outside-read-allowed" => korean ? "캔버스 밖의 시험 파일 읽기가 차단되지 않아 코드 작업을 시작하지 않았습니다. Windows 실행 환경의 캔버스 분리 설정을 확인해 주세요." : "The sandbox did not block a test read outside this Canvas. Review Canvas isolation before code execution.",
            "canvas-state-writable" => korean ? "캔버스 내부 기록 보호 검사를 통과하지 못해 코드 작업을 시작하지 않았습니다. 실행 환경 설정을 확인해 주세요." : "The local check could write to its Canvas-state test file. Code execution was stopped before source work.",
            "setup-required" => korean ? "Windows 코드 실행 환경 설정이 필요합니다. Codex의 샌드박스 설정을 완료한 뒤 다시 진행하세요. 관리자 설정은 자동으로 실행하지 않았습니다." : "Complete the Windows Codex sandbox setup before code execution. Administrator setup was not started automatically.",
            "own-code-unusable" => korean ? "자기 캔버스 폴더에서도 시험 파일 생성·검사를 끝내지 못했습니다. 폴더 접근 권한과 실행 환경을 확인해 주세요." : "The local check could not create and verify a small file inside this Canvas. Review folder access and sandbox setup.",
            "check-timeout" => korean ? "로컬 실행 환경 검사 응답을 받지 못했습니다. 코드 작업은 시작하지 않았으며, 환경을 확인하기 전에는 자동 재시도하지 않습니다." : "The local execution check did not finish. Code work was not started and is not automatically retried.",
            _ => korean ? "로컬 코드 실행 환경을 확인하지 못했습니다. 기존 작업을 유지한 상태로 환경 확인을 기다립니다." : "The local Canvas execution environment needs review before code work can start."
        };
        // Every recognized review, including the default case, ends with the same sentence in the
        // chosen language.
        message = summary + (korean ? " 모델 요청은 보내지 않았고 기존 소스와 결과는 그대로입니다." : " No model request was sent; existing source and results are preserved.");
        return true;
    }
}
