namespace JalmeRix.Auth
{
    /// <summary>
    /// LOGIN is the account's own seed, BRIROTRO the server's challenge token.
    /// </summary>
    public enum OathType
    {
        LOGIN,
        HOTP,
        TOTP,
        BRIROTRO
    }
}
