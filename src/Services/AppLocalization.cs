/*
 * Supplies every user-facing string in two languages, Simplified Chinese and US English, from one
 * in-memory table with ordinal, case-sensitive keys. A single static current-language value,
 * starting as zh-CN, decides which half of each pair T returns. SetLanguage is the only writer of
 * that value and always stores one of the two codes produced by NormalizeLanguage. F adds
 * composite formatting on top of T, while GetStringsFor and AllKeys read the same table without
 * consulting the current language. When the language actually changes, LanguageChanged fires after
 * the new value is stored, so handlers that call T or F inside the event already get the new text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CynoTra.Services {
    /// <summary>
    /// Static holder with no instances; its only state is the current-language field and the table,
    /// shared by every caller in the process. Strings returned by T or F are plain snapshots taken
    /// at call time, so text already shown keeps its old language until the caller asks again, for
    /// example in response to LanguageChanged.
    /// </summary>
    public static class AppLocalization {
        /// <summary>
        /// Code for Simplified Chinese, and also the fallback NormalizeLanguage returns for any
        /// input that is not en-US, including null, empty, or other locales such as "en-GB".
        /// </summary>
        public const string ZhCn = "zh-CN";
        /// <summary>
        /// Code for US English; it is the only other value the current language can hold, and the
        /// exact value NormalizeLanguage hands back whatever casing the caller used.
        /// </summary>
        public const string EnUs = "en-US";

        /// <summary>
        /// Named constants for keys that code passes to T; each value is the key itself.
        /// </summary>
        public static class StrKey {
            /// <summary>
            /// Each constant's value must match an Entries key character for character, because
            /// Entries compares ordinally. A mismatch still compiles, but T then returns the key
            /// text itself, for example "Str_BtnMergeImport" instead of "Merge Import...". Only
            /// four keys have named constants here.
            /// </summary>
            public const string BtnMergeImport = "Str_BtnMergeImport";
            public const string BtnReplaceImport = "Str_BtnReplaceImport";
            /// <summary>
            /// Resolves through T like any literal key, giving "Notice" in English; the constant
            /// and the literal "Str_PromptTitle" are interchangeable.
            /// </summary>
            public const string PromptTitle = "Str_PromptTitle";
            /// <summary>
            /// The matching template has no placeholders, so it can go straight to T; passing it to
            /// F with arguments would simply leave them unused.
            /// </summary>
            public const string MsgClearConfirm = "Str_MsgClearConfirm";
        }

        /// <summary>
        /// Starts as zh-CN, so T returns Chinese until SetLanguage is called with en-US. Only
        /// SetLanguage assigns this field, and only with a normalized value, so it always equals
        /// one of the two constants exactly.
        /// </summary>
        private static string _currentLanguage = ZhCn;

        /// <summary>
        /// Always either "zh-CN" or "en-US" in exactly that casing, never the raw string a caller
        /// passed to SetLanguage.
        /// </summary>
        public static string CurrentLanguage => _currentLanguage;
        
        /// <summary>
        /// True only while the current code is en-US. T reads this on every lookup, so a language
        /// switch takes effect on the very next call.
        /// </summary>
        public static bool IsEnglish => string.Equals(_currentLanguage, EnUs, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Raised by SetLanguage with a null sender, since there is no instance, and the new
        /// normalized code as the argument. Handlers run synchronously on the thread that called
        /// SetLanguage. Being static, the event keeps each subscribed delegate, and the object it
        /// targets, reachable until it is removed with -=.
        /// </summary>
        public static event EventHandler<string> LanguageChanged;

        /// <summary>
        /// Maps any input onto one of the two supported codes: trimmed, case-insensitive "en-US"
        /// gives EnUs, everything else gives ZhCn. For example, " EN-us " becomes "en-US", while
        /// "en", "en-GB", "" and null all become "zh-CN". There is no error path; unknown codes
        /// select Chinese.
        /// </summary>
        public static string NormalizeLanguage(string language) {
            // The null-conditional keeps null as null instead of throwing, and string.Equals with
            // a null first argument returns false, which routes null to the Chinese branch.
            string normalized = language?.Trim();
            // The result is always one of the two constants, never the caller's string, which is
            // why SetLanguage and GetStringsFor can compare it ordinally.
            return string.Equals(normalized, EnUs, StringComparison.OrdinalIgnoreCase) ? EnUs : ZhCn;
        }

        /// <summary>
        /// Input goes through NormalizeLanguage first. So SetLanguage("fr-FR") while already in
        /// Chinese does nothing and raises no event, while SetLanguage("fr-FR") while in English
        /// switches to Chinese.
        /// </summary>
        public static void SetLanguage(string language) {
            string normalized = NormalizeLanguage(language);
            // Returning early on equal values means the event fires only on a real change: calling
            // SetLanguage("en-US") twice raises LanguageChanged once. An ordinal comparison
            // suffices because both sides are normalized constants.
            if (string.Equals(_currentLanguage, normalized, StringComparison.Ordinal)) return;
            // The field is written before the event is raised, so handlers that call T, F,
            // IsEnglish or CurrentLanguage already see the new language. Swapping these two lines
            // would make handlers render the old text.
            _currentLanguage = normalized;
            // The null-conditional skips the call when nothing is subscribed. An exception thrown
            // by a handler propagates out of SetLanguage after the field has already changed, and
            // later handlers in the invocation list do not run.
            LanguageChanged?.Invoke(null, normalized);
        }

        /// <summary>
        /// Resolves a key to text in the current language. A key absent from Entries comes back
        /// unchanged, so T("Str_Unknown") returns "Str_Unknown" and a missing entry shows up as its
        /// raw key rather than an exception. A null key makes Dictionary.TryGetValue throw
        /// ArgumentNullException.
        /// </summary>
        public static string T(string key) {
            // Lookup is ordinal and case-sensitive: "str_cancel" misses and is returned as is,
            // while "Str_Cancel" yields "Cancel" or its Chinese counterpart.
            if (!Entries.TryGetValue(key, out var tuple)) return key;
            // IsEnglish is read at each call, so the same key returns different text before and
            // after SetLanguage. For example, T("Str_Save") gives "Save" once en-US is active.
            return IsEnglish ? tuple.En : tuple.Zh;
        }

        /// <summary>
        /// Fills the template from T with args via string.Format. With en-US, F("Str_TimeMinAgo",
        /// 5) gives "5m ago", and F("Str_ToastShotCopied", 1920, 1080) gives "Screenshot copied
        /// 1920×1080 ✓". A template that references an index beyond args.Length, such as {2} in
        /// Str_FooterCountFormat with only two arguments, throws FormatException, while surplus
        /// arguments are ignored.
        /// </summary>
        public static string F(string key, params object[] args) {
            // Numbers and dates in args follow CultureInfo.CurrentCulture, which this class never
            // changes, not the language chosen with SetLanguage. A missing key falls back to the
            // key text, which has no placeholders, so the args are then dropped. Any template
            // containing literal braces would need them doubled as {{ and }} to get through
            // string.Format.
            return string.Format(CultureInfo.CurrentCulture, T(key), args);
        }

        /// <summary>
        /// Lists every key with its text for the requested language without touching the current
        /// language; GetStringsFor("en-US") yields ("Str_Cancel", "Cancel") among its pairs. The
        /// language is normalized as in SetLanguage, so an unrecognized code yields the Chinese
        /// column. Because the method uses yield return, none of its body, including normalization,
        /// runs until the result is first enumerated, and each enumeration walks the table again.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> GetStringsFor(string language) {
            // An ordinal comparison is enough because NormalizeLanguage returns the exact
            // constant.
            bool en = string.Equals(NormalizeLanguage(language), EnUs, StringComparison.Ordinal);
            // Each dictionary entry is a KeyValuePair whose value is the (Zh, En) tuple; nested
            // deconstruction splits it into key, zh and enTxt in one step. The pairs come out in
            // the dictionary's enumeration order, which Dictionary does not promise to be
            // insertion order.
            foreach (var (key, (zh, enTxt)) in Entries) {
                // The flag is computed once before the loop, so every pair in one enumeration
                // comes from the same column.
                yield return new KeyValuePair<string, string>(key, en ? enTxt : zh);
            }
        }

        /// <summary>
        /// Exposes the table's key collection directly rather than a copy, so its Count equals the
        /// number of entries. Callers can read and iterate it but cannot add or remove keys through
        /// this interface.
        /// </summary>
        public static IReadOnlyCollection<string> AllKeys => Entries.Keys;

        /// <summary>
        /// Each key maps to a (Zh, En) pair, Chinese first and English second, and both T and
        /// GetStringsFor rely on that order. Keys are case-sensitive and culture-independent under
        /// StringComparer.Ordinal. Because the initializer uses indexer assignments, a repeated key
        /// would overwrite the earlier pair instead of throwing. Both texts of a pair must keep the
        /// same placeholder indices, since F passes the same args to either. File-filter entries
        /// keep the description|pattern segment layout of dialog Filter strings, so both languages
        /// need equal segment counts.
        /// </summary>
        private static readonly Dictionary<string, (string Zh, string En)> Entries = new(StringComparer.Ordinal)  {
            ["Str_GlobalScope"] = ("全局通用", "Global"),
            ["Str_Cancel"] = ("取消", "Cancel"),
            ["Str_Save"] = ("保存", "Save"),
            ["Str_Close"] = ("关闭", "Close"),
            ["Str_Delete"] = ("删除", "Delete"),
            ["Str_Edit"] = ("编辑...", "Edit..."),
            ["Str_PromptTitle"] = ("提示", "Notice"),
            ["Str_ErrorTitle"] = ("错误", "Error"),
            ["Str_SwitchAppTooltip"] = ("切换软件", "Switch App"),
            ["Str_UnpinWindowsTooltip"] = ("取消窗口置顶", "Unpin Windows"),
            ["Str_ModeHorizontal"] = ("横向工具条", "Horizontal Bar"),
            ["Str_ModeVertical"] = ("纵向工具条", "Vertical Bar"),
            ["Str_ModeStandard"] = ("完整面板", "Standard Panel"),
            ["Str_Settings"] = ("偏好设置", "Preferences"),
            ["Str_HideToTray"] = ("隐藏到托盘", "Hide to Tray"),
            ["Str_SaveClipBtn"] = ("＋ 存入当前剪贴板", "+ Save Clipboard"),
            ["Str_SaveClipGlobalBtn"] = ("＋ 存入剪贴板到全局", "+ Save to Global"),
            ["Str_SaveClipTooltip"] = ("存入当前剪贴板", "Save Clipboard"),
            ["Str_ScreenshotTooltip"] = ("屏幕截图", "Screenshot"),
            ["Str_NewSnippetTooltip"] = ("新建片段", "New Snippet"),
            ["Str_TabCurrentApp"] = ("当前软件", "Current"),
            ["Str_TabGlobal"] = ("全局通用", "Global"),
            ["Str_TabAll"] = ("全部记录", "All"),
            ["Str_TabScreenshots"] = ("截图记录", "Captures"),
            ["Str_SearchPlaceholder"] = ("搜索", "Search"),
            ["Str_FilterAll"] = ("全部", "All"),
            ["Str_FilterText"] = ("文本", "Text"),
            ["Str_FilterImage"] = ("图片", "Image"),
            ["Str_FilterFiles"] = ("文件", "Files"),
            ["Str_FilterOther"] = ("其他", "Other"),
            ["Str_FilterFavorites"] = ("收藏", "Favorites"),
            ["Str_FilterFavoritesTooltip"] = ("仅显示已收藏条目", "Show favorites only"),
            ["Str_FavoriteAdd"] = ("收藏", "Favorite"),
            ["Str_FavoriteRemove"] = ("取消收藏", "Unfavorite"),
            ["Str_FavoritesScope"] = ("收藏内容", "Favorites"),
            ["Str_EmptyFavoritesTitle"] = ("暂无收藏内容", "No Favorites Yet"),
            ["Str_EmptyFavoritesHint"] = ("点击任意条目的 ★ 或右键即可加入收藏", "Click ★ on any clip or right-click to favorite"),
            ["Str_ToastFavorited"] = ("已加入收藏 ★", "Added to Favorites ★"),
            ["Str_ToastUnfavorited"] = ("已取消收藏", "Removed from Favorites"),
            ["Str_AutoPaste"] = ("点击直贴", "Auto-Paste"),
            ["Str_AutoPasteTooltip"] = ("单击条目后自动粘贴", "Paste immediately on click"),
            ["Str_EmptyTitle"] = ("暂无内容", "No Clips Yet"),
            ["Str_EmptyHint"] = ("点击「＋」存入剪贴板", "Click '+' to save clipboard"),
            ["Str_EmptyCompactH"] = ("点 ＋ 存入剪贴板", "Click + to save"),
            ["Str_EmptyCompactV"] = ("暂无条目", "Empty"),
            ["Str_DragMoveTooltip"] = ("按住拖动", "Drag to move"),
            ["Str_ResizeWindowTooltip"] = ("拖动调整大小", "Drag to resize"),
            ["Str_ResizeWidthTooltip"] = ("左右拖动调整宽度", "Drag to resize width"),
            ["Str_ResizeHeightTooltip"] = ("上下拖动调整高度", "Drag to resize height"),
            ["Str_EditItemTooltip"] = ("编辑", "Edit"),
            ["Str_DeleteItemTooltip"] = ("删除", "Delete"),
            ["Str_CopiedShort"] = ("已复制 ✓", "Copied ✓"),
            ["Str_CollapseHandleTooltip"] = ("滑入或点击展开 502Clip", "Hover or click to expand 502Clip"),
            ["Str_AutoFollowOn"] = ("自动跟随前台软件", "Auto-follow active app"),
            ["Str_AutoFollowOff"] = ("已锁定当前软件", "Locked to current app"),
            ["Str_LockExpandOn"] = ("常驻展开", "Keep expanded"),
            ["Str_LockExpandOff"] = ("贴边自动收缩", "Auto-hide on edge"),
            ["Str_PinGlobalUnpin"] = ("取消全局置顶", "Unpin from Global"),
            ["Str_PinAppUnpin"] = ("取消软件置顶", "Unpin from App"),
            ["Str_PinToApp"] = ("置顶到当前软件", "Pin to Current App"),
            ["Str_FooterCountFormat"] = ("{0} · {1} 条 · {2}", "{0} · {1} items · {2}"),
            ["Str_FooterAutoPaste"] = ("单击直贴", "Auto-Paste"),
            ["Str_FooterCopyOnly"] = ("单击复制", "Click to Copy"),
            ["Str_AllRecords"] = ("全部记录", "All Clips"),
            ["Str_TypeText"] = ("文本", "Text"),
            ["Str_TypeCode"] = ("代码", "Code"),
            ["Str_TypeImage"] = ("图片", "Image"),
            ["Str_TypeFiles"] = ("文件", "Files"),
            ["Str_TypeRichText"] = ("富文本", "Rich Text"),
            ["Str_TypeCustom"] = ("自定义", "Custom"),
            ["Str_TimeJustNow"] = ("刚刚", "Just now"),
            ["Str_TimeMinAgo"] = ("{0} 分钟前", "{0}m ago"),
            ["Str_TimeHourAgo"] = ("{0} 小时前", "{0}h ago"),
            ["Str_TimeYesterday"] = ("昨天 {0}", "Yesterday {0}"),
            ["Str_ToastSavedGlobal"] = ("已存入全局通用 ✓", "Saved to Global ✓"),
            ["Str_ToastSavedApp"] = ("已存入「{0}」✓", "Saved to {0} ✓"),
            ["Str_ToastClipboardEmpty"] = ("剪贴板为空", "Clipboard is empty"),
            ["Str_ToastCopiedPlain"] = ("已复制纯文本 ✓", "Copied plain text ✓"),
            ["Str_ToastCopied"] = ("已写入剪贴板 ✓", "Copied ✓"),
            ["Str_ToastPastedPlain"] = ("已纯文本粘贴 ✓", "Pasted plain text ✓"),
            ["Str_ToastPasted"] = ("已直接粘贴 ✓", "Pasted ✓"),
            ["Str_ToastClipboardBusy"] = ("剪贴板正忙，请重试", "Clipboard busy, retry"),
            ["Str_ToastSnippetSaved"] = ("已保存片段 ✓", "Snippet saved ✓"),
            ["Str_ToastItemUpdated"] = ("已更新条目 ✓", "Updated ✓"),
            ["Str_ToastCopiedToApp"] = ("已复制到「{0}」", "Copied to {0}"),
            ["Str_ToastAutoFollowEnabled"] = ("已开启随软件切换", "Auto-follow enabled"),
            ["Str_ToastAutoFollowLocked"] = ("已锁定当前软件", "Locked to current app"),
            ["Str_ToastLockExpanded"] = ("已锁定常驻展开", "Locked expanded"),
            ["Str_ToastAutoCollapse"] = ("已开启贴边收缩", "Auto-hide enabled"),
            ["Str_ToastShotCopied"] = ("截图已复制 {0}×{1} ✓", "Screenshot copied {0}×{1} ✓"),
            ["Str_ToastShotCopyFailed"] = ("写入剪贴板失败", "Failed to copy screenshot"),
            ["Str_ToastShotSavedGlobal"] = ("截图已存入全局通用 ✓", "Screenshot saved to Global ✓"),
            ["Str_ToastShotSavedApp"] = ("截图已存入「{0}」✓", "Screenshot saved to {0} ✓"),
            ["Str_ToastShotSavedPng"] = ("已保存 PNG ✓", "Saved PNG ✓"),
            ["Str_ToastShotFailed"] = ("截图失败，请重试", "Screenshot failed"),
            ["Str_ToastPinnedWindow"] = ("已置顶「{0}」📌", "Pinned {0} 📌"),
            ["Str_ToastUnpinnedWindow"] = ("已取消置顶「{0}」", "Unpinned {0}"),
            ["Str_ToastUnpinnedAll"] = ("已取消全部 {0} 个置顶窗口", "Unpinned all {0} windows"),
            ["Str_ToastPinNeedTarget"] = ("请先切换到目标窗口", "Focus a target window first"),
            ["Str_ToastPinAdminRequired"] = ("管理员窗口需以管理员运行 502Clip", "Run 502Clip as Administrator for elevated windows"),
            ["Str_DropHintPin"] = ("松开即可置顶 · {0}", "Release to pin · {0}"),
            ["Str_DropHintUnpin"] = ("松开取消置顶 · {0}", "Release to unpin · {0}"),
            ["Str_ShotWindowTitle"] = ("502Clip 截图", "502Clip Capture"),
            ["Str_ShotHint"] = ("单击自动捕捉窗口 · 拖拽自由框选 · C 复制色值 · Esc 取消", "Click to snap window · Drag to select · C copies color · Esc cancels"),
            ["Str_ShotSaveToClip"] = ("存入 502Clip", "Save to 502Clip"),
            ["Str_ShotArchive"] = ("收录", "Archive"),
            ["Str_ShotArchiveTooltip"] = ("收录到截图记录", "Save to Captures"),
            ["Str_ShotSavePng"] = ("保存 PNG", "Save PNG"),
            ["Str_ShotSavePngTooltip"] = ("另存为 PNG", "Save as PNG"),
            ["Str_ShotCloseTooltip"] = ("关闭  Esc", "Close  Esc"),
            ["Str_ShotSaveDialogTitle"] = ("保存截图", "Save Screenshot"),
            ["Str_ShotCopiedBadge"] = ("{0} × {1} px · 已复制 ✓", "{0} × {1} px · Copied ✓"),
            ["Str_ShotToolRect"] = ("矩形", "Rectangle"),
            ["Str_ShotToolEllipse"] = ("椭圆", "Ellipse"),
            ["Str_ShotToolArrow"] = ("箭头", "Arrow"),
            ["Str_ShotToolPen"] = ("画笔", "Pen"),
            ["Str_ShotToolMosaic"] = ("马赛克", "Mosaic"),
            ["Str_ShotToolText"] = ("文字", "Text"),
            ["Str_ShotToolStepNumber"] = ("圆圈序号", "Step Number"),
            ["Str_ShotToolFrame"] = ("图片边框", "Image Frame"),
            ["Str_ShotToolOcr"] = ("文字识别", "OCR Text"),
            ["Str_ShotToolUndo"] = ("撤销  Ctrl+Z", "Undo  Ctrl+Z"),
            ["Str_ShotTextHint"] = ("输入文字，Enter 确认", "Type text, Enter to commit"),
            ["Str_ShotFrameNone"] = ("无边框", "None"),
            ["Str_ShotFrameMinimal"] = ("细边", "Border"),
            ["Str_ShotFrameCard"] = ("圆角卡片", "Card"),
            ["Str_ShotFrameElevated"] = ("阴影相框", "Frame"),
            ["Str_ShotOcrRecognizing"] = ("正在识别文字…", "Recognizing text…"),
            ["Str_ShotOcrEmpty"] = ("未识别到文字", "No text recognized"),
            ["Str_ShotOcrUnavailable"] = ("系统未安装 OCR 语言包", "Windows OCR language pack unavailable"),
            ["Str_ShotOcrCopySelected"] = ("复制选中", "Copy Selected"),
            ["Str_ShotOcrCopySelectedCount"] = ("复制选中 ({0})", "Copy ({0})"),
            ["Str_ShotOcrCopyAll"] = ("复制全部", "Copy All"),
            ["Str_ShotOcrSaveClip"] = ("存入 502Clip", "Save Text"),
            ["Str_ShotOcrSplitChars"] = ("拆字", "Chars"),
            ["Str_ShotOcrSmartPhrase"] = ("分词", "Words"),
            ["Str_ShotOcrSelectAll"] = ("全选", "All"),
            ["Str_ShotOcrClear"] = ("清空", "Clear"),
            ["Str_ShotOcrBack"] = ("返回", "Back"),
            ["Str_ShotOcrHint"] = ("单击或拖曳滑选词块 · Esc 返回", "Click or drag across chips · Esc to go back"),
            ["Str_ShotOcrPeekOriginal"] = ("按住看原图", "Hold to Peek"),
            ["Str_ShotOcrSelectedPreview"] = ("已选 {0} 项：{1}", "Selected ({0}): {1}"),
            ["Str_ShotCacheEmptyTitle"] = ("暂无截图记录", "No cached screenshots"),
            ["Str_ShotCacheEmptyHint"] = ("按 Alt+A 截图后点击「收录」即可保存在这里，点击可随时重新编辑", "Click Archive after Alt+A to save screenshots here for re-editing"),
            ["Str_ShotCacheDisabledHint"] = ("截图缓存已在偏好设置中关闭", "Screenshot cache is turned off in Settings"),
            ["Str_ShotCacheSummary"] = ("{0} / {1} MB · {2} 张", "{0} / {1} MB · {2}"),
            ["Str_ShotCacheClearBtn"] = ("清空", "Clear"),
            ["Str_ShotCacheClearConfirm"] = ("确认清空所有缓存截图记录吗？", "Clear all cached screenshots?"),
            ["Str_ShotCacheReEdit"] = ("重新编辑", "Re-edit"),
            ["Str_ShotCacheCopyImg"] = ("复制图片", "Copy Image"),
            ["Str_ShotCacheDelete"] = ("删除记录", "Delete"),
            ["Str_ShotCacheMetaAnnotations"] = ("{0} 处标注", "{0} edits"),
            ["Str_ShotCacheMetaFrame"] = ("边框", "Frame"),
            ["Str_ShotCacheDesktopTarget"] = ("桌面屏幕", "Desktop"),
            ["Str_ShotEditorTitle"] = ("重新编辑截图", "Edit Screenshot"),
            ["Str_ShotEditorSaveCache"] = ("保存更新", "Save Changes"),
            ["Str_ShotEditorCopy"] = ("复制图片", "Copy Image"),
            ["Str_SectionShotCache"] = ("截图缓存", "Screenshot Cache"),
            ["Str_OptEnableShotCache"] = ("启用截图缓存记录", "Enable screenshot cache history"),
            ["Str_LabelShotCacheMaxMb"] = ("最大缓存空间", "Max cache size"),
            ["Str_ShotCacheStatsFmt"] = ("当前占用：{0} · 共 {1} 张", "Used: {0} · {1} captures"),
            ["Str_BtnOpenCacheDir"] = ("打开缓存目录", "Open Cache Folder"),
            ["Str_BtnClearShotCache"] = ("清空截图缓存", "Clear Screenshot Cache"),
            ["Str_ToastOcrCopied"] = ("已复制识别文字", "Copied recognized text"),
            ["Str_ToastOcrSavedApp"] = ("识别文字已存入 {0}", "OCR text saved to {0}"),
            ["Str_ToastOcrSavedGlobal"] = ("识别文字已存入全局通用", "OCR text saved to Global"),
            ["Str_ToastShotCacheUpdated"] = ("已更新截图记录并复制", "Updated cached screenshot & copied"),
            ["Str_ToastShotArchived"] = ("已收录到截图记录", "Saved to Captures"),
            ["Str_ToastShotCacheDisabled"] = ("截图缓存已在设置中关闭", "Screenshot cache is disabled"),
            ["Str_ToastShotCacheCleared"] = ("已清空截图缓存", "Screenshot cache cleared"),
            ["Str_ToastUpdatedFromClipboard"] = ("已用当前剪贴板更新 ✓", "Updated from clipboard ✓"),
            ["Str_ToastMovedToTop"] = ("已置顶排列", "Moved to top"),
            ["Str_ToastMovedToBottom"] = ("已置底排列", "Moved to bottom"),
            ["Str_MenuAutoFollowChecked"] = ("✓ 自动跟随前台软件", "✓ Auto-follow active app"),
            ["Str_MenuAutoFollow"] = ("自动跟随前台软件", "Auto-follow active app"),
            ["Str_MenuGlobalChecked"] = ("✓ 全局通用", "✓ Global"),
            ["Str_MenuAllChecked"] = ("✓ 全部记录", "✓ All Clips"),
            ["Str_MenuScreenshotsChecked"] = ("✓ 截图记录", "✓ Captures"),
            ["Str_MenuCopyFull"] = ("复制原格式", "Copy Original"),
            ["Str_MenuCopyPlain"] = ("复制纯文本", "Copy Plain Text"),
            ["Str_MenuUpdateFromClipboard"] = ("用当前剪贴板更新", "Update from Clipboard"),
            ["Str_MenuMoveToTop"] = ("置顶排列", "Move to Top"),
            ["Str_MenuMoveToBottom"] = ("置底排列", "Move to Bottom"),
            ["Str_MenuEditItem"] = ("编辑标签...", "Edit Item..."),
            ["Str_MenuAddToGlobal"] = ("设为全局通用", "Add to Global"),
            ["Str_MenuRemoveFromGlobal"] = ("移出全局通用", "Remove from Global"),
            ["Str_MenuDeleteItem"] = ("删除标签", "Delete Item"),
            ["Str_MenuPinGlobal"] = ("存入全局通用", "Pin to Global"),
            ["Str_MenuCopyTo"] = ("复制到", "Copy To"),
            ["Str_TrayShowHide"] = ("显示 / 隐藏", "Show / Hide"),
            ["Str_TraySaveClip"] = ("存入剪贴板", "Save Clipboard"),
            ["Str_TrayScreenshot"] = ("屏幕截图", "Screenshot"),
            ["Str_TrayUnpinAll"] = ("取消窗口置顶", "Unpin All Windows"),
            ["Str_TrayDisplayMode"] = ("窗口形态", "Window Mode"),
            ["Str_TrayAutoCapture"] = ("自动监听剪贴板", "Auto-Monitor Clipboard"),
            ["Str_TraySettings"] = ("偏好设置...", "Preferences..."),
            ["Str_TrayOpenDataDir"] = ("打开数据目录", "Open Data Folder"),
            ["Str_TrayExit"] = ("退出", "Quit"),
            ["Str_SettingsTitle"] = ("偏好设置", "Preferences"),
            ["Str_SettingsTabGeneral"] = ("通用", "General"),
            ["Str_SettingsTabPrivacy"] = ("分组与隐私", "Groups & Privacy"),
            ["Str_SettingsTabData"] = ("数据与备份", "Data & Backup"),
            ["Str_SettingsTabAbout"] = ("关于", "About"),
            ["Str_SectionBehavior"] = ("行为", "Behavior"),
            ["Str_OptAutoPaste"] = ("单击条目直接粘贴", "Auto-paste on click"),
            ["Str_OptAutoCapture"] = ("自动监听系统剪贴板", "Automatically capture clipboard"),
            ["Str_OptAutoFollow"] = ("随前台软件切换列表", "Switch list with active app"),
            ["Str_OptTopmostBorder"] = ("置顶窗口显示边框", "Show border on pinned windows"),
            ["Str_OptUnpinOnExit"] = ("退出时取消窗口置顶", "Unpin windows on exit"),
            ["Str_SectionAppearance"] = ("外观", "Appearance"),
            ["Str_LabelLanguage"] = ("界面语言", "Language"),
            ["Str_LabelTheme"] = ("界面主题", "Theme"),
            ["Str_ThemeLight"] = ("浅色", "Light"),
            ["Str_ThemeDark"] = ("深色", "Dark"),
            ["Str_ThemeGlassLight"] = ("磨砂液态玻璃（浅色）", "Liquid Glass (Light)"),
            ["Str_ThemeGlassDark"] = ("磨砂液态玻璃（深色）", "Liquid Glass (Dark)"),
            ["Str_LabelDisplayMode"] = ("窗口形态", "Window Mode"),
            ["Str_LabelDockEdge"] = ("贴边位置", "Dock Edge"),
            ["Str_DockRight"] = ("右侧贴边", "Right Edge"),
            ["Str_DockLeft"] = ("左侧贴边", "Left Edge"),
            ["Str_DockTop"] = ("顶部贴边", "Top Edge"),
            ["Str_DockNone"] = ("自由悬浮", "Floating"),
            ["Str_OptAutoHide"] = ("贴边自动收缩", "Auto-hide when docked"),
            ["Str_LabelCollapseDelay"] = ("收缩延迟", "Collapse Delay"),
            ["Str_LabelEdgeOpacity"] = ("贴边条不透明度", "Edge Strip Opacity"),
            ["Str_LabelGripPet"] = ("拖动桌宠", "Drag Grip Pet"),
            ["Str_GripPetTooltip"] = ("单击投喂 · 滚轮抚摸 · 按住拖动 · 右键切换", "Click to feed · Scroll to pet · Drag to move · Right-click to switch"),
            ["Str_BtnManagePets"] = ("管理与导入桌宠", "Manage & Import Pets"),
            ["Str_BtnImportPet"] = ("导入 .502pet", "Import .502pet"),
            ["Str_BtnImportImagePet"] = ("导入图片 / GIF", "Import Image / GIF"),
            ["Str_BtnOpenPetsDir"] = ("打开桌宠目录", "Open Pets Folder"),
            ["Str_BtnDeletePet"] = ("删除", "Delete"),
            ["Str_BtnCopyPetSkill"] = ("复制 AI 创作提示词", "Copy AI Prompt"),
            ["Str_BtnCopyPetSkillDone"] = ("✓ 已复制提示词", "✓ Prompt Copied"),
            ["Str_BtnBindStateImage"] = ("为当前状态绑定图片 / GIF", "Bind Image / GIF to State"),
            ["Str_PetMenuSwitch"] = ("切换拖动桌宠", "Switch Drag Pet"),
            ["Str_PetMenuManage"] = ("管理桌宠...", "Manage Pets..."),
            ["Str_PetMenuInteractionHint"] = ("点击：投喂 · 滚动：抚摸", "Click: Feed · Scroll: Pet"),
            ["Str_PetMgrTitle"] = ("桌宠管理", "Pet Manager"),
            ["Str_PetMgrSubtitle"] = ("单击投喂 · 滚轮抚摸 · 9 状态动画 · 闲置 10 分钟休眠 / 30 分钟饥饿", "Click to feed · Scroll to pet · 9-state animations · 10m sleep / 30m hungry"),
            ["Str_PetMgrGalleryTitle"] = ("已安装桌宠", "Installed Pets"),
            ["Str_PetMgrCountFmt"] = ("{0} 个", "{0} pets"),
            ["Str_PetMgrStageTitle"] = ("实时预览舞台", "Live Preview"),
            ["Str_PetMgrSpecMultiFmt"] = ("{0} · {1} 状态", "{0} · {1} states"),
            ["Str_PetMgrNoDesc"] = ("自定义拖动桌宠", "Custom drag-grip desktop pet"),
            ["Str_PetMgrStatePreviewLabel"] = ("点击切换预览动画状态", "Preview Animation State"),
            ["Str_PetStateIdle"] = ("待机", "Idle"),
            ["Str_PetStateReact"] = ("交互", "React"),
            ["Str_PetStateDrag"] = ("拖拽", "Drag"),
            ["Str_PetStateSleep"] = ("休眠", "Sleep"),
            ["Str_PetStateFeed"] = ("投喂", "Feed"),
            ["Str_PetStateFull"] = ("吃饱", "Full"),
            ["Str_PetStatePet"] = ("抚摸", "Pet"),
            ["Str_PetStateSatisfied"] = ("满足", "Bliss"),
            ["Str_PetStateHungry"] = ("饥饿", "Hungry"),
            ["Str_PetStateHintIdle"] = ("互动后短时播放待机动画，随后保持正常清醒静态图（0% CPU）。", "Animates briefly after activity, then holds a calm awake static pose (0% CPU)."),
            ["Str_PetStateHintReact"] = ("复制、粘贴、存入剪贴板、截屏或收藏时触发欢呼动画。", "Plays on copy, paste, save, screenshot, or favorite actions."),
            ["Str_PetStateHintDrag"] = ("按住悬浮条拖动移动位置时播放专属拖拽动画。", "Plays continuously while dragging the floating bar."),
            ["Str_PetStateHintSleep"] = ("10 分钟无操作后进入静态休眠姿势，零 CPU 占用。", "Settles into a calm static sleeping pose after 10 min idle (0% CPU)."),
            ["Str_PetStateHintFeed"] = ("左键单击桌宠投喂美食，累计投喂 30 次触发专属吃饱动图。", "Left-click the pet to feed; 30 feeds unlock the full-belly animation."),
            ["Str_PetStateHintFull"] = ("累计投喂 30 次触发吃饱动图，保持 1 分钟并缓慢消退（离开鼠标不中断）。", "Triggered after 30 feeds; holds for 1 min and gently fades out even after mouse leaves."),
            ["Str_PetStateHintPet"] = ("在桌宠上滚动鼠标滚轮抚摸撒娇，累计 15 秒触发满足动图。", "Scroll over the pet to pet it; 15s triggers the blissful satisfied animation."),
            ["Str_PetStateHintSatisfied"] = ("累计抚摸 15 秒触发满足动图，离开鼠标仍保持 1 分钟并缓慢消退。", "Triggered after 15s petting; holds for 1 min and slowly fades out even after mouse leaves."),
            ["Str_PetStateHintHungry"] = ("30 分钟未互动后变为饥饿委屈静态图，点击投喂或滚轮抚摸即可恢复。", "After 30 min without interaction, shows a sad hungry pose until fed or petted."),
            ["Str_PetMgrImportBarTitle"] = ("导入自定义桌宠与 AI 定制", "Import Custom Pet & AI Creation"),
            ["Str_PetMgrDropHint"] = ("直接将 GIF 动图、PNG/JPG 图片或 .502pet 文件拖入窗口任意位置即可导入", "Drag & drop any GIF, PNG/JPG image, or .502pet file anywhere here"),
            ["Str_PetMgrImportImgTitle"] = ("导入本地图片 / GIF 动图", "Import Local Image / GIF"),
            ["Str_PetMgrImportImgDesc"] = ("支持动态 GIF 与透明 PNG/JPG（推荐正方形透明底 ≤128px），导入后自动封装并启用。", "Supports animated GIF & transparent PNG/JPG (square ≤128px recommended)."),
            ["Str_PetMgrDiyTitle"] = ("参考素材与 AI 定制", "References & AI Creation"),
            ["Str_PetMgrDiyDesc"] = ("桌宠目录已内置 6 套 .502pet 参考文件，可复制修改或让 AI 生成同格式新动画。", "6 built-in .502pet reference files are in the pets folder for DIY or AI creation."),
            ["Str_PetMgrBadgeBuiltIn"] = ("内置", "Built-in"),
            ["Str_PetMgrBadgeCustom"] = ("自定义", "Custom"),
            ["Str_PetMgrBadgeActive"] = ("使用中", "Active"),
            ["Str_PetMgrAiPromptCopied"] = ("已复制 AI 创作提示词到剪贴板，可直接粘贴发给任意 AI！", "AI creation prompt copied to clipboard!"),
            ["Str_PetMgrAiPromptCopyFailed"] = ("写入系统剪贴板失败，请稍后重试。", "Failed to write to the system clipboard. Please try again."),
            ["Str_PetMgrStateBoundToast"] = ("已为当前状态绑定新动图并保存", "Bound new image/GIF to this state and saved"),
            ["Str_PetMgrDeletedToast"] = ("已删除自定义桌宠", "Deleted custom pet"),
            ["Str_PetImageImportFilter"] = ("图片与动图 (*.gif;*.png;*.jpg;*.jpeg;*.bmp)|*.gif;*.png;*.jpg;*.jpeg;*.bmp", "Images & GIFs (*.gif;*.png;*.jpg;*.jpeg;*.bmp)|*.gif;*.png;*.jpg;*.jpeg;*.bmp"),
            ["Str_Pet502ImportFilter"] = ("502Clip 桌宠文件 (*.502pet)|*.502pet", "502Clip Pet File (*.502pet)|*.502pet"),
            ["Str_PetImportFilter"] = ("502Clip 桌宠与图片 (*.502pet;*.gif;*.png;*.jpg;*.bmp)|*.502pet;*.gif;*.png;*.jpg;*.bmp|502Clip 桌宠 (*.502pet)|*.502pet|动图/图片 (*.gif;*.png;*.jpg;*.bmp)|*.gif;*.png;*.jpg;*.bmp", "502Clip Pets & Images (*.502pet;*.gif;*.png;*.jpg;*.bmp)|*.502pet;*.gif;*.png;*.jpg;*.bmp|502Clip Pet (*.502pet)|*.502pet|GIF / Image (*.gif;*.png;*.jpg;*.bmp)|*.gif;*.png;*.jpg;*.bmp"),
            ["Str_MsgPetImportSuccess"] = ("已导入桌宠「{0}」并切换使用。", "Imported pet \"{0}\" and activated it."),
            ["Str_MsgPetImportFailed"] = ("导入桌宠失败：{0}", "Failed to import pet: {0}"),
            ["Str_MsgPetSkillHint"] = ("502Clip 独立桌宠格式为 .502pet（UTF-8 JSON），支持像素动画、矢量动画与 GIF/PNG。\n\nAI 创作 Skill 位于仓库：\nskills/502clip-pet-designer/SKILL.md\n\n将生成的 .502pet 文件放入以下目录后重启或重新打开设置即可使用：\n{0}", "502Clip uses the standalone .502pet UTF-8 JSON format supporting pixel animations, vector paths, and GIF/PNG.\n\nAI Designer Skill:\nskills/502clip-pet-designer/SKILL.md\n\nDrop generated .502pet files into:\n{0}"),
            ["Str_ToastPetSwitched"] = ("已切换桌宠：{0}", "Switched pet: {0}"),
            ["Str_PetMenuAppIconActive"] = ("✓ 已设为软件图标（恢复默认）", "✓ Active App Icon (Restore Default)"),
            ["Str_PetMenuUseAsAppIcon"] = ("设为软件图标", "Set as App Icon"),
            ["Str_PetMenuAppIconLockedFmt"] = ("Lv.{0} 解锁设为软件图标", "Unlock App Icon at Lv.{0}"),
            ["Str_PetMenuRestoreAppIcon"] = ("恢复默认软件图标", "Restore Default App Icon"),
            ["Str_ToastAppIconSwitched"] = ("已将软件图标切换为「{0}」", "App icon switched to {0}"),
            ["Str_ToastAppIconRestored"] = ("已恢复默认软件图标", "Restored default app icon"),
            ["Str_AppIconLockedHintFmt"] = ("该桌宠升至 Lv.{0} 即可设为软件图标", "Reach Lv.{0} to use this pet as the app icon"),
            ["Str_ToastPetLevelUp"] = ("✨ {0} 升至 Lv.{1}！", "✨ {0} reached Lv.{1}!"),
            ["Str_ToastPetIconUnlocked"] = ("🎉 {0} 升至 Lv.{1}，已解锁设为软件图标！", "🎉 {0} reached Lv.{1} — App Icon unlocked!"),
            ["Str_ToastPetFullFmt"] = ("✨ {0} 吃饱啦！", "✨ {0} is full and happy!"),
            ["Str_ToastPetSatisfiedFmt"] = ("✨ {0} 超满足！", "✨ {0} feels blissful!"),
            ["Str_PetMgrCustomNamePlaceholder"] = ("输入自定义昵称（留空恢复默认）", "Custom nickname (blank to reset)"),
            ["Str_PetMgrRenameSave"] = ("改名", "Save"),
            ["Str_PetMgrRenameSavedToast"] = ("已将桌宠改名为「{0}」", "Renamed pet to \"{0}\""),
            ["Str_PetMgrRenameRestoredToast"] = ("已恢复桌宠默认名称", "Restored default pet name"),
            ["Str_PetMgrStatsFmt"] = ("功能 {0} · 投喂 {1} · 抚摸 {2}", "Use {0} · Feed {1} · Pet {2}"),
            ["Str_BtnSetAppIcon"] = ("设为软件图标", "Use as App Icon"),
            ["Str_BtnAppIconActive"] = ("✓ 已设为软件图标（点击恢复默认）", "✓ Active App Icon (Click to Reset)"),
            ["Str_BtnAppIconLockedFmt"] = ("Lv.{0} 解锁设为软件图标", "Reach Lv.{0} to Unlock App Icon"),
            ["Str_GripPetGuideText"] = ("交互：单击投喂（30 次吃饱）· 滚轮抚摸（15 秒满足）· 10 分钟休眠", "Controls: Click feed (30× full) · Scroll pet (15s bliss) · 10m sleep"),
            ["Str_PetMgrGrowthRuleHint"] = ("成长独立计算：使用功能加成最高 > 投喂 > 抚摸 · 超 24 小时未互动将极慢衰减", "Per-pet XP: App use > Feed > Pet · Gentle decay after 24h idle"),
            ["Str_SectionSystem"] = ("系统", "System"),
            ["Str_OptStartup"] = ("开机自动启动", "Launch at startup"),
            ["Str_LabelHotkey"] = ("截图快捷键", "Screenshot Hotkey"),
            ["Str_HotkeySummary"] = ("仅注册全局截图快捷键，不占用其他系统组合键", "Only registers the global screenshot shortcut"),
            ["Str_SectionSharedGroups"] = ("共享分组", "Shared Groups"),
            ["Str_SharedGroupsDesc"] = ("相同分组名称的软件共享同一份剪贴板列表，双击分组列即可修改。", "Apps with the same group name share one clipboard list. Double-click Group to edit."),
            ["Str_ColApp"] = ("软件", "App"),
            ["Str_ColProcess"] = ("进程", "Process"),
            ["Str_ColGroup"] = ("分组", "Group"),
            ["Str_SectionIgnored"] = ("忽略进程", "Ignored Processes"),
            ["Str_SectionDataFile"] = ("数据文件", "Database"),
            ["Str_BtnOpenDir"] = ("打开所在目录", "Show in Explorer"),
            ["Str_DbStatsFormat"] = ("{0} 条记录 · 置顶 {1} 条 · {2}", "{0} clips · {1} pinned · {2}"),
            ["Str_SectionLimits"] = ("容量限制", "Storage Limits"),
            ["Str_LabelMaxPerApp"] = ("单软件上限", "Per-App Limit"),
            ["Str_LabelMaxGlobal"] = ("全局总上限", "Global Limit"),
            ["Str_LabelMaxItemMb"] = ("单条体积上限", "Max Item Size"),
            ["Str_UnitItems"] = ("条", "items"),
            ["Str_SectionBackup"] = ("备份与恢复", "Backup & Restore"),
            ["Str_BtnExport"] = ("导出备份...", "Export..."),
            ["Str_BtnMergeImport"] = ("合并导入...", "Merge Import..."),
            ["Str_BtnReplaceImport"] = ("覆盖恢复...", "Restore..."),
            ["Str_BtnClearHistory"] = ("清空历史", "Clear History"),
            ["Str_MsgExportSuccess"] = ("已导出备份：\n{0}", "Backup exported:\n{0}"),
            ["Str_MsgExportFailed"] = ("导出失败：{0}", "Export failed: {0}"),
            ["Str_MsgMergeSuccess"] = ("合并导入完成，新增 {0} 条记录。", "Merged {0} new clips."),
            ["Str_MsgImportFailed"] = ("导入失败：{0}", "Import failed: {0}"),
            ["Str_MsgReplaceConfirm"] = ("覆盖恢复将替换当前所有记录，确定继续吗？", "Restore will replace all existing clips. Continue?"),
            ["Str_MsgReplaceSuccess"] = ("已恢复备份，当前共 {0} 条记录。", "Restored {0} clips."),
            ["Str_MsgClearConfirm"] = ("确定清空所有未置顶的历史记录吗？已置顶片段将保留。", "Clear all unpinned history? Pinned clips will be kept."),
            ["Str_MsgClearSuccess"] = ("已清理 {0} 条历史记录。", "Cleared {0} clips."),
            ["Str_AboutTagline"] = ("按软件自动切换的轻量化桌面剪贴板", "App-aware floating clipboard manager for Windows"),
            ["Str_AboutAuthorLabel"] = ("作者", "Author"),
            ["Str_AboutVersionLabel"] = ("版本", "Version"),
            ["Str_AboutRuntimeLabel"] = ("运行环境", "Runtime"),
            ["Str_AboutRepoLabel"] = ("开源仓库", "GitHub"),
            ["Str_AboutCopyRepo"] = ("访问仓库", "Open Repository"),
            ["Str_EditorTitleNew"] = ("新建片段", "New Snippet"),
            ["Str_EditorTitleEdit"] = ("编辑条目", "Edit Clip"),
            ["Str_EditorTitle"] = ("标题", "Title"),
            ["Str_EditorScope"] = ("归属范围", "Scope"),
            ["Str_EditorNote"] = ("备注", "Note"),
            ["Str_EditorContent"] = ("内容", "Content"),
            ["Str_EditorBinaryHint"] = ("非纯文本条目仅支持修改元信息", "Metadata only for non-text items"),
            ["Str_EditorScopeAppPinned"] = ("置顶到「{0}」", "Pin to {0}"),
            ["Str_EditorScopeGlobal"] = ("全局通用", "Global"),
            ["Str_EditorScopeApp"] = ("当前软件", "Current App"),
            ["Str_EditorEmptyContent"] = ("内容不能为空。", "Content cannot be empty.")
        };
    }
}
