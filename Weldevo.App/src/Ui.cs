/*
 * Picks one of five interface languages from a setting or the system culture, then serves every
 * notice, menu label, overlay line and status word in that language. Most strings go through T,
 * which chooses among five inline variants by Current and runs Korean through KeepWords so lines
 * don't break inside words; keyed strings come from Text, which reads five-entry arrays indexed by
 * the enum value. For turns a DictationError into a Notice by composing titles with shared
 * fragments such as RawKept and Reason, then lets Signed adjust the sign. Use must run before
 * strings are read, because every getter reads Current at call time, and RedoKey, set from
 * outside, changes the wording of redo hints. Also formats release dates, sizes, speeds and
 * durations, and returns demo sentences.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Weldevo.Core.Pipeline;
using Weldevo.Core.Text;

namespace Weldevo.App;

/// <summary>面向用户的全部文案，按当前界面语言挑选。</summary>
public static class Ui
{
    /// <summary>界面语言。</summary>
    public enum Lang { ZhHans, ZhHant, Ja, En, Ko }

    /// <summary>
    /// Simplified Chinese until Use runs; the getters below are computed on each read, so after a
    /// later Use every newly read string follows it, while strings already shown keep their old
    /// language.
    /// </summary>
    public static Lang Current { get; private set; } = Lang.ZhHans;

    /// <summary>按设置值选择界面语言；没有设置时看系统界面语言。不认识的值按前缀归到繁体、简体、
    /// 日语或韩语，其余一律英语。</summary>
    public static void Use(string setting)
    {
        // A null setting means follow the system, so the OS display language decides; for example
        // a system culture of ja-JP ends up as Ja.
        var tag = setting ?? System.Globalization.CultureInfo.CurrentUICulture.Name;
        // Exact tags win first; otherwise the traditional-Chinese checks must come before the bare
        // "zh" prefix, or zh-TW would fall into simplified. Examples: "zh-Hant-TW" contains Hant
        // and gives ZhHant, "zh-CN" gives ZhHans, "ko-KR" gives Ko, "fr-FR" falls through to En.
        Current = tag switch
        {
            "zh-Hans" => Lang.ZhHans,
            "zh-Hant" => Lang.ZhHant,
            "ja" => Lang.Ja,
            "en" => Lang.En,
            "ko" => Lang.Ko,
            _ => tag.StartsWith("zh-TW", System.StringComparison.OrdinalIgnoreCase)
                || tag.StartsWith("zh-HK", System.StringComparison.OrdinalIgnoreCase)
                || tag.StartsWith("zh-MO", System.StringComparison.OrdinalIgnoreCase)
                || tag.Contains("Hant", System.StringComparison.OrdinalIgnoreCase)
                    ? Lang.ZhHant
                    : tag.StartsWith("zh", System.StringComparison.OrdinalIgnoreCase) ? Lang.ZhHans
                    : tag.StartsWith("ja", System.StringComparison.OrdinalIgnoreCase) ? Lang.Ja
                    : tag.StartsWith("ko", System.StringComparison.OrdinalIgnoreCase) ? Lang.Ko
                    : Lang.En,
        };
        // Fonts depend on the language, so they are refreshed on every change; switching away from
        // Korean puts the Segoe-based stacks back.
        UseFonts();
    }

    /// <summary>界面字体。韩语界面用内置的 Pretendard；其余用 Segoe UI Variable，退到 Segoe UI
    /// 和中日文字体。</summary>
    private static void UseFonts()
    {
        // With no running application, or when called off the UI thread, the method returns
        // without touching resources, so the previous fonts stay in effect.
        var app = System.Windows.Application.Current;
        if (app == null || !app.Dispatcher.CheckAccess())
            return;

        if (Current == Lang.Ko)
        {
            // The pack base lets the "./Fonts/#…" family name resolve to a font file shipped
            // inside the application; the names after the commas are system fallbacks tried in
            // order.
            var fontBase = new System.Uri("pack://application:,,,/");
            // Both resource keys get the same family, and the early return below keeps the general
            // stacks from overwriting them.
            app.Resources["UiFont"] = new System.Windows.Media.FontFamily(
                fontBase, "./Fonts/#Pretendard, Segoe UI, Malgun Gothic");
            app.Resources["UiDisplayFont"] = new System.Windows.Media.FontFamily(
                fontBase, "./Fonts/#Pretendard, Segoe UI, Malgun Gothic");
            return;
        }

        // The Text and Display variants of Segoe UI Variable serve body and heading resources;
        // characters they lack fall through to Segoe UI and then the listed Chinese and Japanese
        // system fonts in order.
        app.Resources["UiFont"] = new System.Windows.Media.FontFamily(
            "Segoe UI Variable Text, Segoe UI, Microsoft YaHei UI, Microsoft JhengHei UI, Yu Gothic UI");
        app.Resources["UiDisplayFont"] = new System.Windows.Media.FontFamily(
            "Segoe UI Variable Display, Segoe UI, Microsoft YaHei UI, Microsoft JhengHei UI, Yu Gothic UI");
    }

    /// <summary>按当前语言挑一个字符串；韩语经过 <see cref="KeepWords"/>。</summary>
    private static string T(string hans, string hant, string ja, string en, string ko) =>
        Current switch
        {
            Lang.ZhHans => hans,
            Lang.ZhHant => hant,
            Lang.Ja => ja,
            Lang.Ko => KeepWords(ko),
            _ => en,
        };

    /// <summary>韩文的字之间加 WORD JOINER（U+2060），免得换行把一个词劈开。</summary>
    private static bool IsHangul(char c) =>
        c is >= '\uAC00' and <= '\uD7A3' or >= '\u3130' and <= '\u318F' or >= '\u1100' and <= '\u11FF';

    /// <summary>
    /// Never inserts next to an existing joiner, so strings already processed can pass through
    /// again unchanged; T and Text may both apply it without doubling joiners.
    /// </summary>
    public static string KeepWords(string text)
    {
        // Strings with no Hangul at all are returned as the same instance, so English text and
        // bare numbers skip the copy.
        if (!text.Any(IsHangul)) return text;
        // At most one joiner precedes each character after the first, so twice the input length is
        // always enough capacity.
        var sb = new System.Text.StringBuilder(text.Length * 2);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // A joiner goes between two adjacent non-space characters when either one is Hangul,
            // so a digit or Latin letter glued to a Hangul particle stays together. Example: "5자를
            // 붙여" gets joiners between 5, 자 and 를 and between 붙 and 여, while the space stays a
            // break point.
            if (i > 0 && !char.IsWhiteSpace(c) && !char.IsWhiteSpace(text[i - 1])
                && text[i - 1] != WordJoiner && c != WordJoiner
                && (IsHangul(c) || IsHangul(text[i - 1])))
                sb.Append(WordJoiner);
            sb.Append(c);
        }
        // The result looks the same on screen but is longer; Plain strips the joiners before text
        // leaves the interface.
        return sb.ToString();
    }

    /// <summary>拷走前摘掉 WORD JOINER。</summary>
    private const char WordJoiner = '\u2060';
    /// <summary>
    /// Ordinal replace removes every U+2060 regardless of culture, undoing KeepWords and leaving
    /// all other characters untouched.
    /// </summary>
    public static string Plain(string text) => text.Replace(WordJoiner.ToString(), "",
        System.StringComparison.Ordinal);

    /// <summary>
    /// English and Korean show only the Latin name; the three CJK interfaces put the
    /// Chinese-character name in front of it.
    /// </summary>
    public static string AppName => T("八耳 Weldevo", "八耳 Weldevo", "八耳 Weldevo", "Weldevo", "Weldevo");

    // ---- 展示用的小词：状态字、写作模式的名字 ----

    public static string Status(DictationStatus s) => s switch
    {
        DictationStatus.Listening => T("正在听", "正在聽", "聞き取り中", "Listening", "듣는 중"),
        DictationStatus.Recognizing => T("正在识别", "正在辨識", "認識中", "Recognizing", "인식 중"),
        DictationStatus.Cleaning => T("正在整理", "正在整理", "整えています", "Cleaning up", "정리 중"),
        DictationStatus.CleaningVerbatim => T("正在整理（逐字）", "正在整理（逐字）", "整えています（言葉どおり）", "Cleaning up (verbatim)", "정리 중(말 그대로)"),
        _ => "",
    };

    /// <summary>
    /// Unknown modes give an empty string instead of throwing, the same as Status.
    /// </summary>
    public static string ModeName(DictationMode m) => m switch
    {
        DictationMode.Verbatim => T("逐字", "逐字", "言葉どおり", "Verbatim", "말 그대로"),
        DictationMode.Clean => T("整理", "整理", "整える", "Clean", "정리"),
        DictationMode.Raw => T("原文", "原文", "そのまま", "Raw", "원문"),
        _ => "",
    };

    /// <summary>当前阶段的短词；出错时一律是“出错”。</summary>
    public static string Phase(DictationPhase p, bool error) => error
        ? T("出错", "出錯", "エラー", "Error", "오류")
        : p switch
        {
            DictationPhase.Listening => T("正在听", "正在聽", "聞き取り中", "Listening", "듣는 중"),
            DictationPhase.Processing => T("正在处理", "正在處理", "処理中", "Processing", "처리 중"),
            _ => T("空闲", "閒置", "待機中", "Idle", "대기 중"),
        };

    /// <summary>
    /// Any mode that is neither Clean nor Raw, Verbatim included, gets the verbatim redo wording.
    /// </summary>
    public static string MenuRedo(DictationMode m) => m switch
    {
        DictationMode.Clean => T("上一段按整理重出并复制", "上一段按整理重出並複製", "直前の録音を整え直してコピー", "Redo the last one as Clean and copy", "마지막 녹음을 다시 정리해서 복사"),
        DictationMode.Raw => T("复制上一段原文", "複製上一段原文", "直前の原文をコピー", "Copy the last raw text", "마지막 원문 복사"),
        _ => T("上一段按逐字重出并复制", "上一段按逐字重出並複製", "直前の録音を「言葉どおり」でやり直してコピー", "Redo the last one as Verbatim and copy", "마지막 녹음을 ‘말 그대로’로 다시 만들어 복사"),
    };

    /// <summary>按某个模式重出时要按的键的名字；没有这样的键时返回 null。由外面装上。</summary>
    public static System.Func<DictationMode, string> RedoKey { get; set; } = _ => null;

    public static string RedoTipLead => T("不满意？", "不滿意？", "いまいち？", "Not quite right?", "아쉬운가요?");

    /// <summary>
    /// Overlay step labels, one for each stage: recognition, cleanup and the verbatim check.
    /// </summary>
    public static string OverlayStepRecognize => T("识别", "辨識", "認識", "Recognize", "인식");
    public static string OverlayStepClean => T("整理", "整理", "整える", "Clean up", "정리");
    public static string OverlayStepVerbatim => T("逐字核对", "逐字核對", "言葉どおりに確認", "Verbatim check", "말 그대로 확인");

    /// <summary>贴入之后显示的字数和用时。</summary>
    public static string OverlayPasted(string characters, string seconds) =>
        T($"已贴入 · {characters} 字 · {seconds} 秒", $"已貼上 · {characters} 字 · {seconds} 秒",
          $"貼り付けました · {characters} 文字 · {seconds} 秒", $"Pasted · {characters} characters · {seconds} s",
          $"붙여 넣음 · {characters}자 · {seconds}초");

    /// <summary>
    /// Takes seconds already formatted by the caller; Korean joins the unit to the number with no
    /// space, the other languages put a space before it.
    /// </summary>
    public static string OverlaySeconds(string seconds) =>
        T(seconds + " 秒", seconds + " 秒", seconds + " 秒", seconds + " s", seconds + "초");

    /// <summary>
    /// Variant without the elapsed time; Japanese and Korean put the count first to suit their word
    /// order.
    /// </summary>
    public static string OverlayPastedSpoken(string characters) =>
        T("已贴入 " + characters + " 字", "已貼上 " + characters + " 字", characters + " 文字貼り付けました",
          "Pasted " + characters + " characters", characters + "자를 붙여 넣었어요");

    /// <summary>
    /// Title and hint share one line, split by a middle dot, pointing the user at the microphone
    /// choice.
    /// </summary>
    public static string OverlayNoSpeech => T("没听到声音 · 看看麦克风选对了没有", "沒聽到聲音 · 看看麥克風選對了沒有",
        "声が聞こえませんでした · マイクの選択を確認してください",
        "No sound heard · check the microphone", "소리가 들리지 않았어요 · 마이크를 확인해 주세요");

    /// <summary>“按某键取消”的提示。</summary>
    public static string OverlayCancelHint(string key) => T(key + " 取消", key + " 取消", key + " で取り消し", key + " to cancel", key + " 취소");

    public static string OverlayCancelled => T("已取消", "已取消", "取り消しました", "Cancelled", "취소했어요");

    /// <summary>“换个模式再来一遍”的动作：重出为原文时说换成原文，否则说整理。</summary>
    public static string RedoTipAction(DictationMode redo) => redo == DictationMode.Raw
        ? T("换成原文", "換成原文", "原文に戻す", "use the raw text", "원문으로 되돌리기")
        : T("整理一下", "整理一下", "整える", "clean it up", "정리하기");

    /// <summary>菜单项。</summary>
    public static string MenuSettings => T("设置…", "設定…", "設定…", "Settings…", "설정…");
    public static string MenuOpenLogs => T("打开录音和日志目录", "開啟錄音和日誌資料夾", "録音とログのフォルダーを開く",
        "Open recordings and logs", "녹음 및 기록 폴더 열기");
    public static string MenuExit => T("退出", "結束", "終了", "Exit", "종료");

    /// <summary>
    /// Gives a question sign to outcomes that are reported but not failures; every kind listed here
    /// is built with IsError false in For, so its sign would otherwise be Info. Other kinds keep
    /// the sign set when the notice was built, including the Question set inline for a rejected
    /// cleanup.
    /// </summary>
    private static Notice Signed(ErrorKind kind, Notice notice) => kind switch
    {
        ErrorKind.NoSpeech or ErrorKind.NoText or ErrorKind.VerbatimFellBack
            or ErrorKind.CleanupModelMissing or ErrorKind.CleanupFellBack or ErrorKind.CleanupUnsupported
            or ErrorKind.Busy or ErrorKind.NothingToRetry
            => notice with { Sign = NoticeSign.Question },
        _ => notice,
    };

    /// <summary>快捷键被别的程序占用时的提示。</summary>
    public static Notice HotkeyTaken(string key) => new(
        T("快捷键 " + key + " 被别的程序占了", "快速鍵 " + key + " 被別的程式占用了",
          "ショートカット " + key + " は別のアプリが使っています", key + " is already used by another program",
          key + " 키를 다른 프로그램이 이미 쓰고 있어요"),
        T("在设置里换一个键。", "請在設定裡換一個鍵。", "設定で別のキーに変えてください。",
          "Choose another key in Settings.", "설정에서 다른 키로 바꿔 주세요."),
        true)
    {
        Sign = NoticeSign.Question,
    };

    /// <summary>启动完成时的提示。</summary>
    public static Notice Started(string keys) => new(
        T("八耳 Weldevo 已就绪", "八耳 Weldevo 已就緒", "八耳 Weldevo の準備ができました",
          "Weldevo is ready", "Weldevo 준비 완료"),
        T("按 " + keys + " 开始说话。笔记本上可能要先打开 Fn 锁。", "按 " + keys + " 開始說話。筆電可能要先開啟 Fn 鎖。",
          keys + " を押して話し始めます。ノート PC では Fn ロックが必要な場合があります。",
          "Press " + keys + " to start talking. On laptops you may need Fn Lock.",
          keys + " 키를 누르고 말하세요. 노트북에서는 Fn Lock이 필요할 수 있어요."),
        false);

    // ---- 错误的文案 ----

    public static Notice For(DictationError e)
    {
        // Every case below assigns notice before its break, so definite assignment holds when
        // Signed is reached.
        Notice notice;
        switch (e.Kind)
        {
            // The third argument true marks a real error, which gives the Alert sign by default.
            case ErrorKind.ModelsMissing:
                notice = new Notice(
                    T("模型还没下载", "模型還沒下載", "モデルがまだダウンロードされていません", "Models are not downloaded yet", "모델을 아직 다운로드하지 않았어요"),
                    T("请先下载模型，再按快捷键。", "請先下載模型，再按快速鍵。", "先にモデルをダウンロードしてください。", "Download the models first, then press the key again.", "먼저 모델을 다운로드한 뒤 키를 다시 눌러 주세요."),
                    true);
                break;
            case ErrorKind.MicrophoneDenied:
                notice = new Notice(
                    T("麦克风被 Windows 挡住了", "麥克風被 Windows 擋住了", "マイクが Windows にブロックされています", "Windows is blocking the microphone", "Windows가 마이크를 막고 있어요"),
                    T("设置 → 隐私和安全性 → 麦克风，打开「让桌面应用访问麦克风」。", "設定 → 隱私權與安全性 → 麥克風，開啟「讓傳統型應用程式存取您的麥克風」。", "設定 → プライバシーとセキュリティ → マイク で「デスクトップ アプリがマイクにアクセスできるようにする」をオンに。", "Settings → Privacy & security → Microphone: turn on \"Let desktop apps access your microphone\".", "설정 → 개인 정보 및 보안 → 마이크에서 ‘데스크톱 앱에서 마이크에 액세스할 수 있도록 허용’을 켜 주세요."),
                    true);
                break;
            case ErrorKind.MicrophoneUnavailable:
                notice = new Notice(
                    T("找不到麦克风", "找不到麥克風", "マイクが見つかりません", "No microphone found", "마이크를 찾을 수 없어요"),
                    T("请接上麦克风，或在设置里换一个。", "請接上麥克風，或在設定裡換一個。", "マイクを接続するか、設定で選び直してください。", "Connect a microphone or pick another one in Settings.", "마이크를 연결하거나 설정에서 다른 마이크를 골라 주세요."),
                    true);
                break;
            case ErrorKind.RecorderFailed:
                // The body appends e.Detail in parentheses; a null Detail interpolates as nothing,
                // leaving empty parentheses.
                notice = new Notice(
                    T("录音没有开始", "錄音沒有開始", "録音を開始できませんでした", "Recording did not start", "녹음을 시작하지 못했어요"),
                    T($"麦克风可能被安全软件（如火绒）拦住了：请在安全软件里允许八耳使用麦克风，步骤见官网 FAQ。（{e.Detail}）",
                      $"麥克風可能被安全軟體（如火絨）擋住了：請在安全軟體裡允許八耳使用麥克風，步驟見官網 FAQ。（{e.Detail}）",
                      $"セキュリティ ソフトがマイクをブロックしている可能性があります。八耳のマイク使用を許可してください（手順はサイトの FAQ）。（{e.Detail}）",
                      $"Security software may be blocking the microphone. Allow Weldevo to use it there (steps in the FAQ on voicetyping.example). ({e.Detail})",
                      $"보안 프로그램이 마이크를 막고 있을 수 있어요. 보안 프로그램에서 Weldevo의 마이크 사용을 허용해 주세요(방법은 voicetyping.example의 FAQ에 있어요). ({e.Detail})"),
                    true);
                break;
            case ErrorKind.NoSpeech:
                notice = new Notice(
                    T("没听到说话", "沒聽到說話", "音声が聞き取れませんでした", "No speech heard", "말소리가 들리지 않았어요"),
                    T("什么也没贴。", "什麼也沒貼。", "何も貼り付けていません。", "Nothing was pasted.", "아무것도 붙여 넣지 않았어요."), false);
                break;
            case ErrorKind.MicrophoneSilent:
                notice = new Notice(
                    T("麦克风没有声音进来", "麥克風沒有聲音進來", "マイクから音が届いていません", "No sound is coming from the microphone", "마이크에서 소리가 들어오지 않아요"),
                    T("请在设置 → 麦克风里换一个试试；还不行的话，重启电脑通常就好了。", "請在設定 → 麥克風裡換一個試試；還是不行的話，重新開機通常就好了。", "設定 → マイクで別のマイクを選んでみてください。それでも駄目なら、PC を再起動すると直ることが多いです。", "Try another one in Settings → Microphone. If that does not help, restarting the PC usually does.", "설정 → 마이크에서 다른 마이크를 골라 보세요. 그래도 안 되면 PC를 다시 시작하면 대개 해결돼요."),
                    true);
                break;
            case ErrorKind.RecognitionFailed:
                {
                    // Asks for the key that redoes the recording as Clean; the default RedoKey
                    // returns null for every mode, which switches the body to the tray-menu
                    // wording.
                    var redo = RedoKey(DictationMode.Clean);
                    notice = new Notice(
                        T($"识别失败：{Reason(e.Failure)}", $"辨識失敗：{Reason(e.Failure)}", $"認識に失敗しました：{Reason(e.Failure)}",
                          $"Recognition failed: {Reason(e.Failure)}", $"인식하지 못했어요: {Reason(e.Failure)}"),
                        redo != null
                            ? T($"录音还在：回到要贴的地方，按 {redo} 再来一次。", $"錄音還在：回到要貼的地方，按 {redo} 再來一次。",
                          $"録音は残っています。貼り付けたい場所で {redo} を押すと、やり直せます。",
                          $"The recording is kept: go back to where you were typing and press {redo} to try again.",
                          $"녹음은 남아 있어요. 입력하던 곳으로 돌아가 {redo} 키를 누르면 다시 해 볼 수 있어요.")
                            : T("录音还在，可以在托盘菜单里重出。", "錄音還在，可以在系統匣選單裡重出。",
                            "録音は残っています。トレイのメニューからやり直せます。",
                            "The recording is kept: redo it from the tray menu.", "녹음은 남아 있어요. 트레이 메뉴에서 다시 할 수 있어요."),
                        true);
                    break;
                }
            case ErrorKind.NoText:
                notice = new Notice(
                    T("没识别出文字", "沒辨識出文字", "文字を認識できませんでした", "No text recognized", "인식된 글자가 없어요"),
                    T("什么也没贴。", "什麼也沒貼。", "何も貼り付けていません。", "Nothing was pasted.", "아무것도 붙여 넣지 않았어요."), false);
                break;
            case ErrorKind.CleanupFailed:
                // The property pattern matches only a non-null Failure whose Reason is
                // Unrelated; that case is not an error, gets a Question sign directly
                // and offers both the raw and the verbatim keys. Any other cleanup failure, a null
                // Failure included (Reason then yields "?"), is an error that points to the raw
                // text only.
                notice = e.Failure is { Reason: FailureReason.Unrelated }
                    ? new Notice(
                        T("整理没贴出：模型没照你的话整理", "整理沒貼出：模型沒照你的話整理", "「整える」の結果は貼りませんでした：話した内容どおりに整えられていません",
                          "Cleanup not pasted: the model did not tidy what you said", "정리 결과를 붙여 넣지 않았어요: 말한 내용대로 정리되지 않았어요"), RawOrVerbatimKept, false)
                          { Sign = NoticeSign.Question }
                    : new Notice(
                        T($"整理失败：{Reason(e.Failure)}", $"整理失敗：{Reason(e.Failure)}", $"文章を整えられませんでした：{Reason(e.Failure)}",
                          $"Cleanup failed: {Reason(e.Failure)}", $"정리하지 못했어요: {Reason(e.Failure)}"), RawKept, true);
                break;
            case ErrorKind.VerbatimFellBack:
                // Why names what the model did wrong in its draft and falls back to the failure
                // reason when there is no rejection.
                notice = new Notice(
                    T("逐字：没用模型的稿，贴的是规则版", "逐字：沒用模型的稿，貼的是規則版", "言葉どおり：モデルの案は使わず、ルール版を貼りました",
                      "Verbatim: pasted the rule-based version", "말 그대로: 규칙으로 만든 결과를 붙여 넣었어요"), T($"{Why(e)}。口头禅可能没删干净。",
                      $"{Why(e)}。口頭禪可能沒刪乾淨。", $"{Why(e)}。フィラーが残っているかもしれません。", $"{Why(e)}. Some fillers may remain.",
                      $"{Why(e)}. 군말이 조금 남아 있을 수 있어요."), false);
                break;
            case ErrorKind.CleanupModelMissing:
                notice = new Notice(
                    T("整理模型还在下载，先贴了原文", "整理模型還在下載，先貼了原文", "整形モデルはダウンロード中のため、原文を貼りました",
                      "The cleanup model is still downloading, so the raw text was pasted", "정리 모델을 아직 다운로드하는 중이라 원문을 붙여 넣었어요"),
                    T("下完会通知你；在那之前 F9 照常能用。", "下完會通知你；在那之前 F9 照常能用。",
                    "終わったらお知らせします。それまでも F9 は使えます。", "You'll be told when it's done; F9 works meanwhile.",
                      "끝나면 알려 드릴게요. 그동안에도 F9는 쓸 수 있어요."), false);
                break;
            case ErrorKind.CleanupFellBack:
                notice = new Notice(
                    T("整理结果不可靠，已改贴逐字版", "整理結果不可靠，已改貼逐字版", "「整える」の結果が不確かなため、「言葉どおり」の文を貼りました",
                      "The cleanup was unreliable, so the verbatim text was pasted", "정리 결과를 믿기 어려워서 ‘말 그대로’ 결과를 붙여 넣었어요"), T($"原因：{Reason(e.Failure)}。",
                      $"原因：{Reason(e.Failure)}。", $"理由：{Reason(e.Failure)}。", $"Why: {Reason(e.Failure)}.",
                      $"이유: {Reason(e.Failure)}"), false);
                break;
            case ErrorKind.CleanupUnsupported:
                notice = new Notice(
                    T("这台电脑不支持整理，贴的是逐字稿", "這台電腦不支援整理，貼的是逐字稿", "この PC は「整える」に対応していないため、「言葉どおり」の結果を貼りました",
                      "This PC does not do cleanup, so the verbatim text was pasted", "이 PC는 정리를 지원하지 않아서 ‘말 그대로’ 결과를 붙여 넣었어요"),
                    T("显存不够放整理模型，用的是轻量版。显卡够的话可以在设置 → 模型里换。", "顯示記憶體不夠放整理模型，用的是輕量版。顯示卡夠的話可以在設定 → 模型裡更換。",
                      "VRAM が足りないため、ライト版のモデルを使っています。十分な GPU があれば、設定 → モデルで変更できます。",
                      "There is not enough graphics memory for the cleanup model, so the light one is used. Settings → Models can change it.",
                      "그래픽 메모리가 부족해서 경량 모델을 쓰고 있어요. 설정 → 모델에서 바꿀 수 있어요."), false);
                break;
            case ErrorKind.PasteFailed:
                // PasteByHand is shared with PasteBlockedElevated, since in both cases the user finishes
                // the paste with Ctrl+V.
                notice = new Notice(
                    T("没能自动粘贴", "沒能自動貼上", "自動で貼り付けられませんでした", "Could not paste automatically", "자동으로 붙여 넣지 못했어요"), PasteByHand, true);
                break;
            case ErrorKind.PasteBlockedElevated:
                notice = new Notice(
                    T("这个窗口以管理员身份运行，按键进不去", "這個視窗以系統管理員身分執行，按鍵進不去", "管理者として実行中のウィンドウにはキーを送れません",
                      "This window runs as administrator", "이 창은 관리자 권한으로 실행 중이에요"), PasteByHand, true);
                break;
            case ErrorKind.ClipboardFailed:
                notice = new Notice(
                    T("剪贴板被别的程序占着", "剪貼簿被別的程式占用", "クリップボードが別のアプリに使われています", "The clipboard is busy", "다른 프로그램이 클립보드를 쓰고 있어요"), RawKept, true);
                break;
            case ErrorKind.Busy:
                notice = new Notice(
                    T("正在忙", "正在忙", "処理中です", "Busy", "처리 중이에요"), T("等这一段处理完再试。", "等這一段處理完再試。",
                    "この録音の処理が終わってからもう一度。", "Try again when this recording is done.", "이 녹음 처리가 끝난 뒤 다시 해 주세요."), false);
                break;
            case ErrorKind.NothingToRetry:
                notice = new Notice(
                    T("还没有上一段", "還沒有上一段", "直前の録音がありません", "Nothing to redo yet", "다시 할 녹음이 없어요"), T("先说一段话。", "先說一段話。", "まず何か話してください。",
                                                                   "Dictate something first.", "먼저 말해 주세요."), false);
                break;
            case ErrorKind.Copied:
                notice = new Notice(
                    T("已复制到剪贴板", "已複製到剪貼簿", "クリップボードにコピーしました", "Copied to the clipboard", "클립보드에 복사했어요"), T("回到要贴的地方按 Ctrl+V。", "回到要貼的地方按 Ctrl+V。",
                                                  "貼り付けたい場所で Ctrl+V を押してください。", "Go back to where you want it and press Ctrl+V.",
                                                  "붙여 넣을 곳으로 돌아가서 Ctrl+V를 눌러 주세요."), false);
                break;
            default:
                // Kinds without their own case show the raw Detail as the body, or an empty body
                // when Detail is null.
                notice = new Notice(
                    T("出了意外的错误", "發生意外的錯誤", "予期しないエラー", "Unexpected error", "예기치 않은 오류"), e.Detail ?? "", true);
                break;
        }
        // Every case passes through Signed, so the rule deciding which notices get a question sign
        // lives in one place.
        return Signed(e.Kind, notice);
    }

    // ---- 文案拼块 ----

    /// <summary>原文留下时的那句话：有重出原文的键就说这个键，没有就指向托盘菜单。</summary>
    private static string RawKept
    {
        get
        {
            // Read on each access, so the current RedoKey and language decide the wording; a null
            // key sends the user to the tray menu item whose label matches MenuRedo for Raw.
            var raw = RedoKey(DictationMode.Raw);
            return raw == null
                ? T("原文已留下，可以在托盘菜单里「复制上一段原文」。", "原文已留下，可以在系統匣選單「複製上一段原文」。",
                    "原文は残っています。トレイの「直前の原文をコピー」で取り出せます。",
                    "The raw text is kept: use \"Copy the last raw text\" in the tray menu.",
                    "원문은 남아 있어요. 트레이 메뉴의 ‘마지막 원문 복사’로 꺼낼 수 있어요.")
                : T("原文已留下：回到要贴的地方按 " + raw + " 贴原文。",
                    "原文已留下：回到要貼的地方按 " + raw + " 貼上原文。",
                    "原文は残っています。貼り付けたい場所で " + raw + " を押すと原文が入ります。",
                    "The raw text is kept: go back to where you were typing and press " + raw + ".",
                    "원문은 남아 있어요. 입력하던 곳으로 돌아가 " + raw + " 키를 누르면 원문이 들어가요.");
        }
    }

    /// <summary>整理没贴出来时的那句话：原文和逐字稿的键都有就都说出来，缺一个就退回只说原文。</summary>
    private static string RawOrVerbatimKept
    {
        get
        {
            var raw = RedoKey(DictationMode.Raw);
            var verbatim = RedoKey(DictationMode.Verbatim);
            // Falls back to RawKept unless both keys exist: with only a raw key that key is named,
            // with neither the tray menu is named.
            return raw == null || verbatim == null ? RawKept
                : T($"原文已留下：回到要贴的地方按 {raw} 贴原文，或按 {verbatim} 贴去掉口头禅的逐字稿。",
                    $"原文已留下：回到要貼的地方按 {raw} 貼上原文，或按 {verbatim} 貼上去掉口頭禪的逐字稿。",
                    $"原文は残っています。貼り付けたい場所で {raw} を押すと原文が、{verbatim} を押すとフィラーを除いた「言葉どおり」の文が入ります。",
                    $"The raw text is kept: go back to where you were typing and press {raw} for the raw text, or {verbatim} for it word for word without fillers.",
                    $"원문은 남아 있어요. 입력하던 곳으로 돌아가 {raw} 키를 누르면 원문이, {verbatim} 키를 누르면 군말을 뺀 ‘말 그대로’ 문장이 들어가요.");
        }
    }

    /// <summary>
    /// Shared by PasteFailed and PasteBlockedElevated, both built as errors.
    /// </summary>
    private static string PasteByHand => T("文字在剪贴板里，请按 Ctrl+V 手动粘贴。", "文字在剪貼簿裡，請按 Ctrl+V 手動貼上。",
                     "文字はクリップボードにあります。Ctrl+V で貼り付けてください。",
                     "The text is on the clipboard: press Ctrl+V to paste it.", "텍스트는 클립보드에 있어요. Ctrl+V를 눌러 붙여 넣어 주세요.");

    /// <summary>
    /// f?.Reason is null when f is null, which lands in the discard arm and yields "?", as does any
    /// reason not listed. The HttpError arm runs only for a non-null f, so f.HttpStatus is never
    /// read from a null f.
    /// </summary>
    private static string Reason(Failure? f) => f?.Reason switch
    {
        FailureReason.OutOfMemory => T("显存不够", "顯示記憶體不足", "VRAM が足りません",
            "not enough GPU memory", "그래픽 메모리가 부족해요"),
        FailureReason.ModelLoadFailed => T("模型没能加载", "模型無法載入", "モデルを読み込めませんでした",
            "the model could not be loaded", "모델을 불러오지 못했어요"),
        FailureReason.ModelLoadTimeout => T("模型加载超时", "模型載入逾時", "モデルの読み込みがタイムアウトしました",
            "loading the model timed out", "모델을 불러오는 데 시간이 너무 오래 걸렸어요"),
        FailureReason.RequestFailed => T("没有完成", "沒有完成", "完了しませんでした", "it did not finish", "끝나지 않았어요"),
        FailureReason.HttpError => T($"出错（HTTP {f.HttpStatus}）",
                                         $"出錯（HTTP {f.HttpStatus}）", $"エラー（HTTP {f.HttpStatus}）",
                                         $"error (HTTP {f.HttpStatus})", $"오류(HTTP {f.HttpStatus})"),
        FailureReason.EmptyResult => T("结果是空的", "結果是空的", "結果が空でした", "the result was empty", "결과가 비어 있어요"),
        FailureReason.NotLikeSpeech => T("结果不像原话", "結果不像原話", "結果が元の発話と違いすぎます",
            "the result does not look like what you said", "결과가 말한 내용과 너무 달라요"),
        FailureReason.Unrelated => T("模型没照你的话整理", "模型沒照你的話整理", "話した内容どおりに整えられていません",
            "the model did not tidy what you said", "말한 내용대로 정리되지 않았어요"),
        FailureReason.Translated => T("结果换成了你没说的语言", "結果換成了你沒說的語言", "結果が話していない言語になっていました",
            "it came back in a language you did not speak", "말하지 않은 언어로 나왔어요"),
        FailureReason.ChangedRegister => T("结果改了你说话的语气或方言", "結果改了你說話的語氣或方言", "話し方（丁寧さや方言）が変わっていました",
            "it changed how you said it (politeness or dialect)", "말투(존댓말이나 방언)가 바뀌었어요"),
        _ => "?",
    };

    /// <summary>
    /// A listed rejection kind takes priority; with no rejection or an unlisted kind the failure
    /// reason is used, and with neither present the text is "?".
    /// </summary>
    private static string Why(DictationError e) => e.Rejection?.Kind switch
    {
        VerbatimRejectionKind.DeletedContent => T("模型删掉了原话", "模型刪掉了原話", "モデルが発話の一部を削除しました",
            "the model dropped part of what you said", "모델이 말한 내용 일부를 지웠어요"),
        VerbatimRejectionKind.AddedText => T("模型加了原话里没有的字", "模型加了原話裡沒有的字", "モデルが元にない言葉を足しました",
            "the model added words you did not say", "모델이 말하지 않은 말을 덧붙였어요"),
        VerbatimRejectionKind.Reordered => T("模型改了语序", "模型改了語序", "モデルが語順を変えました", "the model reordered your words", "모델이 말의 순서를 바꿨어요"),
        VerbatimRejectionKind.Empty => T("模型的稿是空的", "模型的稿是空的", "モデルの案が空でした", "the model returned nothing", "모델이 아무것도 내놓지 않았어요"),
        _ => Reason(e.Failure),
    };

    // ---- 查表 ----

    /// <summary>按键查当前语言的文案；表里没有就返回“[键]”。</summary>
    public static string Text(string key) =>
        (Texts.TryGetValue(key, out var v) || WelcomeTexts.TryGetValue(key, out v)
         || VersionTexts.TryGetValue(key, out v) || UpdateTexts.TryGetValue(key, out v)
         || StatsTexts.TryGetValue(key, out v))
            ? Current == Lang.Ko ? KeepWords(v[(int)Current]) : v[(int)Current]
            : "[" + key + "]";

    /// <summary>带参数的文案，按当前文化格式化。</summary>
    public static string Text(string key, params object[] args) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, Text(key), args);

    /// <summary>
    /// Checks the same five tables as Text, so true means Text will return a translation rather
    /// than the bracketed key.
    /// </summary>
    public static bool HasText(string key) =>
        Texts.ContainsKey(key) || WelcomeTexts.ContainsKey(key) || VersionTexts.ContainsKey(key)
        || UpdateTexts.ContainsKey(key) || StatsTexts.ContainsKey(key);

    /// <summary>
    /// Each value holds one string per language in enum order (ZhHans, ZhHant, Ja, En, Ko), because
    /// Text indexes it with (int)Current; an array with fewer than five entries throws for the
    /// later languages. Text searches Texts, WelcomeTexts, VersionTexts, UpdateTexts and StatsTexts
    /// in that order, so a key in more than one table resolves to the first.
    /// </summary>
    private static readonly Dictionary<string, string[]> Texts = new();

    private static readonly Dictionary<string, string[]> WelcomeTexts = new();

    private static readonly Dictionary<string, string[]> VersionTexts = new();

    private static readonly Dictionary<string, string[]> UpdateTexts = new();

    private static readonly Dictionary<string, string[]> StatsTexts = new();

    // ---- 日期、大小、时长 ----

    /// <summary>把 yyyy-MM-dd 的发布日期按当前语言写出来；认不出就原样返回。</summary>
    public static string ReleaseDate(string isoDate) =>
        System.DateTime.TryParseExact(isoDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var date)
            ? Current switch
            {
                Lang.En => date.ToString("MMM d, yyyy", System.Globalization.CultureInfo.GetCultureInfo("en-US")),
                Lang.Ko => date.ToString("yyyy년 M월 d일", System.Globalization.CultureInfo.InvariantCulture),
                _ => date.ToString("yyyy年M月d日", System.Globalization.CultureInfo.InvariantCulture),
            }
            : isoDate;

    /// <summary>当前语言的更新日志所在的资源名。</summary>
    public static string ChangelogResource => "Changelog.changelog." + LanguageTag(Current) + ".txt";

    /// <summary>演示用的一段话，按语言标签挑。</summary>
    public static DemoTexts Demo(string language) => language switch
    {
        "zh-Hant" => new DemoTexts(
            "嗯，那個，明天下午三點開會，不對，是四點。要帶的東西有電腦、充電器，還有上次的資料，幫我列成清單。",
            "嗯，那個，明天下午三點開會，不對，是四點。要帶的東西有電腦、充電器，還有上次的資料，幫我列成清單。",
            "明天下午三點開會，不對，是四點。要帶的東西有電腦、充電器，還有上次的資料，幫我列成清單。",
            "- 時間：明天下午四點\n- 要帶的東西：電腦、充電器、上次的資料",
            ["今天的會議改到下午了。", "Let's meet at four.", "よろしくお願いします。"]),
        "ja" => new DemoTexts(
            "えーと、次の会議は月曜日、あ、いや、火曜日です。持ち物はパソコンと充電器、それから前回の資料です。リストにまとめてください。",
            "ええと、次の会議は月曜日。いや、火曜日です。持ち物はパソコンと充電器、それから前回の資料です。リストにまとめてください。",
            "次の会議は月曜日。いや、火曜日です。持ち物はパソコンと充電器、それから前回の資料です。リストにまとめてください。",
            "- 次の会議は火曜日\n- 持ち物：パソコン、充電器、前回の資料",
            ["今日の会議は午後に変更です。", "Let's meet at four.", "谢谢大家。"]),
        "en" => new DemoTexts(
            "Um, so the meeting tomorrow starts at three, no wait, at four. Please bring your laptop, the charger, and uh, the notes from last time. Put that in a list.",
            "Um. So the meeting tomorrow starts at three. No, wait. At four. Please bring your laptop, the charger, and the notes from last time. Put that in a list.",
            "So the meeting tomorrow starts at three. No, wait. At four. Please bring your laptop, the charger, and the notes from last time. Put that in a list.",
            "- The meeting tomorrow starts at four.\n- Please bring your laptop, the charger, and the notes from last time.",
            ["Let's meet at four.", "谢谢。", "ありがとう。"]),
        "ko" => new DemoTexts(
            "음, 그러니까 다음 회의는 월요일, 아 아니, 화요일이에요. 준비물은 노트북이랑 충전기, 그리고 지난번 자료예요. 목록으로 정리해 줘.",
            "음, 그러니까 다음 회의는 월요일. 아 아니 화요일이에요. 준비물은 노트북이랑 충전기 그리고 지난번 자료예요. 목록으로 정리해 줘.",
            "그러니까 다음 회의는 월요일, 아니 화요일이에요. 준비물은 노트북이랑 충전기 그리고 지난번 자료예요. 목록으로 정리해 줘.",
            "- 다음 회의는 화요일이에요\n- 준비물: 노트북, 충전기, 지난번 자료",
            ["오늘 회의는 오후로 바뀌었어요.", "Let's meet at four.", "谢谢大家。"]),
        _ => new DemoTexts(
            "嗯，那个，明天下午三点开会，不对，是四点。要带的东西有电脑、充电器，还有上次的资料，帮我列成清单。",
            "嗯，那个，明天下午三点开会，不对，是四点。要带的东西有电脑、充电器，还有上次的资料，帮我列成清单。",
            "明天下午三点开会，不对，是四点。要带的东西有电脑、充电器，还有上次的资料，帮我列成清单。",
            "- 时间：明天下午四点\n- 要带的东西：电脑、充电器、上次的资料",
            ["今天的会议改到下午了。", "Let's meet at four.", "よろしくお願いします。"]),
    };

    /// <summary>
    /// Inverse of the exact tags Use accepts, so passing LanguageTag(Current) back to Use keeps the
    /// same language; ZhHans is the default arm. Example: Ja gives "ja", which makes
    /// ChangelogResource "Changelog.changelog.ja.txt".
    /// </summary>
    public static string LanguageTag(Lang lang) => lang switch
    {
        Lang.ZhHant => "zh-Hant",
        Lang.Ja => "ja",
        Lang.En => "en",
        Lang.Ko => "ko",
        _ => "zh-Hans",
    };

    /// <summary>
    /// Uses decimal units: below 10^9 bytes, integer division by 10^6 truncates and anything under
    /// a megabyte, including zero or negative input, shows as "1 MB". Examples: 999_999_999 gives
    /// "999 MB", 400_000 gives "1 MB", 1_500_000_000 gives "1.5 GB" with the current culture's
    /// decimal separator.
    /// </summary>
    public static string Size(long bytes) =>
        bytes < 1_000_000_000L
            ? $"{System.Math.Max(1L, bytes / 1_000_000L)} MB"
            : $"{bytes / 1e9:0.0} GB";

    /// <summary>
    /// 2_500_000 gives "2.5 MB" and 400 is clamped to "1 KB"; 999_999 stays on the KB branch and
    /// the "0" format rounds it to "1000 KB", since the switch to MB happens only at 10^6.
    /// </summary>
    public static string Speed(double bytesPerSecond) =>
        bytesPerSecond >= 1e6
            ? $"{bytesPerSecond / 1e6:0.0} MB"
            : $"{System.Math.Max(1d, bytesPerSecond / 1000d):0} KB";

    /// <summary>
    /// Anything under 90 s reads as one minute; up to an hour, minutes come from Math.Round's
    /// default round-half-to-even, so 150 s (2.5) shows 2 and 210 s (3.5) shows 4. From 3600 s on
    /// it shows hours with at most one decimal, e.g. 5400 gives 1.5 and 7200 gives 2.
    /// </summary>
    public static string Duration(double seconds) =>
        seconds < 90d
            ? T("1 分钟", "1 分鐘", "1 分", "1 min", "1분")
            : seconds < 3600d
                ? T($"{System.Math.Round(seconds / 60d)} 分钟", $"{System.Math.Round(seconds / 60d)} 分鐘",
                    $"{System.Math.Round(seconds / 60d)} 分", $"{System.Math.Round(seconds / 60d)} min",
                    $"{System.Math.Round(seconds / 60d)}분")
                : T($"{seconds / 3600d:0.#} 小时", $"{seconds / 3600d:0.#} 小時", $"{seconds / 3600d:0.#} 時間",
                    $"{seconds / 3600d:0.#} h", $"{seconds / 3600d:0.#}시간");

    /// <summary>一条提示：标题、正文、是不是错误，以及旁边的符号。</summary>
    public sealed record Notice(string Title, string Body, bool IsError = false)
    {
        /// <summary>
        /// Derived from IsError only when no initializer sets Sign; object initializers and
        /// with-expressions override it, as For and Signed do. A copy made with with keeps the
        /// source's Sign rather than recomputing it from a changed IsError.
        /// </summary>
        public NoticeSign Sign { get; init; } = IsError ? NoticeSign.Alert : NoticeSign.Info;
    }

    /// <summary>演示用的一段话：说的、原文、逐字、整理后，以及几句混着语言的话。</summary>
    public sealed record DemoTexts(string Said, string Raw, string Verbatim, string Clean, string[] Mixed);
}
