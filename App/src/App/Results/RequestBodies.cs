namespace App.Results
{
    // Request bodies that ExchangeClient serializes to JSON; the property names are the fields the
    // service reads.
    internal sealed class Credentials<TLogin, TPassword, TClient>
    {
        public Credentials(TLogin login, TPassword password, TClient client) { this.login = login; this.password = password; this.client = client; }
        public TLogin login { get; }
        public TPassword password { get; }
        public TClient client { get; }
    }

    internal sealed class InstallationKey<TKey>
    {
        public InstallationKey(TKey installation_key) { this.installation_key = installation_key; }
        public TKey installation_key { get; }
    }

    internal sealed class HashCheck<THash>
    {
        public HashCheck(THash sha256) { this.sha256 = sha256; }
        public THash sha256 { get; }
    }
}
