namespace PdfUnlocker.Models
{
    public enum PdfWorkStatus
    {
        Queued,
        Processing,
        WaitingPassword,
        Success,
        Failed,
        Skipped
    }
}
