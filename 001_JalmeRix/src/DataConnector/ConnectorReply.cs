namespace JalmeRix.DataConnector
{
    /// <summary>
    /// Reply codes of the INIT poll: a request waits for the user, nothing yet (keep polling), or
    /// an error.
    /// </summary>
    public enum ConnectorReply
    {
        NewChallenge = 2,
        Timeout = 4,
        Error = 5
    }
}
