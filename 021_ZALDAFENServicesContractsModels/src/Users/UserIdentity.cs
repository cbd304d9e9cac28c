/*
 * User id, email and reset token as strings, implementing IUser<string>.
 */
namespace ZALDAFEN.Services.Contracts.Models.Users
{
    public class UserIdentity: IUser<string>
    {
        public string Id { get; set; }        
        public string Email { get; set;  }
        public string ResetToken { get; set; }
    }
}
