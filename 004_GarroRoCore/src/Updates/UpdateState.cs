/*
 * Update states, listed from Disabled and Idle to Cancelled and Failed.
 */
namespace GarroRo.Core.Updates;

public enum UpdateState
{
    Disabled, Idle, Checking, UpToDate, Available,
    Downloading, Verifying, Preparing, Installing,
    Cancelled, Failed
}
