/*
 * Provider name and key pair; ToString shows the provider and only whether Key is non-empty, for
 * example "ExternalCredentials [x:IsKeySet-True]".
 */
namespace ZALDAFEN.Services.Contracts.Models.Users
{
    public class ExternalCredentials
    {
        public string Provider { get; set; }
        public string Key { get; set; }


        public ExternalCredentials() { }

        public ExternalCredentials(string provider, string key)
        {
            Provider = provider;
            Key = key;
        }

        public override string ToString()
        {
            return $"{GetType().Name} [{Provider}:IsKeySet-{!string.IsNullOrEmpty(Key)}]";
        }
    }
}
