namespace VellaTor.Launcher.Cross;

/// <summary>
/// 招待ダイアログの閉じ方と最終結果の対応づけ。
/// Avalonia に依存しない enum と静的メソッドだけを置いてあるので、
/// UI を介さずに判定できる。
/// </summary>
internal static class InviteDialogResultPolicy
{
    /// <summary>
    /// 明示的な閉じ方での結果を正規化する。失効済みは <c>RevokedClosed</c>、
    /// コピー結果と新しいリンクの要求はそのまま、それ以外は <c>Closed</c> にする。
    /// </summary>
    public static InviteDialogResult CompleteExplicitClose(InviteDialogResult result) => result switch
    {
        // 失効済み入力は RevokedClosed で閉じる。
        InviteDialogResult.InviteRevoked => InviteDialogResult.RevokedClosed,
        // コピー結果と新しいリンクの要求はそのまま返す。
        InviteDialogResult.LinkCopied or InviteDialogResult.LinkCopyFailed
            or InviteDialogResult.NewLinkRequested => result,
        // 残りは通常の閉じとして扱う。
        _ => InviteDialogResult.Closed
    };

    /// <summary>
    /// ウィンドウ自体を閉じたときの結果の正規化。失効済みだけを
    /// <c>RevokedClosed</c> にする。
    /// </summary>
    public static InviteDialogResult CompleteWindowClose(InviteDialogResult result)
        => result is InviteDialogResult.InviteRevoked
            ? InviteDialogResult.RevokedClosed
            : result;

    /// <summary>
    /// 「コピー済みトーストを出すべきか」の判定。
    /// </summary>
    /// <remarks>
    /// 失効済み (<c>InviteRevoked</c> / <c>RevokedClosed</c>) とコピー失敗では出さない。
    /// それ以外では、ダイアログ中にコピーが成功していたか、最終結果が
    /// <c>LinkCopied</c> のときに出す。
    /// </remarks>
    public static bool ShouldShowCopiedToast(
        InviteDialogResult result,
        bool copySucceededDuringDialog = false)
    {
        // (1) 失効扱いの結果とコピー失敗ではトーストを出さない。
        if (result is InviteDialogResult.InviteRevoked or InviteDialogResult.RevokedClosed
            or InviteDialogResult.LinkCopyFailed)
        {
            // Revoked results and a failed copy return false even if a copy succeeded earlier in
            // the dialog, so copySucceededDuringDialog is never read for them.
            return false;
        }

        // (2) ダイアログ中のコピー成功、または最終結果の LinkCopied でコピー成功を報告する。
        return copySucceededDuringDialog || result is InviteDialogResult.LinkCopied;
    }
}
