/*
 * Email and password pair; ToString shows the email and only whether the password is non-empty,
 * never the password itself.
 */
namespace ZALDAFEN.Services.Contracts.Models.Users
{
    public class PasswordCredentials
    {
        public string Email { get; set; }
        public string Password { get; set; }

        public PasswordCredentials() { }

        public PasswordCredentials(string email, string password)
        {
            Email = email;
            Password = password;
        }

        public override string ToString()
        {
            return $"{GetType().Name} [{Email}:PasswordSet-{!string.IsNullOrEmpty(Password)}]";
        }
    }
}
