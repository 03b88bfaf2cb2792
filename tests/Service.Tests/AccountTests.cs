/*
 * Drives the account and token endpoints over HTTP through the shared ServiceFixture:
 * registration, password token requests, the current user, account and group lists, updates and
 * deletion. Every test in the Service collection uses one service and one database, so each test
 * picks login names of its own and none assumes an empty user table; xUnit runs the tests of one
 * collection one at a time. Clients come from the fixture either without sign-in or signed in as a
 * given user, and failed token requests are checked through Error.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using Xunit;

namespace Service.Tests
{
    /// <summary>Accounts and sign-in (AccountController, AuthorizationController).</summary>
    [Collection("Service")]
    public class AccountTests
    {
        private readonly ServiceFixture service;

        public AccountTests(ServiceFixture service) => this.service = service;

        [Fact]
        public async Task Register_takes_a_new_login_once_and_leaves_a_user_without_role_inactive()
        {
            // Called for its effect only; the signed-in client it returns is not used here.
            await service.AdministratorAsync();

            var second = await service.RegisterAsync("second", "second-password");
            // Differs from the first login only in letter case, so the refusal below shows logins
            // are matched without regard to case.
            var again = await service.RegisterAsync("Second", "other-password", ServiceFixture.AdministratorsGroup);

            Assert.True(second.Result, second.Message);
            Assert.Contains("An administrator must enable your account", second.Message);
            Assert.False(again.Result);
            Assert.Contains("already been registered", again.Message);
            // Registered without a group, the first account exists but is refused a token until it
            // is activated.
            var refused = await Error(await service.RequestTokenAsync("second", "second-password"));
            Assert.Contains("not been activated", refused["error_description"]);
        }

        [Fact]
        public async Task Token_for_the_right_password_only()
        {
            // Registering straight into the Users group makes the account usable at once, unlike
            // the group-less account in the test above.
            Assert.True((await service.RegisterAsync("token-user", "right-password", "Users")).Result);

            var granted = await service.RequestTokenAsync("token-user", "right-password");
            var token = await granted.Content.ReadFromJsonAsync<Dictionary<string, object>>();
            var wrong = await Error(await service.RequestTokenAsync("token-user", "wrong-password"));
            var unknown = await Error(await service.RequestTokenAsync("nobody", "right-password"));

            Assert.Equal(HttpStatusCode.OK, granted.StatusCode);
            Assert.False(string.IsNullOrEmpty(token["access_token"].ToString()));
            // expires_in is in seconds, so the token must last between one second and one day.
            Assert.InRange(long.Parse(token["expires_in"].ToString()), 1, 24 * 60 * 60);
            Assert.Equal("invalid_grant", wrong["error"]);
            // A wrong password and an unknown login both give invalid_grant, so the answer does
            // not tell which of the two was wrong.
            Assert.Equal("invalid_grant", unknown["error"]);
        }

        [Fact]
        public async Task CurrentUser_is_the_signed_in_user_with_the_role()
        {
            var admin = await service.AdministratorAsync();

            var user = await ServiceFixture.ReadAsync<UserAccountData>(await admin.GetAsync("api/Account/CurrentUser"));

            Assert.Equal("admin", user.LoginName);
            Assert.Equal(ServiceFixture.AdministratorsGroup, user.Role.GroupName);
            // The same request without a token is refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await service.Client().GetAsync("api/Account/CurrentUser")).StatusCode);
        }

        [Fact]
        public async Task Accounts_and_UserGroups_list_users_and_groups_with_permissions()
        {
            var admin = await service.AdministratorAsync();
            await service.RegisterAsync("listed", "listed-password", "Users");

            var accounts = await ServiceFixture.ReadAsync<List<UserAccountData>>(await admin.GetAsync("api/Account/Accounts"));
            var groups = await ServiceFixture.ReadAsync<List<UserGroup>>(await service.Client().GetAsync("api/Account/UserGroups"));

            var listed = accounts.Single(a => a.LoginName == "listed");
            // The listing does not carry passwords back.
            Assert.Null(listed.Password);
            Assert.Equal("Users", listed.Role.GroupName);
            // Pins the administrators group's permission count; adding or removing any permission
            // changes this number.
            Assert.Equal(27, groups.Single(g => g.GroupName == ServiceFixture.AdministratorsGroup).UserPermissions.Count);
            Assert.Contains(UserPermission.ExportReadings, groups.Single(g => g.GroupName == "Users").UserPermissions);
        }

        [Fact]
        public async Task UpdateUserAccount_changes_details_password_and_group()
        {
            var admin = await service.AdministratorAsync();
            // Registered without a group, so the account starts inactive.
            await service.RegisterAsync("updated", "old-password");
            var groups = await ServiceFixture.ReadAsync<List<UserGroup>>(await service.Client().GetAsync("api/Account/UserGroups"));
            var user = (await ServiceFixture.ReadAsync<List<UserAccountData>>(await admin.GetAsync("api/Account/Accounts"))).Single(a => a.LoginName == "updated");
            user.LastName = "Waiting";
            // The first update is made while the account still has no group, and must succeed as
            // well.
            Assert.True(await ServiceFixture.ReadAsync<bool>(await admin.PutAsJsonAsync("api/Account/UpdateUserAccount", user)));
            user.FirstName = "Renamed";
            user.Password = "new-password";
            // The group object is taken whole from the UserGroups listing, permissions included.
            user.Role = groups.Single(g => g.GroupName == "Users");

            Assert.True(await ServiceFixture.ReadAsync<bool>(await admin.PutAsJsonAsync("api/Account/UpdateUserAccount", user)));

            // Signing in now works, so the new password took effect and the group assignment made
            // the inactive account usable.
            var signedIn = await service.SignInAsync("updated", "new-password");
            var current = await ServiceFixture.ReadAsync<UserAccountData>(await signedIn.GetAsync("api/Account/CurrentUser"));
            Assert.Equal("Renamed", current.FirstName);
            Assert.Equal("Users", current.Role.GroupName);
            // The old password no longer gets a token.
            Assert.Equal("invalid_grant", (await Error(await service.RequestTokenAsync("updated", "old-password")))["error"]);
        }

        [Fact]
        public async Task A_user_without_user_rights_changes_only_its_own_account_and_not_its_role()
        {
            var admin = await service.AdministratorAsync();
            await service.RegisterAsync("plain", "plain-password", "Users");
            var plain = await service.SignInAsync("plain", "plain-password");
            var accounts = await ServiceFixture.ReadAsync<List<UserAccountData>>(await admin.GetAsync("api/Account/Accounts"));
            var own = accounts.Single(a => a.LoginName == "plain");
            var other = accounts.Single(a => a.LoginName == "admin");
            own.FirstName = "Changed";

            // Changing its own name is allowed for a Users member.
            Assert.True(await ServiceFixture.ReadAsync<bool>(await plain.PutAsJsonAsync("api/Account/UpdateUserAccount", own)));
            own.Role = other.Role;
            // Changing its own group, updating another account and deleting another account are
            // each refused with 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await plain.PutAsJsonAsync("api/Account/UpdateUserAccount", own)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await plain.PutAsJsonAsync("api/Account/UpdateUserAccount", other)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await plain.PutAsJsonAsync("api/Account/DeleteUserAccount", other)).StatusCode);

            // Only the allowed change stuck: the name is new and the group is still Users.
            var current = await ServiceFixture.ReadAsync<UserAccountData>(await plain.GetAsync("api/Account/CurrentUser"));
            Assert.Equal("Changed", current.FirstName);
            Assert.Equal("Users", current.Role.GroupName);
            // Both accounts still sign in afterwards, so none of the refused requests removed
            // either account or changed its password.
            await service.SignInAsync("plain", "plain-password");
            await service.SignInAsync("admin", "admin-password");
        }

        [Fact]
        public async Task DeleteUserAccount_removes_the_user_and_its_sign_in()
        {
            var admin = await service.AdministratorAsync();
            await service.RegisterAsync("deleted", "deleted-password", "Users");
            // Signed in first, so there is a sign-in to be removed along with the account.
            await service.SignInAsync("deleted", "deleted-password");
            var user = (await ServiceFixture.ReadAsync<List<UserAccountData>>(await admin.GetAsync("api/Account/Accounts"))).Single(a => a.LoginName == "deleted");

            var rows = await ServiceFixture.ReadAsync<int>(await admin.PutAsJsonAsync("api/Account/DeleteUserAccount", user));

            // The delete answers with the number of rows removed: two here, the account and the
            // sign-in made above.
            Assert.Equal(2, rows);
            var accounts = await ServiceFixture.ReadAsync<List<UserAccountData>>(await admin.GetAsync("api/Account/Accounts"));
            Assert.DoesNotContain(accounts, a => a.LoginName == "deleted");
            // The deleted login can no longer get a token.
            Assert.Equal("invalid_grant", (await Error(await service.RequestTokenAsync("deleted", "deleted-password")))["error"]);
        }

        /// <summary>
        /// Token failures are answered with 400 and a JSON object of strings, read here so callers
        /// can check its error and error_description fields.
        /// </summary>
        private static async Task<Dictionary<string, string>> Error(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            return await response.Content.ReadFromJsonAsync<Dictionary<string, string>>();
        }
    }
}
