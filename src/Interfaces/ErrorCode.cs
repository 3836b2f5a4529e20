namespace recapweb.Interfaces
{
    /// <summary>
    /// NO_ERROR matches ResultCode.Success (0).
    /// </summary>
    public enum ErrorCode
    {
        NO_ERROR = 0
    }
}
