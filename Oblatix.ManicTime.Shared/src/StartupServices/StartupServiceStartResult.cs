namespace Oblatix.ManicTime.Shared.StartupServices
{
    public enum StartupServiceStartResult
    {
        Success,
        // Started, with work going on in the background.
        Started
    }
}
