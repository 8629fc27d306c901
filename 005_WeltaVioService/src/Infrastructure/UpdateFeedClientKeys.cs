namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Both cert SPKIs live in code (never the manifest) and there is no first-run-trust fallback — a fetch must present a value one of these pins matches.
/// </summary>
internal static class UpdateFeedClientKeys
{
    /// <summary>
    /// Dev-signed feed client cert. Self-signed (subject == issuer).
    /// </summary>
    public const string Dev = "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAwNsOELD5bRrqVjAOiVYV7fZ0YhF7urrzO2+EoSuNGtQE3ahwuhB+N+wDy3ANyw23cOhwPvCq46hNwH/VmMvrUwRjQ1dHDNaIE3UOKABkUsmwt9VC5MArUTq0ciyvbn0ySEgpC1+0v+PzJNstDavMItzPQnLYpZhN4rwuu1QZ7ysKiv5asm7ZQYuar9aXKAuOMWYO2gCIOLZERYHPk/QJ5F3pRVhfJi4NvsOivrAxVSF9ybXeiHToEa9kQ6wbXxKeFTnE9e9MBbz+ywex4VjGOCA/UMqHKDvCG4AV2reW8uzh8/tk9HZP/qpiFDZnJEopY9W69CHvRFRfqjeqfjYdeknb1KSR9UyNJdqAnKiKAV6aJ6Bs9B24JzdNtRdPiz7TWDo/fQe51FrIzY00OT+d+8yBUG2XF3H7YejGUNHnmLT0+PUVDNpU0g91oTo4bTpuwdyoA6JEAWiU/w1XVFqGxf2Njwr9y07GY+a+Me/GlWe/XnHBO1vRf3QX2xX7g/zhAgMBAAE=";

    /// <summary>
    /// Prod feed client cert.
    /// </summary>
    public const string Prod = "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAtreL0I8sOQZ1qMWcvSTeFUNzZmix/1jYIiGQreX7msAyBcAmLXHSeaRj9hkqY22RHjhMpOf5Am5GBl/nrqaZgRBugnLPcVDuYHIX+UBHGYrZvBE3/rGpokLLh1QS2zjpCVlnVSYCk7QyCi2+xb7d+qRK94iR40Fe1l4djLJQZ5r2Quw6kgfS2SJl7faOV9Mj7dcVED3Z7gn7FPGb40Yq/6zN2mr7XbakR45o2YsCeW5goJafMdFaYejP4BnV2eRkhbDHDbuiMg73StiBn5Q4A+TSPWVY53ipE8V2g/qpMMClR4kzkQwIXB3lJtwMSVjWbqOmaAVFuaMtVqNR0Dzw8smYkUbd3H4KuIAVzVcbauR358sBX4Q+ZyAoYzXgt4OLi6vhvZV2W8krRVp/3uoSE6YwEtbbv68S+YD/fMNau0CkuOIrXzmWTObEV3gHvoiLLCfAn8HMdwOT/tPZctIvBwtXiwe3xeB1WUMfL7kZDi7lXgihR2coxNH3TxAK/NM3AgMBAAE=";
}
