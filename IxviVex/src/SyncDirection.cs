namespace IxviVex
{
    /// <summary>
    /// twoWay is value 0, the default for an unset enum.
    /// </summary>
    public enum SyncDirection
    {
        twoWay,
        toEmail
    }
}
