namespace PdfUnlocker.Models
{
    public enum UnlockStatus
    {
        Unlocked,
        PasswordRequired,
        WrongPassword
    }

    /// <summary>What PdfUnlockService.Unlock answers: the copy's page count, or why the password did not open the file.</summary>
    public sealed record UnlockResult(UnlockStatus Status, int PageCount = 0);
}
