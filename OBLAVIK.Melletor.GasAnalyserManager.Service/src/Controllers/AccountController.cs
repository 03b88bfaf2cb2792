/*
 * Exposes account endpoints under api/Account to register users, read the caller's account or all
 * accounts, list user groups, and update or delete accounts. Register checks the login against the
 * chosen identity provider, saves the account through the user repository and also creates an
 * ASP.NET Identity user with the same user name. The current-user lookup reads a "user_id" claim
 * from the OpenIddict-validated token. The update and delete endpoints call that lookup to check
 * the caller's role permissions before they change anything.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Model;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class AccountController : ControllerBase
    {
        private ILogger logger;
        private IUserRepository rep;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly ApplicationDbContext _applicationDbContext;
        /// <summary>
        /// Static, so it is shared by every controller instance in the process; the database
        /// creation check therefore runs on the first Register call only.
        /// </summary>
        private static bool _databaseChecked;

        public AccountController(UserManager<ApplicationUser> userManager, ApplicationDbContext applicationDbContext, IUserRepository userRepository, ILogger<AccountController> log)
        {
            _userManager = userManager;

            _applicationDbContext = applicationDbContext;

            rep = userRepository;

            logger = log;
        }

        [HttpPost("Register")]
        [AllowAnonymous]
        public async Task<ActionResult<LoginResult>> Register([FromBody] UserAccountData data)
        {
            // Runs before the request data is looked at, so even an empty registration triggers
            // the one-time database creation.
            EnsureDatabaseCreated(_applicationDbContext);

            LoginResult res = new LoginResult()
            {
                Result = false,
                Message = ""
            };

            try
            {
                if (data == null)
                {
                    res.Message = "No registration data specified.";
                    return res;
                }

                switch (data.IProvider)
                {
                    //Basic Account
                    case IdentityProvider.GAM:
                        if (rep.FindUser(data.LoginName) != null)
                        {
                            res.Message = "This user has already been registered .";
                            return res;
                        }
                        break;
                    case IdentityProvider.AD:
                        var adAccount = data.LoginName.Split(@"\");
                        if (adAccount.Length != 2)
                        {
                            res.Message = "Use Domain\\User format for windows accounts";
                            return res;
                        }

                        //Confirm it is a valid domain account
                        if (!rep.FindAD(adAccount[0], adAccount[1]))
                        {
                            res.Message = "Windows account not found on the specified domain";
                            return res;
                        }

                        //Active directory 
                        if (rep.FindUser(data.LoginName) != null)
                        {
                            res.Message = "This user has already been registered.";
                            return res;
                        }
                        break;
                    default:
                        res.Message = "Identity provider not supported";
                        return res;
                }


                (int i, Guid id) result = rep.SaveUser(data);//Save it to our repository

                //Also create an identity user
                var user = new ApplicationUser { UserName = data.LoginName };
                // The Identity user carries only the user name and is created whatever the
                // repository save returned. Success below is decided from the repository count.
                var xres = await _userManager.CreateAsync(user);

                if (result.i > 0)
                {
                    string addon = "User registration complete.";
                    // A registration sent without a role gets an extra note that an administrator
                    // must enable the account.
                    if (data.Role == null)
                        addon += " An administrator must enable your account.";


                    res.Id = result.id;
                    res.Result = true;
                    res.Message = addon;
                }
                else
                {
                    res.Message = "Failed to create new user";
                }

                return res;
            }
            catch (Exception ex)
            {
                // Any exception from the repository or Identity calls becomes a 400 response
                // carrying the exception message.
                return BadRequest(ex.Message);
            }
        }

        private static void EnsureDatabaseCreated(ApplicationDbContext context)
        {

            if (!_databaseChecked)
            {
                _databaseChecked = true;
                context.Database.EnsureCreated();
            }
        }

        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpGet("CurrentUser")]
        public ActionResult<UserAccountData> GetCurrentUserData()
        {
            var claims = ControllerContext.HttpContext.User.Claims;
            // If the token has no "user_id" claim, the value passed on is null and the Guid
            // constructor throws, so the request fails instead of returning an account.
            var uid = new Guid(claims.Where(x => x.Type == "user_id").FirstOrDefault()?.Value);

            return rep.GetUserAccount(uid);
        }

        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpGet("Accounts")]
        public ActionResult<List<UserAccountData>> GetUserAccounts()
        {
            return rep.GetUsersAccounts();
        }

        [HttpGet("UserGroups")]
        public ActionResult<List<UserGroup>> GetUserGroups()
        {
            return rep.GetGroups();
        }


        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpPut("UpdateUserAccount")]
        public ActionResult<bool> UpdateUserAccount([FromBody] UserAccountData data)
        {
            if (data == null)
            {
                return BadRequest("No user account data provided");
            }

            // Another user's account, or a role, is changed only by a user who may approve users
            var caller = GetCurrentUserData().Value;
            // A caller whose role grants ApproveUser may update any account. Anyone else may only
            // update their own account and must keep the same role group. For example, a caller
            // without ApproveUser who sends their own UserId with an unchanged GroupId is allowed.
            // Sending a different GroupId, or another user's UserId, gets 403.
            if (caller?.Role?.UserPermissions.Contains(UserPermission.ApproveUser) != true
                && (data.UserId != caller?.UserId || data.Role?.GroupId != caller.Role?.GroupId))
            {
                return Forbid(OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme);
            }

            return rep.UpdateUser(data);
        }


        [Authorize(AuthenticationSchemes = OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
        [HttpPut("DeleteUserAccount")]
        public async Task<ActionResult<int>> DeleteUserAccount([FromBody] UserAccountData data)
        {
            if (data == null)
            {
                return BadRequest("No user account data provided");
            }

            // Deleting needs the DeleteUser permission on the caller's role. A caller with no
            // account or no role is refused as well.
            if (GetCurrentUserData().Value?.Role?.UserPermissions.Contains(UserPermission.DeleteUser) != true)
            {
                return Forbid(OpenIddict.Validation.AspNetCore.OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme);
            }

            // The Identity user is found by login name. If none exists, that step is skipped and
            // only the repository record is deleted.
            var user = await _userManager.FindByNameAsync(data.LoginName);
            if(user!=null)
            {
                var res = await _userManager.DeleteAsync(user);
                if(!res.Succeeded)
                {
                    // When the Identity delete fails, only its first error is returned, and the
                    // repository record is left in place.
                    return BadRequest(res.Errors.First().Description);
                }
            }

            // The repository's integer result is returned to the client as is.
            return rep.DeleteUser(data);
        }
    }
}
