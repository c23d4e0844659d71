/*
 * Lists the five outcomes an update check can report, errors included.
 */
namespace CyvaNor.Updates;

public enum UpdateCheckStatus
{
    UpToDate,
    UpdateAvailable,
    UpdatesExpired,
    Error,
    NoInternet
}
