/*
 * Picks one of four interface languages and turns pipeline states, errors, menu entries, keyed
 * table entries, dates and demo samples into wording for that language. Use stores the choice in
 * the shared static Current. Every other member reads Current on each call, through T or by
 * indexing a table row, so a string built before a language change stays in the old language. For
 * builds a Notice from a DictationError, and its advice names the key that settings supply through
 * RedoKey, or points at the tray menu when that key is null. The format helpers at the end use
 * decimal units and never report less than 1 MB or 1 KB.
 */
using Weldevo.Core.Pipeline;
using Weldevo.Core.Text;
using System.Globalization;

namespace Weldevo.App;

/// <summary>
/// 界面文字按系统界面语言来：简体、繁体、日语，其他一律英语。
/// </summary>
public static class Ui
{
    /// <summary>
    /// The order of these values is a contract: Text indexes each table row by (int)Current, so
    /// ZhHans=0, ZhHant=1, Ja=2 and En=3 must match the column order of every row.
    /// </summary>
    public enum Lang { ZhHans, ZhHant, Ja, En }

    /// <summary>
    /// Keyed text tables, each value a row of four strings in Lang order; Text and HasText search
    /// this table first.
    /// </summary>
    private static readonly Dictionary<string, string[]> Texts = new();
    /// <summary>
    /// Searched last by Text and HasText, so a key that also exists in Texts or WelcomeTexts is
    /// shadowed here.
    /// </summary>
    private static readonly Dictionary<string, string[]> VersionTexts = new();
    /// <summary>
    /// Searched second, between Texts and VersionTexts.
    /// </summary>
    private static readonly Dictionary<string, string[]> WelcomeTexts = new();

    /// <summary>
    /// Shared by every localized member below; stays Simplified Chinese until Use runs.
    /// </summary>
    public static Lang Current { get; private set; } = Lang.ZhHans;

    /// <summary>
    /// Passing null follows the system UI culture; any other value, even an unrecognized one, is
    /// resolved by the same rules.
    /// </summary>
    public static void Use(string? setting)
    {
        // The invariant culture's name is empty, which matches no rule and ends as English.
        var code = setting ?? CultureInfo.CurrentUICulture.Name;
        // Exact tags come first, then case-insensitive prefix checks, with the Traditional checks
        // ahead of the plain "zh" prefix so "zh-HK" or "zh-Hant-TW" is not taken as Simplified.
        // Examples: "zh-CN" gives ZhHans, "ja-JP" gives Ja, "fr-FR" gives En.
        Current = code switch
        {
            "zh-Hans" => Lang.ZhHans,
            "zh-Hant" => Lang.ZhHant,
            "ja" => Lang.Ja,
            "en" => Lang.En,
            _ => code.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase)
                 || code.StartsWith("zh-HK", StringComparison.OrdinalIgnoreCase)
                 || code.StartsWith("zh-MO", StringComparison.OrdinalIgnoreCase)
                 || code.Contains("Hant", StringComparison.OrdinalIgnoreCase) ? Lang.ZhHant
               : code.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? Lang.ZhHans
               : code.StartsWith("ja", StringComparison.OrdinalIgnoreCase) ? Lang.Ja
               : Lang.En,
        };
    }

    /// <summary>
    /// All four arguments, interpolations included, are built before one is chosen; En is the
    /// default arm, so any Lang value not listed reads as English.
    /// </summary>
    private static string T(string hans, string hant, string ja, string en) => Current switch
    {
        Lang.ZhHans => hans,
        Lang.ZhHant => hant,
        Lang.Ja => ja,
        _ => en,
    };

    /// <summary>
    /// The three CJK languages show the Chinese name ahead of Weldevo; English shows only Weldevo.
    /// </summary>
    public static string AppName => T("八耳 Weldevo", "八耳 Weldevo", "八耳 Weldevo", "Weldevo");

    /// <summary>
    /// Statuses not listed return an empty string rather than a localized one.
    /// </summary>
    public static string Status(DictationStatus s) => s switch
    {
        DictationStatus.Listening => T("正在听", "正在聽", "聞き取り中", "Listening"),
        DictationStatus.Transcribing => T("正在识别", "正在辨識", "認識中", "Recognizing"),
        DictationStatus.Cleaning => T("正在整理", "正在整理", "整えています", "Cleaning up"),
        DictationStatus.CleaningVerbatim => T("正在整理（逐字）", "正在整理（逐字）", "整えています（逐語）", "Cleaning up (verbatim)"),
        _ => "",
    };

    /// <summary>
    /// As with Status, a mode not listed returns an empty string.
    /// </summary>
    public static string ModeName(DictationMode m) => m switch
    {
        DictationMode.Verbatim => T("逐字", "逐字", "逐語", "Verbatim"),
        DictationMode.Clean => T("整理", "整理", "整形", "Clean"),
        DictationMode.Raw => T("原文", "原文", "原文", "Raw"),
        _ => "",
    };

    /// <summary>
    /// The error flag wins over the phase, and any phase other than Listening or Busy reads as
    /// idle.
    /// </summary>
    public static string Phase(DictationPhase p, bool error) => error ? T("出错", "出錯", "エラー", "Error") : p switch
    {
        DictationPhase.Listening => T("正在听", "正在聽", "聞き取り中", "Listening"),
        DictationPhase.Busy => T("正在处理", "正在處理", "処理中", "Processing"),
        _ => T("空闲", "閒置", "待機中", "Idle"),
    };

    /// <summary>
    /// Raw copies the last raw text instead of redoing it; Verbatim and any unlisted mode share the
    /// verbatim wording.
    /// </summary>
    public static string MenuRedo(DictationMode m) => m switch
    {
        DictationMode.Clean => T("上一段按整理重出并复制", "上一段按整理重出並複製", "直前の録音を整形し直してコピー", "Redo the last one as Clean and copy"),
        DictationMode.Raw => T("复制上一段原文", "複製上一段原文", "直前の原文をコピー", "Copy the last raw text"),
        _ => T("上一段按逐字重出并复制", "上一段按逐字重出並複製", "直前の録音を逐語でやり直してコピー", "Redo the last one as Verbatim and copy"),
    };

    /// <summary>重出键现在绑着的名字，由设置递进来；给不出名字（null）时，提示指向托盘菜单。</summary>
    public static Func<DictationMode, string?> RedoKey { get; set; } = _ => null;

    /// <summary>贴完之后的"不满意"提示：按重出键，同一段录音换个印法再贴。</summary>
    public static string RedoTipLead => T("不满意？", "不滿意？", "いまいち？", "Not quite right?");
    /// <summary>
    /// Only Raw gets its own action; every other mode is worded as cleaning up.
    /// </summary>
    public static string RedoTipAction(DictationMode redo) => redo switch
    {
        DictationMode.Raw => T("换成原文", "換成原文", "原文に戻す", "use the raw text"),
        _ => T("整理一下", "整理一下", "整形する", "clean it up"),
    };
    public static string MenuSettings => T("设置…", "設定…", "設定…", "Settings…");
    public static string MenuOpenLogs => T("打开录音和日志目录", "開啟錄音和日誌資料夾", "録音とログのフォルダーを開く", "Open recordings and logs");
    public static string MenuExit => T("退出", "結束", "終了", "Exit");

    // --- 通知 ------------------------------------------------------------

    public sealed record Notice(string Title, string Body, bool IsError);

    /// <summary>
    /// The key name appears only in the title; the body points to Settings.
    /// </summary>
    public static Notice HotkeyTaken(string key) => new(
        T($"快捷键 {key} 被别的程序占了", $"快速鍵 {key} 被別的程式占用了", $"ショートカット {key} は別のアプリが使っています", $"{key} is already used by another program"),
        T("在设置里换一个键。", "請在設定裡換一個鍵。", "設定で別のキーに変えてください。", "Choose another key in Settings."),
        IsError: true);

    /// <summary>
    /// keys is inserted into the body only, so the caller must pass it already formatted for
    /// display.
    /// </summary>
    public static Notice Started(string keys) => new(
        T("八耳 Weldevo 已就绪", "八耳 Weldevo 已就緒", "八耳 Weldevo の準備ができました", "Weldevo is ready"),
        T($"按 {keys} 开始说话。笔记本上可能要先打开 Fn 锁。",
          $"按 {keys} 開始說話。筆電可能要先開啟 Fn 鎖。",
          $"{keys} を押して話し始めます。ノート PC では Fn ロックが必要な場合があります。",
          $"Press {keys} to start talking. On laptops you may need Fn Lock."),
        IsError: false);

    /// <summary>
    /// Each error kind maps to a title and body. Kinds that only report an outcome, such as
    /// NoSpeech, Busy or Copied, set IsError false. CleanFailed and ClipboardUnavailable share
    /// RawKept, and TextNotTyped and ElevatedTarget share PasteByHand. The TranscribeFailed body
    /// depends on RedoKey(Clean): a non-null key is named, null points to the tray menu.
    /// CaptureFailed and unknown kinds show e.Detail, or an empty body when it is null.
    /// </summary>
    public static Notice For(DictationError e) => e.Kind switch
    {
        ErrorKind.NoModel => new(
            T("模型还没下载", "模型還沒下載", "モデルがまだダウンロードされていません", "Models are not downloaded yet"),
            T("请先下载模型，再按快捷键。", "請先下載模型，再按快速鍵。", "先にモデルをダウンロードしてください。", "Download the models first, then press the key again."),
            IsError: true),

        ErrorKind.Microphone => new(
            T("麦克风被 Windows 挡住了", "麥克風被 Windows 擋住了", "マイクが Windows にブロックされています", "Windows is blocking the microphone"),
            T("设置 → 隐私和安全性 → 麦克风，打开「让桌面应用访问麦克风」。",
              "設定 → 隱私權與安全性 → 麥克風，開啟「讓傳統型應用程式存取您的麥克風」。",
              "設定 → プライバシーとセキュリティ → マイク で「デスクトップ アプリがマイクにアクセスできるようにする」をオンに。",
              "Settings → Privacy & security → Microphone: turn on \"Let desktop apps access your microphone\"."),
            IsError: true),

        ErrorKind.NoDevice => new(
            T("找不到麦克风", "找不到麥克風", "マイクが見つかりません", "No microphone found"),
            T("请接上麦克风，或在设置里换一个。", "請接上麥克風，或在設定裡換一個。", "マイクを接続するか、設定で選び直してください。", "Connect a microphone or pick another one in Settings."),
            IsError: true),

        ErrorKind.CaptureFailed => new(
            T("录音没有开始", "錄音沒有開始", "録音を開始できませんでした", "Recording did not start"),
            e.Detail ?? "",
            IsError: true),

        ErrorKind.NoSpeech => new(
            T("没听到说话", "沒聽到說話", "音声が聞き取れませんでした", "No speech heard"),
            T("什么也没贴。", "什麼也沒貼。", "何も貼り付けていません。", "Nothing was pasted."),
            IsError: false),

        ErrorKind.TranscribeFailed => new(
            T($"识别失败：{Reason(e.Failure)}", $"辨識失敗：{Reason(e.Failure)}", $"認識に失敗しました：{Reason(e.Failure)}", $"Recognition failed: {Reason(e.Failure)}"),
            RedoKey(DictationMode.Clean) is { } key1
                ? T($"录音还在：回到要贴的地方，按 {key1} 再来一次。",
                    $"錄音還在：回到要貼的地方，按 {key1} 再來一次。",
                    $"録音は残っています。貼り付けたい場所で {key1} を押すと、やり直せます。",
                    $"The recording is kept: go back to where you were typing and press {key1} to try again.")
                : T("录音还在，可以在托盘菜单里重出。", "錄音還在，可以在系統匣選單裡重出。", "録音は残っています。トレイのメニューからやり直せます。", "The recording is kept: redo it from the tray menu."),
            IsError: true),

        ErrorKind.NoText => new(
            T("没识别出文字", "沒辨識出文字", "文字を認識できませんでした", "No text recognized"),
            T("什么也没贴。", "什麼也沒貼。", "何も貼り付けていません。", "Nothing was pasted."),
            IsError: false),

        ErrorKind.CleanFailed => new(
            T($"整理失败：{Reason(e.Failure)}", $"整理失敗：{Reason(e.Failure)}", $"整形に失敗しました：{Reason(e.Failure)}", $"Cleanup failed: {Reason(e.Failure)}"),
            RawKept,
            IsError: true),

        ErrorKind.VerbatimSubstituted => new(
            T("逐字：没用模型的稿，贴的是规则版", "逐字：沒用模型的稿，貼的是規則版", "逐語：モデルの案は使わず、ルール版を貼りました", "Verbatim: pasted the rule-based version"),
            T($"{Why(e)}。口头禅可能没删干净。", $"{Why(e)}。口頭禪可能沒刪乾淨。", $"{Why(e)}。フィラーが残っているかもしれません。", $"{Why(e)}. Some fillers may remain."),
            IsError: false),

        ErrorKind.ModelNotReady => new(
            T("整理模型还在下载，先贴了原文", "整理模型還在下載，先貼了原文", "整形モデルはダウンロード中のため、原文を貼りました", "The cleanup model is still downloading, so the raw text was pasted"),
            T("下完会通知你；在那之前 F9 照常能用。", "下完會通知你；在那之前 F9 照常能用。", "終わったらお知らせします。それまでも F9 は使えます。", "You'll be told when it's done; F9 works meanwhile."),
            IsError: false),

        ErrorKind.LanguageChanged => new(
            T("整理：结果被翻译了，贴的是逐字稿", "整理：結果被翻譯了，貼的是逐字稿", "整形：結果が翻訳されたため、逐語版を貼りました", "Cleanup: the result was translated, so the verbatim text was pasted"),
            T("整理没贴：它换成了你没说的语言。", "整理沒貼：它換成了你沒說的語言。", "整形結果は話していない言語になっていたので使いませんでした。", "The cleanup came back in a language you did not speak."),
            IsError: false),

        ErrorKind.NotEnoughGpu => new(
            T("这台电脑不支持整理，贴的是逐字稿", "這台電腦不支援整理，貼的是逐字稿", "この PC は整形に対応していないため、逐語版を貼りました", "This PC does not do cleanup, so the verbatim text was pasted"),
            T("显存不够放整理模型，用的是轻量版。显卡够的话可以在设置 → 模型里换。",
              "顯示記憶體不夠放整理模型，用的是輕量版。顯示卡夠的話可以在設定 → 模型裡更換。",
              "VRAM が足りないため、ライト版のモデルを使っています。十分な GPU があれば、設定 → モデルで変更できます。",
              "There is not enough graphics memory for the cleanup model, so the light one is used. Settings → Models can change it."),
            IsError: false),

        ErrorKind.TextNotTyped => new(
            T("没能自动粘贴", "沒能自動貼上", "自動で貼り付けられませんでした", "Could not paste automatically"),
            PasteByHand,
            IsError: true),

        ErrorKind.ElevatedTarget => new(
            T("这个窗口以管理员身份运行，按键进不去", "這個視窗以系統管理員身分執行，按鍵進不去", "管理者として実行中のウィンドウにはキーを送れません", "This window runs as administrator"),
            PasteByHand,
            IsError: true),

        ErrorKind.ClipboardUnavailable => new(
            T("剪贴板被别的程序占着", "剪貼簿被別的程式占用", "クリップボードが別のアプリに使われています", "The clipboard is busy"),
            RawKept,
            IsError: true),

        ErrorKind.Busy => new(
            T("正在忙", "正在忙", "処理中です", "Busy"),
            T("等这一段处理完再试。", "等這一段處理完再試。", "この録音の処理が終わってからもう一度。", "Try again when this recording is done."),
            IsError: false),

        ErrorKind.NothingToRedo => new(
            T("还没有上一段", "還沒有上一段", "直前の録音がありません", "Nothing to redo yet"),
            T("先说一段话。", "先說一段話。", "まず何か話してください。", "Dictate something first."),
            IsError: false),

        ErrorKind.Copied => new(
            T("已复制到剪贴板", "已複製到剪貼簿", "クリップボードにコピーしました", "Copied to the clipboard"),
            T("回到要贴的地方按 Ctrl+V。", "回到要貼的地方按 Ctrl+V。", "貼り付けたい場所で Ctrl+V を押してください。", "Go back to where you want it and press Ctrl+V."),
            IsError: false),

        _ => new(
            T("出了意外的错误", "發生意外的錯誤", "予期しないエラー", "Unexpected error"),
            e.Detail ?? "",
            IsError: true),
    };

    /// <summary>
    /// Evaluated on each read, so it follows both the current language and the current RedoKey
    /// binding. With no key, the tray menu entry it quotes is the same wording that MenuRedo gives
    /// for Raw.
    /// </summary>
    private static string RawKept => RedoKey(DictationMode.Raw) is { } key
        ? T($"原文已留下：回到要贴的地方按 {key} 贴原文。",
            $"原文已留下：回到要貼的地方按 {key} 貼上原文。",
            $"原文は残っています。貼り付けたい場所で {key} を押すと原文が入ります。",
            $"The raw text is kept: go back to where you were typing and press {key}.")
        : T("原文已留下，可以在托盘菜单里「复制上一段原文」。",
            "原文已留下，可以在系統匣選單「複製上一段原文」。",
            "原文は残っています。トレイの「直前の原文をコピー」で取り出せます。",
            "The raw text is kept: use \"Copy the last raw text\" in the tray menu.");

    /// <summary>
    /// Shared by the two paste failures; the wording presumes the text already sits on the
    /// clipboard.
    /// </summary>
    private static string PasteByHand =>
        T("文字在剪贴板里，请按 Ctrl+V 手动粘贴。",
          "文字在剪貼簿裡，請按 Ctrl+V 手動貼上。",
          "文字はクリップボードにあります。Ctrl+V で貼り付けてください。",
          "The text is on the clipboard: press Ctrl+V to paste it.");

    /// <summary>失败原因，说成谁都看得懂的话。</summary>
    private static string Reason(Failure? f) => f?.Reason switch
    {
        FailureReason.OutOfMemory => T("显存不够", "顯示記憶體不足", "VRAM が足りません", "not enough GPU memory"),
        FailureReason.LoadFailed => T("模型没能加载", "模型無法載入", "モデルを読み込めませんでした", "the model could not be loaded"),
        FailureReason.LoadTimedOut => T("模型加载超时", "模型載入逾時", "モデルの読み込みがタイムアウトしました", "loading the model timed out"),
        FailureReason.DecodeFailed => T("没有完成", "沒有完成", "完了しませんでした", "it did not finish"),
        FailureReason.HttpError => T($"出错（HTTP {f!.HttpStatus}）", $"出錯（HTTP {f!.HttpStatus}）", $"エラー（HTTP {f!.HttpStatus}）", $"error (HTTP {f!.HttpStatus})"),
        FailureReason.EmptyOutput => T("结果是空的", "結果是空的", "結果が空でした", "the result was empty"),
        FailureReason.LooksUnrelated => T("结果不像原话", "結果不像原話", "結果が元の発話と違いすぎます", "the result does not look like what you said"),
        _ => "?",
    };

    /// <summary>逐字把模型的稿扔掉的原因；没有的话就说失败原因。</summary>
    private static string Why(DictationError e) => e.Rejection?.Kind switch
    {
        VerbatimRejectionKind.Empty => T("模型的稿是空的", "模型的稿是空的", "モデルの案が空でした", "the model returned nothing"),
        VerbatimRejectionKind.UnbackedWords => T("模型加了原话里没有的字", "模型加了原話裡沒有的字", "モデルが元にない言葉を足しました", "the model added words you did not say"),
        VerbatimRejectionKind.Reordered => T("模型改了语序", "模型改了語序", "モデルが語順を変えました", "the model reordered your words"),
        VerbatimRejectionKind.OverlongRun => T("模型删掉了原话", "模型刪掉了原話", "モデルが発話の一部を削除しました", "the model dropped part of what you said"),
        _ => Reason(e.Failure),
    };

    /// <summary>
    /// Looks in Texts, then WelcomeTexts, then VersionTexts, and the first hit wins. With Current =
    /// Ja, the row's entry at index 2 is returned, so every row must hold four entries. A key found
    /// in none of the tables comes back as "[key]", which leaves the gap visible on screen instead
    /// of throwing.
    /// </summary>
    public static string Text(string key) => Texts.TryGetValue(key, out var row) || WelcomeTexts.TryGetValue(key, out row) || VersionTexts.TryGetValue(key, out row)
        ? row[(int)Current]
        : $"[{key}]";

    /// <summary>带格式参数的文案。</summary>
    public static string Text(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, Text(key), args);
    /// <summary>
    /// Checks the same three tables as Text, so it is true exactly when Text would not fall back to
    /// the bracketed key.
    /// </summary>
    public static bool HasText(string key) => Texts.ContainsKey(key) || WelcomeTexts.ContainsKey(key) || VersionTexts.ContainsKey(key);

    /// <summary>本地化的发布日：英文写月份名，其他写"年月日"。</summary>
    public static string ReleaseDate(string isoDate)
    {
        // Only the exact yyyy-MM-dd form parses; anything else, including an empty string, is
        // returned unchanged.
        if (!DateTime.TryParseExact(isoDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return isoDate;

        // English always uses en-US abbreviated month names, whatever the system culture. Both
        // Chinese variants and Japanese share one pattern with year, month and day characters and
        // no zero padding.
        return Current == Lang.En
            ? date.ToString("MMM d, yyyy", CultureInfo.GetCultureInfo("en-US"))
            : date.ToString("yyyy年M月d日", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The resource name is built from LanguageTag, so Current = Ja gives
    /// "Changelog.changelog.ja.txt" and the resource set must use the same tags.
    /// </summary>
    public static string ChangelogResource => $"Changelog.changelog.{LanguageTag(Current)}.txt";

    /// <summary>
    /// Said is the spoken input, and Raw, Verbatim and Clean show what each mode makes of it.
    /// Verbatim drops the leading fillers, while Clean resolves the self-correction into a list.
    /// Mixed holds single sentences in several languages.
    /// </summary>
    public sealed record DemoTexts(string Said, string Raw, string Verbatim, string Clean, string[] Mixed);

    /// <summary>
    /// Switches on a tag string, not on Lang. Anything other than "zh-Hant", "ja" or "en",
    /// including "zh-Hans" and null, falls through to Simplified Chinese, so LanguageTag output can
    /// be passed straight in.
    /// </summary>
    public static DemoTexts Demo(string language) => language switch
    {
        "zh-Hant" => new(
            "嗯，那個，明天下午三點開會，不對，是四點。要帶的東西有電腦、充電器，還有上次的資料，幫我列成清單。",
            "嗯，那個，明天下午三點開會，不對，是四點。要帶的東西有電腦、充電器，還有上次的資料，幫我列成清單。",
            "明天下午三點開會，不對，是四點。要帶的東西有電腦、充電器，還有上次的資料，幫我列成清單。",
            "- 時間：明天下午四點\n- 要帶的東西：電腦、充電器、上次的資料",
            ["今天的會議改到下午了。", "Let's meet at four.", "よろしくお願いします。"]),
        "ja" => new(
            "えーと、次の会議は月曜日、あ、いや、火曜日です。持ち物はパソコンと充電器、それから前回の資料です。リストにまとめてください。",
            "ええと、次の会議は月曜日。いや、火曜日です。持ち物はパソコンと充電器、それから前回の資料です。リストにまとめてください。",
            "次の会議は月曜日。いや、火曜日です。持ち物はパソコンと充電器、それから前回の資料です。リストにまとめてください。",
            "- 次の会議は火曜日\n- 持ち物：パソコン、充電器、前回の資料",
            ["今日の会議は午後に変更です。", "Let's meet at four.", "谢谢大家。"]),
        "en" => new(
            "Um, so the meeting tomorrow starts at three, no wait, at four. Please bring your laptop, the charger, and uh, the notes from last time. Put that in a list.",
            "Um. So the meeting tomorrow starts at three. No, wait. At four. Please bring your laptop, the charger, and the notes from last time. Put that in a list.",
            "So the meeting tomorrow starts at three. No, wait. At four. Please bring your laptop, the charger, and the notes from last time. Put that in a list.",
            "- The meeting tomorrow starts at four.\n- Please bring your laptop, the charger, and the notes from last time.",
            ["Let's meet at four.", "谢谢。", "ありがとう。"]),
        _ => new(
            "嗯，那个，明天下午三点开会，不对，是四点。要带的东西有电脑、充电器，还有上次的资料，帮我列成清单。",
            "嗯，那个，明天下午三点开会，不对，是四点。要带的东西有电脑、充电器，还有上次的资料，帮我列成清单。",
            "明天下午三点开会，不对，是四点。要带的东西有电脑、充电器，还有上次的资料，帮我列成清单。",
            "- 时间：明天下午四点\n- 要带的东西：电脑、充电器、上次的资料",
            ["今天的会议改到下午了。", "Let's meet at four.", "よろしくお願いします。"]),
    };

    /// <summary>
    /// Produces exactly the tags that Use matches in its first arms, so passing the result back to
    /// Use yields the same Lang. ZhHans is the default arm.
    /// </summary>
    public static string LanguageTag(Lang lang) => lang switch
    {
        Lang.ZhHant => "zh-Hant",
        Lang.Ja => "ja",
        Lang.En => "en",
        _ => "zh-Hans",
    };

    // --- 格式 ------------------------------------------------------------

    /// <summary>模型的大小：不到 1 GB 按 MB 说，最少 1 MB。</summary>
    public static string Size(long bytes) =>
        bytes >= 1_000_000_000 ? $"{bytes / 1e9:0.0} GB" : $"{Math.Max(1L, bytes / 1_000_000L)} MB";

    /// <summary>下载的速度：不到 1 MB 按 KB 说，最少 1 KB。</summary>
    public static string Speed(double bytesPerSecond) =>
        bytesPerSecond >= 1_000_000 ? $"{bytesPerSecond / 1e6:0.0} MB" : $"{Math.Max(1, bytesPerSecond / 1000):0} KB";

    /// <summary>单段听写的时长，按分钟或小时说。</summary>
    public static string Duration(double seconds) => seconds switch
    {
        < 90 => T("1 分钟", "1 分鐘", "1 分", "1 min"),
        < 3600 => T($"{Math.Round(seconds / 60)} 分钟", $"{Math.Round(seconds / 60)} 分鐘", $"{Math.Round(seconds / 60)} 分", $"{Math.Round(seconds / 60)} min"),
        _ => T($"{seconds / 3600:0.#} 小时", $"{seconds / 3600:0.#} 小時", $"{seconds / 3600:0.#} 時間", $"{seconds / 3600:0.#} h"),
    };
}
