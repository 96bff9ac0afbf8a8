using System.Collections.Generic;

namespace GalleZo;

/// <summary>
/// Korean UI texts by key; an unknown key is returned as it is.
/// </summary>
public sealed class L
{
    /// <summary>
    /// One shared instance, used as L.i[key]. The table is static, so any other instance would read
    /// the same texts.
    /// </summary>
    public static L i { get; } = new L();

    /// <summary>
    /// Keys use the dictionary's default comparison, which is ordinal and case-sensitive, so
    /// "button_ok" does not find "Button_Ok". The initializer calls Add for every pair, so a
    /// repeated key throws while the type initializes, and after that L cannot be used at all.
    /// Texts with {0}, {1} and so on are format strings that the caller fills. N0 groups digits and
    /// drops decimals, so 12345 shows as "12,345" in an en-US or ko-KR culture. A "\r\n\r\n" pair
    /// starts a new paragraph in the message box.
    /// </summary>
    private static readonly Dictionary<string, string> table = new Dictionary<string, string>
    {
        { "TextBlock_MultipleValue", "(여러 값)" },
        { "Unlimited", "무제한" },
        { "Button_Ok", "확인" },
        { "Button_Register", "등록" },
        { "Button_Edit", "수정" },
        { "MessageBoxTitle_Ok", "알림" },
        { "MessageBoxTitle_Warning", "경고" },

        { "Label_Process", "프로세스" },
        { "Label_SpeedLimit", "속도 제한" },
        { "Label_SpeedUpload", "업로드" },
        { "Label_SpeedDownload", "다운로드" },
        { "ToolTip_NameFormat", "실행 파일 이름 (경로 제외, 예: game.exe)" },
        { "MessageBoxMessage_Requesting", "현재 {0} 요청중입니다." },
        { "MessageBoxTitle_Requesting", "{0} 요청중" },
        { "MessageBoxMessage_ProcessNameError", "프로세스 이름을 입력하세요. 파일 이름으로 사용할 수 없는 기호는 넣을 수 없습니다." },
        { "MessageBoxTitle_ProcessNameError", "프로세스 이름 확인" },
        { "MessageBoxMessage_UploadError", "업로드 속도 제한은 0 이상이어야 합니다." },
        { "MessageBoxTitle_UploadError", "업로드 속도 제한 확인" },
        { "MessageBoxMessage_DownloadError", "다운로드 속도 제한은 0 이상이어야 합니다." },
        { "MessageBoxTitle_DownloadError", "다운로드 속도 제한 확인" },

        { "GridViewColumn_ServerName", "서버 이름" },
        { "GridViewColumn_DiskName", "디스크 이름" },
        { "TextBlock_AutoRunCommand2", "자동 실행 명령 ({0:N0} / {1:N0})" },
        { "MessageBoxMessage_SubnetMaskError", "서브넷 마스크 입력이 잘못되었습니다." },
        { "MessageBoxTitle_SubnetMaskError", "서브넷 마스크 입력 확인" },
        { "MessageBoxMessage_GatewayError", "게이트웨이 입력이 잘못되었습니다." },
        { "MessageBoxTitle_GatewayError", "게이트웨이 입력 확인" },
        { "MessageBoxMessage_Dns1Error", "DNS 1 입력이 잘못되었습니다." },
        { "MessageBoxTitle_Dns1Error", "DNS 1 입력 확인" },
        { "MessageBoxMessage_Dns2Error", "DNS 2 입력이 잘못되었습니다." },
        { "MessageBoxTitle_Dns2Error", "DNS 2 입력 확인" },
        { "MessageBoxMessage_PersonalDiskSizeError", "개별 디스크 크기는 0보다 커야 합니다." },
        { "MessageBoxTitle_PersonalDiskSizeError", "개별 디스크 크기 확인" },
        { "MessageBoxMessage_ServerSelectionError", "'{0}' 디스크의 서버 그룹({1})에 속한 주 서버를 하나 이상 선택하세요." },
        { "MessageBoxTitle_ServerSelectionError", "주 서버 선택 확인" },
        { "MessageBoxMessage_ServerFileSelectWarning", "서버에 있는 파일의 경로가 그대로 입력되므로, 클라이언트에서도 같은 경로로 그 파일을 찾을 수 있어야 합니다." },

        { "MessageBoxMessage_PxeType", "클라이언트가 네트워크 부팅할 때 사용할 PXE 방식을 선택합니다." },
        { "MessageBoxMessage_BootOrder", "클라이언트의 부팅 순서를 변경할지 여부이며, 변경하지 않으면 부팅 선택은 적용되지 않습니다." },
        { "MessageBoxMessage_BootSelection", "부팅 순서를 변경할 때 클라이언트가 네트워크와 로컬 디스크 중 어느 쪽으로 먼저 부팅할지 선택합니다." },
        { "MessageBoxMessage_SecureBoot", "클라이언트를 보안 부팅(Secure Boot)이 켜진 상태로 부팅할지 여부입니다." },
        { "MessageBoxMessage_SsdVhdTransfer", "서버가 클라이언트의 SSD에 VHD 파일을 전송할 때 사용할 방식을 선택합니다." },
        { "MessageBoxMessage_PersonalEnabled", "클라이언트가 개별 디스크 공간을 사용할 수 있게 할지, 그리고 그 크기를 직접 지정할지 선택합니다." },
        { "MessageBoxMessage_PersonalDiskSize", "클라이언트에게 줄 개별 디스크의 크기를 GB 단위로 입력합니다." },
        { "MessageBoxMessage_ClientDisable", "클라이언트를 사용할지 여부이며, 사용 안 함을 선택해 놓으면 서버가 이 클라이언트에게 어떠한 응답도 하지 않게 됩니다." },
        { "MessageBoxMessage_AutoWol", "꺼져 있는 클라이언트를 Wake-on-LAN으로 자동으로 켤지 여부입니다." },
        { "MessageBoxMessage_PowerSavingMode", "클라이언트가 부팅 후 절전 모드로 들어가게 할지 여부이며, 켜져 있으면 해당 클라이언트의 라이트백은 자동으로 삭제되지 않습니다." },
        { "MessageBoxMessage_DriverIntelPep", "클라이언트에서 인텔 PEP(Power Engine Plug-in) 드라이버를 사용할지 여부입니다." },
        { "MessageBoxMessage_PrimaryServer", "클라이언트가 우선 사용할 서버를 선택하며, 선택한 디스크마다 그 디스크의 서버 그룹에 속한 서버가 하나 이상 선택되어야 합니다." },
        { "MessageBoxMessage_VanguardDriverPath", "클라이언트에서 사용할 뱅가드 드라이버(vgk.sys) 파일의 경로입니다." },
        { "MessageBoxMessage_UseMonitorOutputOrder", "모니터 1과 모니터 2 설정을 그래픽 카드의 출력 포트 순서대로 적용할지 여부입니다." },
        { "MessageBoxMessage_SpeakerVolume", "클라이언트가 부팅될 때 맞출 스피커(출력 장치) 볼륨입니다." },
        { "MessageBoxMessage_MicVolume", "클라이언트가 부팅될 때 맞출 마이크(입력 장치) 볼륨입니다." },
        { "MessageBoxMessage_Sunshine", "클라이언트에서 썬샤인을 실행하여 문라이트의 접속을 받을 수 있게 할지 여부입니다." },
        { "MessageBoxMessage_Moonlight", "클라이언트에서 문라이트를 실행하여 썬샤인이 실행 중인 PC에 접속할 수 있게 할지 여부입니다." },
        { "MessageBoxMessage_MoonlightNoAddress", "이 클라이언트의 IP 주소가 없습니다." },
        { "MessageBoxMessage_MoonlightFailed", "문라이트 접속에 실패했습니다.\r\n\r\n{0}" },

        { "ComboBoxItem_Noname", "이름 없음" },
        { "DriveCleanupStatus_Game", "게임" },
        { "DriveCleanupStatus_System", "시스템" },
        { "DriveCleanupStatus_ReparsePoint", "연결 지점" },
        { "DriveCleanupStatus_Inaccessible", "접근 불가" },
        { "TextBlock_DriveCleanupReady", "준비됨" },
        { "TextBlock_DriveCleanupStarting", "검사를 시작하는 중..." },
        { "TextBlock_DriveCleanupStopping", "중지하는 중..." },
        { "TextBlock_DriveCleanupScanning", "검사 중: 폴더 {0:N0}개, 파일 {1:N0}개, {2} - {3}" },
        { "TextBlock_DriveCleanupCompleted", "검사 완료: 항목 {0:N0}개, 파일 {1:N0}개, {2}" },
        { "TextBlock_DriveCleanupCanceled", "검사가 취소되었습니다." },
        { "TextBlock_DriveCleanupDeleting", "삭제 중 ({0:N0} / {1:N0}): {2}" },
        { "TextBlock_DriveCleanupDeleteCompleted", "삭제 완료: 성공 {0:N0}개, 실패 {1:N0}개" },
        { "TextBlock_DriveCleanupCanceledRescan", "삭제가 취소되었습니다. 다시 검사하세요." },
        { "TextBlock_DriveCleanupFailed", "실패: {0}" },

        { "MessageBoxMessage_CopyPatchPathsSingleServer", "경로 복사는 서버 하나에서만 할 수 있습니다." },
        { "MessageBoxMessage_CopyPatchPathsSelectGames", "경로를 복사할 게임을 선택하세요." },
        { "MessageBoxMessage_CopyPatchPathsNotFound", "선택한 게임에 복사할 경로가 없습니다." },
        { "MessageBoxMessage_CopyPatchPathsCompleted", "게임 {0:N0}개의 경로 {1:N0}개를 복사했습니다." },
        { "MessageBoxMessage_PastePatchPathsSingleServer", "경로 붙여넣기는 서버 하나에서만 할 수 있습니다." },
        { "MessageBoxMessage_PastePatchPathsEmpty", "복사한 경로가 없습니다." },
        { "MessageBoxMessage_PastePatchPathsNotFound", "이 서버에는 복사한 경로를 붙여넣을 수 있는 게임이 없습니다." },
        { "MessageBoxMessage_PastePatchPathsConfirm", "게임 {0:N0}개의 경로 {1:N0}개를 붙여넣습니다. 이 중 {2:N0}개는 기존 경로와 다릅니다." },
        { "MessageBoxMessage_GamePatchConfirm1", "선택한 게임들을 진행하시겠습니까?" },
        { "MessageBoxMessage_GamePatchConfirm2", "선택한 게임을 진행하시겠습니까? 필요하면 원본 경로를 변경할 수 있습니다." },
        { "Window_GameRefresh1", "게임 검사" },
        { "Window_GameRefresh2", "게임 정밀 검사" },
        { "Window_GameDownload", "게임 다운로드" },
        { "MessageBoxMessage_GameDownloadDependencies", "다음 게임에 필요한 게임이 설치되어 있지 않은 서버가 있습니다.\r\n\r\n{0}\r\n\r\n그래도 다운로드하시겠습니까?" },

        { "Window_RustDeskDownload", "RustDesk 다운로드" },
        { "TextBlock_RustDeskWaiting", "대기 중..." },
        { "TextBlock_RustDeskChecking", "최신 버전 확인 중..." },
        { "TextBlock_RustDeskVerifying", "파일 확인 중..." },
        { "TextBlock_RustDeskDownloading", "다운로드 중..." },
        { "TextBlock_RustDeskCanceling", "취소 중..." },
        { "MessageBoxMessage_RustDeskNoStableAsset", "사용할 수 있는 RustDesk 안정 버전을 찾을 수 없습니다." },
        { "MessageBoxMessage_RustDeskInvalidDownload", "다운로드한 RustDesk 파일이 올바르지 않습니다." },
        { "MessageBoxMessage_RustDeskDownloadFailed", "RustDesk 다운로드에 실패했습니다.\r\n\r\n{0}" },
        { "MessageBoxMessage_RustDeskStartFailed", "RustDesk를 실행할 수 없습니다." },
        { "MessageBoxMessage_RustDeskCredentialsMissing", "이 클라이언트의 RustDesk 접속 정보(ID, 비밀번호)가 없습니다." },
        { "MessageBoxMessage_RustDeskConnectFailed", "RustDesk 접속에 실패했습니다.\r\n\r\n{0}" },
        { "MessageBoxMessage_RustDeskConnectionInfo", "ID: {0}\r\n비밀번호: {1}" },
        { "MessageBoxTitle_RustDeskConnectionInfo", "RustDesk 접속 정보" },
    };

    /// <summary>
    /// A missing key comes back unchanged, so a lost text shows its key in the UI instead of
    /// throwing. A null key returns null.
    /// </summary>
    public string this[string key]
    {
        get
        {
            // TryGetValue throws ArgumentNullException on a null key, so null is tested before the
            // lookup.
            return key != null && table.TryGetValue(key, out var text) ? text : key;
        }
    }
}
