/*
 * Result of a user operation: success with an empty error list, or failure with the given errors.
 */
using System.Collections.Generic;

namespace ZALDAFEN.Services.Contracts.Models.Users
{
    public class UserResult
    {
        /// <summary>
        /// The cast sends this call to the IEnumerable overload rather than back to itself, and any
        /// error list, even an empty one, yields Succeeded false.
        /// </summary>
        public UserResult(params string[] errors) : this((IEnumerable<string>)errors) { }

        public UserResult(IEnumerable<string> errors)
        {
            Succeeded = false;
            Errors = errors;
        }

        /// <summary>
        /// Being protected, this constructor leaves Success as the only way for outside callers to
        /// get a true result.
        /// </summary>
        protected UserResult(bool success)
        {
            Succeeded = success;
            Errors = new string[0];
        }

        public static UserResult Success()
        {
            return new UserResult(true);
        }

        public IEnumerable<string> Errors { get; private set; }
        public bool Succeeded { get; private set; }

        public static UserResult Failed(params string[] errors)
        {
            return new UserResult(errors);
        }

    }
}
