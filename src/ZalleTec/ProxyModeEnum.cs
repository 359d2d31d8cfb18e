namespace ZalleTec
{
    /// <summary>
    /// How the update server is reached. Stored as its int value, so the order is fixed.
    /// </summary>
    public enum ProxyModeEnum
    {
        ProxyNone,
        ProxyDefault,
        ProxyManual,
    }
}
