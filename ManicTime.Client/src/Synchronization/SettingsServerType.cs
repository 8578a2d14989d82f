namespace ManicTime.Client.Synchronization
{
    /// <summary>
    /// Home is first, so it is default(SettingsServerType).
    /// </summary>
    public enum SettingsServerType
    {
        Home,

        ManicTimeServer
    }
}
