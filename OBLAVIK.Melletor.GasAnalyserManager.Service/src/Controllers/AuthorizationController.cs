/*
 * Issues OpenIddict tokens for the password grant and reports the configured login name. Exchange
 * reads the token request. If the "SignIn" setting is true, it looks up the user in the repository
 * and checks the password, either locally or against a domain, depending on the user's identity
 * provider. It then makes sure an ASP.NET Identity user with the same name exists, builds a
 * principal from it, adds the repository's claims, and marks each claim's token destinations
 * through GetDestinations before signing in. When sign-in isn't required, it does the same for a
 * fixed "nosignin" account without checking credentials. Every refusal, including caught
 * exceptions, is a Forbid with an InvalidGrant error and a description.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using static OpenIddict.Abstractions.OpenIddictConstants;
using Microsoft.AspNetCore.Identity;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;
using Microsoft.Extensions.Logging;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Model;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using Microsoft.AspNetCore.Authorization;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Controllers
{
    /// <summary>
    /// The [controller] token resolves to "Authorization", so GetCurrentUserName is served at
    /// api/Authorization/CurrentUserName, while Exchange's "~" route ignores this prefix.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class AuthorizationController : ControllerBase
    {
        private ILogger logger;

        /// <summary>
        /// The repository holds the application's own user records; it decides whether credentials
        /// are valid and which claims a user gets.
        /// </summary>
        private IUserRepository rep;


        /// <summary>
        /// The Identity managers only keep a matching Identity record by user name and build the
        /// base principal from it; passwords are never stored there.
        /// </summary>
        private readonly SignInManager<ApplicationUser> _signInManager;
        private readonly UserManager<ApplicationUser> _userManager;

        /// <summary>
        /// Settings read here are "SignIn", which picks the path in Exchange, and "LoginName",
        /// which GetCurrentUserName returns.
        /// </summary>
        private readonly ISaveableConfiguration _cfg;

        public AuthorizationController(

            SignInManager<ApplicationUser> signInManager,
            UserManager<ApplicationUser> userManager,
            IUserRepository userRepository, 
            ILogger<AuthorizationController> log,
            ISaveableConfiguration cfg)
        {

             rep = userRepository;
            logger = log;

            _signInManager = signInManager;
            _userManager = userManager;

            _cfg = cfg;
        }

        /// <summary>
        /// The "~" makes /connect/token an absolute path outside the controller's api route.
        /// </summary>
        [HttpPost("~/connect/token")]
        [Produces("application/json")]
        public async Task<IActionResult> Exchange()
        {
            try
            {
                // Any exception thrown from here on, including from the unboxing cast of the
                // "SignIn" setting, ends in the catch below and becomes a Forbid.
                var request = HttpContext.GetOpenIddictServerRequest();
                // Only the password grant is handled; any other grant type reaches the throw at
                // the end of the try block.
                if (request.IsPasswordGrantType())
                {
                    // Only authenticate the user when sign-in is required
                    if ((bool)_cfg.Settings["SignIn"])
                    {

                        //Get the user
                        var user = rep.FindUser(request.Username);

                        //Check valid
                        if (user == null)
                        {
                            // An unknown user gets the same description as a wrong password, so
                            // the two cases look alike to the client.
                            var properties2 = new AuthenticationProperties(new Dictionary<string, string>
                            {
                                [OpenIddictServerAspNetCoreConstants.Properties.Error] = OpenIddictConstants.Errors.InvalidGrant,
                                [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "The username/password couple is invalid."
                            });

                            // Forbid with the OpenIddict server scheme has OpenIddict write these
                            // properties as an OAuth error response rather than a bare 403.
                            return Forbid(properties2, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
                        }

                        //If it is ok then 
                        bool success = false;

                        //Process the authorisation
                        switch (user.IdentityProvider)
                        {
                            //Process the authorisation
                            case (int)IdentityProvider.GAM:

                                // GAM users have their password checked by the repository itself.
                                success = rep.AuthorizePW(user, request.Password);
                                break;
                            case (int)IdentityProvider.AD:

                                // A name like "DOMAIN\jdoe" splits into the domain and the
                                // account; a name with no backslash, or with more than one, is
                                // refused here.
                                var adAccount = request.Username.Split(@"\");
                                if (adAccount.Length != 2)
                                {
                                    var properties2 = new AuthenticationProperties(new Dictionary<string, string>
                                    {
                                        [OpenIddictServerAspNetCoreConstants.Properties.Error] = OpenIddictConstants.Errors.InvalidGrant,
                                        [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "Use Domain\\User format for windows accounts"
                                    });

                                    return Forbid(properties2, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
                                }

                                // The domain, the account and the password are passed separately
                                // to the repository's domain check.
                                success = rep.AuthorizeAD(adAccount[0], adAccount[1], request.Password);
                                break;
                            // Any identity provider value other than the two above is refused.
                            default:
                                //Unknown
                                var properties3 = new AuthenticationProperties(new Dictionary<string, string>
                                {
                                    [OpenIddictServerAspNetCoreConstants.Properties.Error] = OpenIddictConstants.Errors.InvalidGrant,
                                    [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "Unsupported identity provider"
                                });

                                return Forbid(properties3, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
                        }

                        //If the user is valid then 
                        if (success)
                        {
                            //Manage Identity
                            //(Check required for server operations only, not api operations)
                            var userI = await _userManager.FindByNameAsync(request.Username);
                            // On the first successful login, a password-less Identity record is
                            // created under the same name; credentials stay with the repository.
                            if (userI == null)
                            {
                                //Identity user doesn't exist yet - create it
                                userI = new ApplicationUser { UserName = request.Username };
                                var res = await _userManager.CreateAsync(userI);
                            }

                            //Provide the user principle
                            var principal = await _signInManager.CreateUserPrincipalAsync(userI);
                            
                            //Get Claims based on group
                            var claims = rep.GetUserClaims(user);

                            // An empty claim array marks the user as not activated. This check
                            // runs after the Identity record may already have been created.
                            if (claims.Length == 0)
                            {
                                //No claims - therefore not activated
                                var properties2 = new AuthenticationProperties(new Dictionary<string, string>
                                {
                                    [OpenIddictServerAspNetCoreConstants.Properties.Error] = OpenIddictConstants.Errors.InvalidGrant,
                                    [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "This user has not been activated. Contact your Administrator"
                                });

                                return Forbid(properties2, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
                            }

                            // The cast assumes the principal's identity is a ClaimsIdentity, as
                            // built by the sign-in manager.
                            foreach (Claim claim in claims)
                            {
                                ((ClaimsIdentity)principal.Identity).AddClaim(claim);
                            }

                            // Set destinations
                            foreach (var claim in principal.Claims)
                            {
                                //Convert to JwT Claims
                                claim.SetDestinations(GetDestinations(claim, principal));
                            }

                            // Signing in with the OpenIddict scheme makes OpenIddict issue the
                            // token response from this principal; claims with no destinations are
                            // left out of the tokens.
                            var signinres = SignIn(principal, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);

                            return signinres;
                        }
                        else
                        {
                            // Reached when the GAM or domain check returns false.
                            var properties2 = new AuthenticationProperties(new Dictionary<string, string>
                            {
                                [OpenIddictServerAspNetCoreConstants.Properties.Error] = OpenIddictConstants.Errors.InvalidGrant,
                                [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "The username/password couple is invalid."
                            });

                            return Forbid(properties2, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
                        }

                    }

                    //If no login required just sign in at basic user level
                    var auser = rep.FindUser("nosignin");

                    //Check valid
                    if (auser == null)
                    {
                        // Without a "nosignin" record in the repository, the open mode can't issue
                        // tokens and every password request is refused.
                        var properties2 = new AuthenticationProperties(new Dictionary<string, string>
                        {
                            [OpenIddictServerAspNetCoreConstants.Properties.Error] = OpenIddictConstants.Errors.InvalidGrant,
                            [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "Api requires accounts to login"
                        });

                        return Forbid(properties2, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
                    }

                    //Manage Identity
                    //(Check required for server operations only, not api operations)
                    var uuser = await _userManager.FindByNameAsync("nosignin");
                    // The Identity record for "nosignin" is created on first use, in the same way
                    // as for named users.
                    if (uuser == null)
                    {
                        //Identity user doesn't exist yet - create it
                        uuser = new ApplicationUser { UserName = "nosignin" };
                        var ures = await _userManager.CreateAsync(uuser);
                    }

                    //Provide the user principle
                    var principal2 = await _signInManager.CreateUserPrincipalAsync(uuser);

                    //Get Claims based on group
                    var claims2 = rep.GetUserClaims(auser);

                    // There is no activation check on this path; an empty claim array just adds
                    // nothing to the principal.
                    foreach (Claim claim in claims2)
                    {
                        ((ClaimsIdentity)principal2.Identity).AddClaim(claim);
                    }

                    // Set destinations
                    foreach (var claim in principal2.Claims)
                    {
                        //Convert to JwT Claims
                        claim.SetDestinations(GetDestinations(claim, principal2));
                    }

                    var signinres2 = SignIn(principal2, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);

                    return signinres2;

                }

                // The catch below turns this into a Forbid whose description is the exception
                // message.
                throw new InvalidOperationException("The specified grant type is not implemented.");
            }
            catch (Exception ex)
            {
                // Any exception's message is passed to the client as the error description.
                var properties4 = new AuthenticationProperties(new Dictionary<string, string>
                {
                    [OpenIddictServerAspNetCoreConstants.Properties.Error] = OpenIddictConstants.Errors.InvalidGrant,
                    [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = ex.Message
                });
                return Forbid(properties4, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);

            }
        }


        /// <summary>
        /// Returns the "LoginName" setting as text, or an empty string when the key is absent or
        /// its value is null.
        /// </summary>
        [HttpGet("CurrentUserName")]
        public async Task<string> GetCurrentUserName()
        {
            if (_cfg.Settings.ContainsKey("LoginName"))
            {
                var una = _cfg.Settings["LoginName"];
                if (una != null)
                    return una.ToString();

                return string.Empty;
            }

            return string.Empty;
        }


        /// <summary>
        /// Lazily yields the token types a claim may appear in. Every claim goes to the access
        /// token except the security stamp, which yields nothing and so is kept out of all tokens.
        /// Email, role and name claims also go to the identity token when the principal holds the
        /// matching scope. For example, a role claim with the "roles" scope yields access_token and
        /// id_token.
        /// </summary>
        private IEnumerable<string> GetDestinations(Claim claim, ClaimsPrincipal principal)
        {
            // Note: by default, claims are NOT automatically included in the access and identity tokens.
            // To allow OpenIddict to serialize them, you must attach them a destination, that specifies
            // whether they should be included in access tokens, in identity tokens or in both.

            switch (claim.Type)
            {
                case Claims.Email:
                    yield return "access_token";

                    if (principal.HasScope(Scopes.Email))
                        yield return "id_token";
                    yield break;

                case Claims.Role:
                    yield return "access_token";

                    if (principal.HasScope(Scopes.Roles))
                        yield return "id_token";

                    yield break;                    
                // Plain break ends the iterator with no destinations, so the security stamp claim
                // is never serialized.
                case "AspNet.Identity.SecurityStamp":
                    break;               

                case Claims.Name:
                    yield return "access_token";
                    
                    if (principal.HasScope(Scopes.Profile))
                        yield return "id_token";

                    yield break;

                // Claims added from the repository with any other type reach the access token
                // only.
                default:
                    yield return "access_token";
                    yield break;
            }
        }
    }
}
