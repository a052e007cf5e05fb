/*
 * Contract for a named login provider with login state, login and logout, and actions for inviting
 * friends and sharing with them.
 */
namespace CalteTro
{
    public interface IAuthenticationProvider
    {
        string ProviderName { get; }

        bool IsLoggedIn { get; }

        bool Login();

        bool Logout();

        bool InviteFriends();

        bool ShareWithFriends();

        bool SendToFriends();
    }
}
