/*
 * Holds one user's authentication state and the operations built on it: password, id and e-mail
 * logins, partner logins, signed token issue and validation, session restore from a token,
 * password reset, roles, impersonation, and creating and blocking central users. Most calls go
 * through the access controller facade in _ACNF. That facade is first built for no session and
 * rebuilt for the signed-in user once a login succeeds, so later calls depend on login and
 * configuration load having run first. Logged-in sessions are also kept in two static lists shared
 * by every instance, which let a later instance restore a session from a token's id claim. Results
 * reach callers through the returned session, the Errors collection, action results and
 * notifications attached to the logged-in session.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Microsoft.VisualBasic.FileIO;
using Silver.Application;
using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Core;
using Silver.Extensions;
using Silver.Models.Addons;
using Silver.Models.ViewModels;
using Silver.Security;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Reflection.Metadata;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;

namespace Silver.Services
{

    /// <summary>
    /// Per-instance state is the user session, the partner session, the facade and Errors; only the
    /// two recent-session lists are static and therefore shared across instances.
    /// </summary>
    public class UserService : IUserService
    {
        /// <summary>
        /// Rebuilt in LoadLoggedinUserConfigs for the authenticated session; ControllerFactory
        /// builds each factory around whichever instance is current at that moment.
        /// </summary>
        AccessControllerNewFacade _ACNF;
        /// <summary>
        /// Raised after Logout and after a successful configuration load, so listeners can redraw
        /// for the new session state.
        /// </summary>
        public event Action RefreshRequested;
        /// <summary>
        /// Replaced with a fresh collection at the start of Login and LoginAsPartner, so it holds
        /// the errors of the latest attempt plus any added afterwards, for example by
        /// CreateSilverUser.
        /// </summary>
        public Errors Errors { get; set; }
        /// <summary>
        /// Static, so shared by every UserService in the process. Each login replaces any entry
        /// with the same LoggedInUserID, and RestoreUserSession searches it by the token's id
        /// claim. Every access locks the list itself.
        /// </summary>
        public static List<SilverUserSession> RecentSilverUserSessions { get; set; }
        /// <summary>
        /// Same pattern for partners, with entries keyed by CurrentPartner and matched against a
        /// partner token's id claim by its string form.
        /// </summary>
        public static List<SilverPartnerSession> RecentSilverPartnerSessions { get; set; }

        /// <summary>
        /// Null until a login or token restore succeeds, and set back to null by Logout. Several
        /// members below dereference it directly, so they require a logged-in session.
        /// </summary>
        public SilverUserSession _loggedInUser { get; set; }
        public SilverPartnerSession _partnerSession { get; set; }
        public bool PartnerSessionExists { get { return _partnerSession != null; } }
        /// <summary>
        /// Requires a logged-in session; yields null when the session has no controller id.
        /// </summary>
        public string UserId { get { return _loggedInUser.CurrentUserControllerID?.ToString(); } }
        private readonly IServiceProvider serviceProvider;
        private readonly NavigationManager _navManager;
        private readonly IAccessControllerNewFacadeFactory acnfFactory;
        /// <summary>
        /// Key material for both GenerateToken and ValidateCurrentToken, so a token only validates
        /// on an instance that read the same value.
        /// </summary>
        private readonly string jwtSecret;


        // Define the event
        public event EventHandler<INotification> OnNotification;

        /// <summary>
        /// The static lists are created only by the first construction; later instances reuse the
        /// same lists and their cached sessions.
        /// </summary>
        public UserService(IServiceProvider serviceProvider, IConfiguration config, NavigationManager navManager, IAccessControllerNewFacadeFactory acnfFactory)
        {

            if (RecentSilverUserSessions == null)
            {
                RecentSilverUserSessions = new List<SilverUserSession>();
            }
            if (RecentSilverPartnerSessions == null)
            {
                RecentSilverPartnerSessions = new List<SilverPartnerSession>();
            }
            // Attempt to read token from IConfiguration, if not found, read from Environment Variable
            jwtSecret = config.GetSection("SilverJwtSecret").Value;

            // Lookup order is configuration, then the user environment, then the machine
            // environment. Construction fails if all three lack the value, so no instance exists
            // without a signing key.
            if (jwtSecret == null)
            {
                jwtSecret = Environment.GetEnvironmentVariable("SilverJwtSecret", EnvironmentVariableTarget.User);
                if (jwtSecret == null) { jwtSecret = Environment.GetEnvironmentVariable("SilverJwtSecret", EnvironmentVariableTarget.Machine); }
                if (jwtSecret == null) { throw new Exception("SilverJwtSecret is not configured in appsettings or Environment"); }

            }

            // No session exists yet, and GetLoggedInUser without a token restores nothing, so the
            // facade is created for a null session until a login rebuilds it.
            _ACNF = acnfFactory.GetAccessControllerNewFacade(GetLoggedInUser(null));
            Errors = new Errors();
            this.serviceProvider = serviceProvider;
            this._navManager = navManager;
            this.acnfFactory = acnfFactory;
        }

        #region LOGIN - LOGOUT - AUTHENTICATE
        /// <summary>
        /// Restores only when no session is set, so a token passed while a user is logged in is
        /// ignored. With a valid token the restore runs twice: once inside ValidateCurrentToken and
        /// again on the next line.
        /// </summary>
        public SilverUserSession GetLoggedInUser(string? token = null)
        {
            if (_loggedInUser == null && token != null && ValidateCurrentToken(token))
            {
                RestoreUserSession(token);
            }
            return _loggedInUser;
        }
        /// <summary>
        /// RestoreUserSession picks the partner or the user session from the token's role claim. A
        /// user token passed here fills _loggedInUser instead, and this method still returns null.
        /// </summary>
        public SilverPartnerSession GetLoggedInPartner(string? token = null)
        {
            if (_partnerSession == null && token != null && ValidateCurrentToken(token))
            {
                RestoreUserSession(token);
            }
            return _partnerSession;
        }
        /// <summary>
        /// Returns the text value of the credential mapped to the base entity property named
        /// BusinessController; the session must carry that credential.
        /// </summary>
        public string GetAuthenticationControllerName()
        {
            SilverUserSession user = GetLoggedInUser();
            BusinessEntityProperty businessController = user.CurrentUserCredentials.FirstOrDefault(x => x.BaseMappingBaseEntityPropertyName == "BusinessController");
            return businessController.ValueToString;

        }
        /// <summary>
        /// Clears only this instance's sessions; the static recent lists keep their entries, where
        /// a later token restore can still find them.
        /// </summary>
        public async Task Logout()
        {
            _loggedInUser = null;
            _partnerSession = null;
            RefreshRequested?.Invoke();
        }
        /// <summary>
        /// Runs the facade lookup on a worker thread. The base URL is the navigation manager's base
        /// URI without its trailing slash; if reading it throws, scheme and remote IP are joined
        /// instead. The user name is qualified by the application before lookup, and the facade
        /// result replaces the current session; Login treats null as a failed login.
        /// </summary>
        public async Task<SilverUserSession> AuthenticateUser(LoginViewModel login, string scheme, string remoteIp)
        {
            string baseUrl;
            await Task.Run(() =>
            {
                try
                {
                    baseUrl = _navManager.BaseUri.TrimEnd('/');
                }
                catch (Exception)
                {
                    baseUrl = $"{scheme}://{remoteIp}";
                }

                _loggedInUser = _ACNF.GetUserCredentials(SilverApplication.Instance.QualifyUserName(login.UserName), login.Password, remoteIp, "", baseUrl);

            });
            return _loggedInUser;
        }
        /// <summary>
        /// A value that is not a GUID skips the lookup, leaving the previous session in place and
        /// returning it.
        /// </summary>
        public async Task<SilverUserSession> AuthenticateUserBySilverUserId(string silverUserId, string scheme, string remoteIp)
        {
            string baseUrl;
            await Task.Run(() =>
            {
                try
                {
                    baseUrl = _navManager.BaseUri.TrimEnd('/');
                }
                catch (Exception)
                {
                    baseUrl = $"{scheme}://{remoteIp}";
                }

                Guid silverUserSbeId;
                bool success = Guid.TryParse(silverUserId, out silverUserSbeId);
                if (success)
                {
                    _loggedInUser = _ACNF.GetUserCredentialsByUserID(silverUserSbeId, Guid.Empty, remoteIp, "", baseUrl);
                }
            });
            return _loggedInUser;
        }
        /// <summary>
        /// Same base URL handling as AuthenticateUser; the session comes from the facade's e-mail
        /// lookup and replaces the current one.
        /// </summary>
        public async Task<SilverUserSession> AuthenticateByEmail(string email, string scheme, string remoteIp)
        {
            string baseUrl;
            await Task.Run(() =>
            {
                try
                {
                    baseUrl = _navManager.BaseUri.TrimEnd('/');
                }
                catch (Exception)
                {
                    baseUrl = $"{scheme}://{remoteIp}";
                }

                _loggedInUser = _ACNF.GetUserCredentialsByEmail(email, Guid.Empty, remoteIp, "", baseUrl);

            });
            return _loggedInUser;
        }
        /// <summary>
        /// Several central users can share one e-mail. This overload takes the first whose
        /// solution-name column equals solutionName and loads credentials by that user's key. With
        /// no match, the current session is left unchanged and returned.
        /// </summary>
        public async Task<SilverUserSession> AuthenticateByEmail(string email, string solutionName, string scheme, string remoteIp)
        {
            string baseUrl;
            await Task.Run(() =>
            {
                try
                {
                    baseUrl = _navManager.BaseUri.TrimEnd('/');
                }
                catch (Exception)
                {
                    baseUrl = $"{scheme}://{remoteIp}";
                }
                var user = _ACNF.GetSilverUsersByEmail(email).FirstOrDefault(u => u.Data.Property(AccessControllerFacadeConstants.COLUMNNAME_USERS_SOLUTIONNAME).ValueToString == solutionName);
                if (user != null) _loggedInUser = _ACNF.GetUserCredentialsByUserID((Guid)user.Data.KeyProperty.Value, Guid.Empty, remoteIp, "", baseUrl);

            });
            return _loggedInUser;
        }
        /// <summary>
        /// The facade's own errors are not copied here; a null session adds one fixed message.
        /// Configuration load runs only after a successful authentication, because it dereferences
        /// the session and rebuilds the facade for it.
        /// </summary>
        public async Task Login(LoginViewModel login, string scheme, string remoteIp)
        {
            Errors = new Errors();
            try
            {
                await Task.Run(async () =>
                {
                    // AuthenticateUser already assigns _loggedInUser, so this assignment stores
                    // the same result.
                    _loggedInUser = await AuthenticateUser(login, scheme, remoteIp);
                    if (_loggedInUser == null)
                    {
                        Errors.Add(new Error("Username or password is wrong!"));
                        return;
                    }
                    LoadLoggedinUserConfigs();

                });
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Order matters: the session is cached first, then the facade is rebuilt for it, and only
        /// that rebuilt facade receives the controller data and solution settings.
        /// </summary>
        private void LoadLoggedinUserConfigs()
        {
            // recalibrate current users session based on access Controller for renewal of login.
            lock (RecentSilverUserSessions)
            {
                // Replacing rather than appending keeps one cached entry per LoggedInUserID, so a
                // relogin refreshes the entry RestoreUserSession will find. Example: A and B
                // cached, A logs in again; the old A is removed and the new A appended, leaving B
                // then A.
                SilverUserSession userSession = RecentSilverUserSessions.FirstOrDefault(x => x.LoggedInUserID == _loggedInUser.LoggedInUserID);
                if (userSession != null) RecentSilverUserSessions.Remove(userSession);
                RecentSilverUserSessions.Add(_loggedInUser);
            }
            // From here on, facade calls and controllers made through ControllerFactory run for
            // this session.
            _ACNF = acnfFactory.GetAccessControllerNewFacade(_loggedInUser);
            // set solution configuration options , grant - revoke - UI action - UIForm access rights
            var silverSolution = SilverApplication.Instance.GetCurrentSolution(_loggedInUser?.CurrentSolution);
            // When no solution matches, the session stays set and cached, but controller data and
            // access settings are not loaded; callers see this only through Errors.
            if (silverSolution == null)
            {
                Errors.Add(new Error("Username doesnt exist in current Solutions domain!"));
                return;
            }
            try
            {
                // An exception while loading becomes an entry in Errors instead of propagating,
                // and RefreshRequested is then not raised.
                _ACNF.SetUserControllerData(_loggedInUser, silverSolution.ConfigurationManager.ControllerCache, silverSolution.TranslationsCache, silverSolution.ConfigurationManager.ConfigurationFile, silverSolution.Configuration);
                silverSolution.LoadAccessControllerSettings(_ACNF);
                RefreshRequested?.Invoke();
            }
            catch (Exception e)
            {
                Errors.Add(new Error(e.Message));
            }
        }
        #endregion
        #region PARTNER LOGIN - PARTNER CONTROLLER
        /// <summary>
        /// Partner credentials come straight from the facade, so no base URL is built and the user
        /// session is untouched. On failure the facade's errors are copied before the generic
        /// message, so the specific cause comes first in Errors.
        /// </summary>
        public async Task LoginAsPartner(LoginViewModel login, string remoteIp)
        {
            Errors = new Errors();
            try
            {
                await Task.Run(async () =>
                {
                    _partnerSession = _ACNF.GetPartnerCredentials(SilverApplication.Instance.QualifyUserName(login.UserName), login.Password, remoteIp, "");

                    if (_partnerSession == null)
                    {
                        if (_ACNF.Errors.Count > 0)
                        {
                            Errors.AddRange(_ACNF.Errors);
                        }
                        Errors.Add(new Error("A Partner Login is required!"));
                        return;
                    }
                    AddPartnerToRecentSessions();

                });
            }
            catch (Exception)
            {
                throw;
            }
        }
        private void AddPartnerToRecentSessions()
        {
            lock (RecentSilverPartnerSessions)
            {
                // Keeps one cached entry per CurrentPartner, so a new login of the same partner
                // replaces the older cached session.
                SilverPartnerSession partnerSession = RecentSilverPartnerSessions.FirstOrDefault(x => x.CurrentPartner == _partnerSession.CurrentPartner);
                if (partnerSession != null) RecentSilverPartnerSessions.Remove(partnerSession);
                RecentSilverPartnerSessions.Add(_partnerSession);
            }
        }
        #endregion
        #region UserType & Claims
        /// <summary>
        /// Returns AnonymousUser when there is no session, when the session is anonymous, or when
        /// the access-controller-type credential holds a code other than I, E or C.
        /// </summary>
        public UserType GetCurretUserType()
        {
            UserType userType = UserType.AnonymousUser;
            SilverUserSession user = GetLoggedInUser();

            if (user != null)
            {
                if (user.IsAnonymous)
                {
                    userType = UserType.AnonymousUser;
                }
                else
                {
                    string accessControllerType = user.CurrentUserCredentials.Find(p => p.Mapping.PropertyName == AccessControllerFacadeConstants.COLUMNNAME_USERS_ACCESSCONTROLLERTYPE).ValueToString;
                    switch (accessControllerType)
                    {
                        case "I":
                            userType = UserType.InternalUser;
                            break;
                        case "E":
                            userType = UserType.ExternalUser;
                            break;
                        case "C":
                            userType = UserType.ClientUser;
                            break;
                    }
                }
            }
            return userType;

        }
        /// <summary>
        /// Issues a user token, never a partner one, whose id claim is LoggedInUserID, the value
        /// RestoreUserSession matches against the recent user sessions. Requires a logged-in
        /// session.
        /// </summary>
        public string GenerateToken()
        {
            return GenerateToken(_loggedInUser.LoggedInUserID.ToString(), false, _loggedInUser.UserClaims);
        }
        /// <summary>
        /// Builds a JWT signed with HMAC-SHA256 over the secret's ASCII bytes, valid seven days
        /// from now in UTC. The id goes in as NameIdentifier, which the handler writes under the
        /// short name nameid; isPartner adds a Partner role, written as role. RestoreUserSession
        /// reads both short names, so these claim types must stay in step with it.
        /// </summary>
        public string GenerateToken(string userID, bool isPartner, List<Claim>? userClaims = null)
        {
            var key = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(jwtSecret));
            var issuer = "http://mysite.com"; // Change this to your domain name.
            var audience = "http://myaudience.com"; // Change this to your audience.
            var tokenHandler = new JwtSecurityTokenHandler();
            var claims = new ClaimsIdentity(new Claim[] {
                new Claim(ClaimTypes.NameIdentifier, userID.ToString()),
            });
            if (isPartner)
            {
                claims.AddClaim(new Claim(ClaimTypes.Role, "Partner"));
            }
            // Extra claims are appended as given; a second NameIdentifier or role claim is not
            // filtered out.
            if (userClaims != null) claims.AddClaims(userClaims);

            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = claims,
                Expires = DateTime.UtcNow.AddDays(7),
                Issuer = issuer,
                Audience = audience,
                SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256Signature)
            };
            var token = tokenHandler.CreateToken(tokenDescriptor);
            return tokenHandler.WriteToken(token);
        }
        //The claims and the issuer, audience, signing key must match the ones used during token generation.
        // takes a token string passed as parameter and checkes if its valid.
        public bool ValidateCurrentToken(string token)
        {

            // Issuer - site name
            var issuer = "http://mysite.com"; // Change this to your domain name.
            // Issuer, audience and key must equal those in GenerateToken, or every token it issued
            // fails here.
            var audience = "http://myaudience.com"; // Change this to your audience.
            var tokenHandler = new JwtSecurityTokenHandler();
            var key = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(jwtSecret));

            try
            {
                // Checks signature, issuer and audience; the library's default lifetime check also
                // applies, since it is not switched off.
                tokenHandler.ValidateToken(token, new TokenValidationParameters
                {

                    ValidateIssuerSigningKey = true,
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidIssuer = issuer,
                    ValidAudience = audience,
                    IssuerSigningKey = key
                }, out SecurityToken validatedToken);
                // True therefore means both a valid token and a restored session; a valid token
                // whose session cannot be restored still gives false. Any exception, from
                // validation or from the restore, gives false.
                return RestoreUserSession(token);
            }
            catch (Exception ex)
            {
                //token validation failed
                return false;
            }
        }
        /// <summary>
        /// Only parses the token, with no signature or lifetime check, so the claims are exactly
        /// what the token states.
        /// </summary>
        public IEnumerable<Claim>? GetTokensClaims(string token)
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            var webToken = tokenHandler.ReadToken(token) as JwtSecurityToken;
            return webToken.Claims;
        }
        /// <summary>
        /// Tokens carrying a Partner role restore _partnerSession; all others restore
        /// _loggedInUser. Each path first tries the static cache and accepts a hit only if the
        /// facade re-authenticates it. Otherwise it parses the id as a GUID and looks it up fresh.
        /// Example: a user token with id G not cached loads credentials for G, while a non-GUID id
        /// returns false.
        /// </summary>
        private bool RestoreUserSession(string token)
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            var webToken = tokenHandler.ReadToken(token) as JwtSecurityToken;
            // First throws when the token has no nameid claim; ValidateCurrentToken turns that
            // into false.
            var userId = webToken.Claims.First(claim => claim.Type == "nameid").Value;
            if (webToken.Claims.Any(x => x.Type == "role" && x.Value == "Partner"))
            {
                SilverPartnerSession partnerSession;
                // The lock covers only the search; the found session is used after the lock is
                // released.
                lock (RecentSilverPartnerSessions) partnerSession = RecentSilverPartnerSessions.FirstOrDefault(x => x.CurrentPartner.ToString() == userId);
                if (partnerSession != null)
                {
                    if (_ACNF.Authenticate(partnerSession, true))
                    {
                        _partnerSession = partnerSession;
                        return true;
                    }
                }
                if (Guid.TryParse(userId, out Guid userGuid))
                {
                    // A partner restored this way is not added to the recent list, unlike a fresh
                    // user session, which LoadLoggedinUserConfigs caches.
                    _partnerSession = _ACNF.GetPartnerCredentialsByUserLog(userGuid, Guid.NewGuid(), "", "", "");
                    if (_partnerSession != null)
                    {
                        return true;
                    }
                }
            }
            else
            {
                SilverUserSession userSession;
                lock (RecentSilverUserSessions) userSession = RecentSilverUserSessions.FirstOrDefault(x => x.LoggedInUserID.ToString() == userId);
                if (userSession != null)
                {
                    if (_ACNF.Authenticate(userSession, true))
                    {
                        _loggedInUser = userSession;
                        return true;
                    }
                }
                // if SOE timeout reuse the userID in from access controller
                if (Guid.TryParse(userId, out Guid userGuid))
                {
                    // A fresh session goes through LoadLoggedinUserConfigs, which rebuilds the
                    // facade and loads solution data. A cache hit above only sets the session and
                    // leaves the facade as it was.
                    _loggedInUser = _ACNF.GetUserCredentialsByUserID(userGuid, Guid.NewGuid(), "", "", "");
                    if (_loggedInUser != null)
                    {
                        LoadLoggedinUserConfigs();
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion
        #region UserController
        /// <summary>
        /// Fetches the user's own entity from the controller named by the session, through a
        /// controller service resolved on each call. Requires a logged-in session.
        /// </summary>
        public async Task<SilverBusinessEntity> GetUserControllerEntity()
        {
            var controllerService = serviceProvider.GetService<IControllerService>();
            return await controllerService.GetSbeAsync(_loggedInUser.GetUserControllerName(), _loggedInUser.CurrentUserControllerID.ToString());
        }


        #endregion
        #region PASSWORGD
        /// <summary>
        /// CheckIfUserName decides between reset by qualified user name and reset by e-mail. Both
        /// paths fill the user id, reset e-mail, language, e-mail and user name through out
        /// parameters, which feed the reset message. Each error is both posted as a notification
        /// and returned in the result. Notifications are dropped when nobody is logged in, so a
        /// signed-out caller must read the result.
        /// </summary>
        public async Task<SilverActionResult> RequestResetPassword(string userNameOrEmail, string remoteIp)
        {

            return await Task.Run(() => {
                Guid userId = Guid.Empty;
                string resetPasswordEmail = "";
                string email = userNameOrEmail;
                string userName = "";
                string hashedParameter = "";
                string userLanguage = "";

                // Passed empty to both facade reset calls.
                string solutionName = "";
                var resetNeedsUserName = CheckIfUserName(userNameOrEmail);
                bool success = false;
                if (resetNeedsUserName)
                {
                    // A failing facade call returns at once, so the message step below runs only
                    // after a successful reset.
                    success = _ACNF.ResetUserPasswordByName(userNameOrEmail, solutionName, remoteIp, out userId, out resetPasswordEmail, out userLanguage, out email, out userName);
                    if (!success)
                    {
                        foreach (var error in _ACNF.Errors)
                        {
                            SetNotification(new Notification { Message = error.Message, TypeOfNotification = INotification.NotificationType.Error });
                        }
                        return new SilverActionResult(SilverActionResult.SilverActionsResults.Failed, _ACNF.Errors);
                    }
                }

                else
                {
                    email = userNameOrEmail;
                    // The trimmed input goes in as the user-name argument and the untrimmed value
                    // as e-mail; the out e-mail then overwrites email for the message step.
                    string trimmedUserName = userNameOrEmail.Trim();

                    success = _ACNF.ResetUserPasswordByEmail(email, solutionName, trimmedUserName, remoteIp, out userId, out resetPasswordEmail, out userLanguage, out email, out userName);
                    if (!success)
                    {
                        foreach (var error in _ACNF.Errors)
                        {
                            SetNotification(new Notification { Message = error.Message, TypeOfNotification = INotification.NotificationType.Error });
                        }
                        return new SilverActionResult(SilverActionResult.SilverActionsResults.Failed, _ACNF.Errors);
                    }
                }

                if (success)
                {
                    // The reset message is sent by a UserManager bound to the application
                    // configuration, the physical path and the current base URI.
                    UserManager userManager = new UserManager(SilverApplication.Instance.Configuration, "", GlobalConfiguration.Instance.PhysicalApplicationPath, _navManager.BaseUri);
                    success = userManager.SendResetPasswordMessage(email, resetPasswordEmail, userId, userLanguage, userName, remoteIp);
                    // Its errors are posted even when the send succeeded.
                    foreach (var error in userManager.Errors)
                    {
                        SetNotification(new Notification { Message = error.Message, TypeOfNotification = INotification.NotificationType.Error });
                    }
                    if (!success) return new SilverActionResult(SilverActionResult.SilverActionsResults.Failed, userManager.Errors);
                    var positiveResult = "Reset password request sent! please check your email.";
                    SetNotification(new Notification { Message = positiveResult, TypeOfNotification = INotification.NotificationType.Success });
                    return new SilverActionResult(SilverActionResult.SilverActionsResults.Success, successMessage: positiveResult);
                }

                return new SilverActionResult(SilverActionResult.SilverActionsResults.InternalError);
            });

        }
        private bool CheckIfUserName(string userNameOrEmail)
        {
            if (userNameOrEmail.Contains("\\"))
            {
                return true;
            }
            return false;
        }
        public async Task<SilverActionResult> ResetPassword(string userId, string password)
        {
            return await Task.Run(() => {
                // Trims the new password, hashes it and stores the hash for the parsed id. A
                // malformed id makes Guid.Parse throw before any update, and a failed update
                // returns no error detail.
                bool updated = _ACNF.UpdateUserPassword(Guid.Parse(userId), SecurityUtils.HashPassword(password.Trim()));
                if (updated)
                {
                    SetNotification(new Notification { Message = "Your Password has been changed successfully.", TypeOfNotification = INotification.NotificationType.Success });
                    return new SilverActionResult(SilverActionResult.SilverActionsResults.Success);
                }
                return new SilverActionResult(SilverActionResult.SilverActionsResults.Failed);
            });

        }
        /// <summary>
        /// The link is valid only when UserManager.ResetTokens holds an entry for the user whose
        /// GUID equals the link's, and the facade then returns credentials for that user and GUID.
        /// Both strings must be GUIDs, or Guid.Parse throws. The credentials are discarded; only
        /// their presence counts.
        /// </summary>
        public bool ValidateResetPasswordLink(string userIdString, string guidString, string remoteIpAddress, string userAgent)
        {
            Guid userId = Guid.Parse(userIdString);
            Guid guid = Guid.Parse(guidString);
            string baseUrl = _navManager.BaseUri;
            var user = UserManager.ResetTokens.TryGetValue(userId, out Guid token) && token == guid ? _ACNF.GetUserCredentialsByUserID(userId, guid, remoteIpAddress, userAgent, baseUrl) : null;

            return user != null;
        }

        #endregion

        #region USER & ROLES

        /// <summary>
        /// Compares each role's Code property with role after lower-casing both, so case is
        /// ignored; returns false with no session.
        /// </summary>
        public bool UserInRole(string role)
        {
            if (_loggedInUser == null)
            {
                return false;
            }
            SilverBusinessEntityList userRoles = _ACNF.GetUserRoles(_loggedInUser.CurrentUser);
            return userRoles.Any(x => x.Data.Property("Code").ValueToString.ToLower() == role.ToLower());
        }

        /// <summary>
        /// Returns null, not an empty list, when nobody is logged in.
        /// </summary>
        public SilverBusinessEntityList GetUserRoles()
        {
            if (_loggedInUser == null)
            {
                return null;
            }
            return _ACNF.GetUserRoles(_loggedInUser.CurrentUser);
        }

        #endregion

        #region MISC
        /// <summary>
        /// Get all users in the solution database
        /// </summary>
        /// <returns></returns>
        public async Task<List<SilverUserModel>> GetSolutionUsers(SilverSolution solution)
        {
            // Delegates by the solution's configured name.
            return await GetSolutionUsers(solution.Configuration.Name);
        }

        /// <summary>
        /// Get all users in the solution database by the solution name (Using this method in backupMigrate it not finding the solution)
        /// </summary>
        /// <param name="solutionName"> solution name </param>
        /// <returns></returns>
        public async Task<List<SilverUserModel>> GetSolutionUsers(string solutionName)
        {
            var controllerService = serviceProvider.GetService<IControllerService>();
            // The controller gets a stub session holding only the solution name, so the query runs
            // without a logged-in user; an empty search-field list is passed. Each returned entity
            // is wrapped in a SilverUserModel, in the order returned.
            SilverBusinessController userController = SilverApplication.CreateBusinessController("Person", new SilverUserSession { CurrentSolution = solutionName });
            SilverBusinessEntityList solutionUsersSbel = await controllerService.GetSbelAsync(userController, new List<Models.SearchFieldModel>(), null, null, 0, 0);
            List<SilverUserModel> solutionUsers = new List<SilverUserModel>();
            foreach (SilverBusinessEntity sbe in solutionUsersSbel)
            {
                SilverUserModel user = new SilverUserModel(sbe.Data);
                solutionUsers.Add(user);
            }
            return solutionUsers;
        }

        #endregion
        #region Impersonation

        public void ExistImpersonation()
        {

            // Returns to the real identity by impersonating the stored original controller id,
            // which AllowImpersonation accepts only because it matches. With no impersonation
            // active, that id is null or empty and nothing happens.
            this.ImpersonateUser(_loggedInUser.OriginalUserControllerID);
        }
        /// <summary>
        /// OriginalUserControllerID is the state: null or empty means not impersonating; non-empty
        /// means the session acts as another user and holds the real user's controller id, type id
        /// and user id. The first impersonation copies these from the current credentials, and
        /// asking for the original again clears them. Then the target's central users are loaded,
        /// and CurrentUser and the solution switch to the entry whose controller id matches.
        /// </summary>
        public void ImpersonateUser(string userControllerID)
        {
            if (userControllerID != null && AllowImpersonation(userControllerID))
            {
                if (_loggedInUser.OriginalUserControllerID != null)
                {
                    // Null and empty both mean no impersonation yet, and both branches copy the
                    // same three values.
                    if (_loggedInUser.OriginalUserControllerID.Length == 0)
                    {// first time set original credentials to current
                        _loggedInUser.OriginalUserControllerID = _loggedInUser.CurrentUserCredentials.Find(p => p.Mapping.PropertyName == AccessControllerFacadeConstants.COLUMNNAME_USERS_USERCONTROLLERID).ValueToString;
                        _loggedInUser.OriginalUserTypeID = (Guid)_loggedInUser.CurrentUserCredentials.Find(p => p.Mapping.PropertyName == AccessControllerFacadeConstants.COLUMNNAME_USERS_USERTYPEID).Value;
                        _loggedInUser.OriginalUserID = (Guid)_loggedInUser.CurrentUserCredentials.Find(p => p.Mapping.PropertyName == AccessControllerFacadeConstants.COLUMNNAME_USERS_USERID).Value;
                    }
                    else
                    {// now imipersonated! if se same userControllerID reset it back to current
                        // While impersonating, AllowImpersonation only lets through the original
                        // id, so on every permitted call in this state the comparison matches and
                        // the originals are cleared.
                        if (userControllerID.ToLower() == _loggedInUser.OriginalUserControllerID.ToLower())
                        {
                            _loggedInUser.OriginalUserControllerID = "";
                            _loggedInUser.OriginalUserTypeID = Guid.Empty;
                            _loggedInUser.OriginalUserID = Guid.Empty;
                        }
                    }
                }
                else
                {
                    _loggedInUser.OriginalUserControllerID = _loggedInUser.CurrentUserCredentials.Find(p => p.Mapping.PropertyName == AccessControllerFacadeConstants.COLUMNNAME_USERS_USERCONTROLLERID).ValueToString;
                    _loggedInUser.OriginalUserTypeID = (Guid)_loggedInUser.CurrentUserCredentials.Find(p => p.Mapping.PropertyName == AccessControllerFacadeConstants.COLUMNNAME_USERS_USERTYPEID).Value;
                    _loggedInUser.OriginalUserID = (Guid)_loggedInUser.CurrentUserCredentials.Find(p => p.Mapping.PropertyName == AccessControllerFacadeConstants.COLUMNNAME_USERS_USERID).Value;
                }
                if (userControllerID.Length > 0)
                {
                    SilverBusinessEntityList userList = _ACNF.GetSilverUserByUserControllerID(userControllerID);
                    if (userList.Count > 0)
                    {
                        // Empty here means this call returns to the real user, so the list widens
                        // to every central user sharing the first match's e-mail. Example: U1
                        // impersonates U2; originals are set to U1 and only U2's entries load.
                        // Later ExistImpersonation passes U1, the originals clear, all users with
                        // U1's e-mail load, and CurrentUser becomes U1's entry.
                        if (_loggedInUser.OriginalUserControllerID.Length == 0)
                        {
                            userList = _ACNF.GetSilverUsersByEmail(userList[0].Data.Properties.Find(p => p.Mapping.PropertyName == AccessControllerFacadeConstants.COLUMNNAME_USERS_EMAIL).ValueToString);
                        }
                        // Keyed by each user's user-id column, so two entries with the same user
                        // id make ToDictionary throw.
                        _loggedInUser.UserCredentialsDictionary = userList.ToDictionary(u => (Guid)u.Data.Properties.Find(p => p.Mapping.PropertyName == AccessControllerFacadeConstants.COLUMNNAME_USERS_USERID).Value, u => u.Data.Properties);
                        // Picks the user id of the entry whose controller id equals the requested
                        // one, ignoring case.
                        _loggedInUser.CurrentUser = (Guid)userList.Where(u => u.Data.Properties.Find(p => p.Mapping.PropertyName == AccessControllerFacadeConstants.COLUMNNAME_USERS_USERCONTROLLERID).ValueToString.ToLower() == userControllerID.ToLower()).Select(u => u.Data.Properties.Find(p => p.Mapping.PropertyName == AccessControllerFacadeConstants.COLUMNNAME_USERS_USERID).Value).FirstOrDefault();
                        _loggedInUser.SetCurrentSolutionByUserID(_loggedInUser.CurrentUser);
                    }
                    else
                    {
                        // An unknown target clears the stored originals, so the session counts as
                        // not impersonating even though its credentials were not switched.
                        _loggedInUser.OriginalUserControllerID = "";
                        _loggedInUser.OriginalUserTypeID = Guid.Empty;
                        _loggedInUser.OriginalUserID = Guid.Empty;
                    }
                }
            }
        }
        public bool AllowImpersonation(string userControllerID)

        {
            if (userControllerID != null && userControllerID.Length > 0)
            {
                if (_loggedInUser != null)
                {
                    if (_loggedInUser.OriginalUserControllerID == null || _loggedInUser.OriginalUserControllerID.Length == 0)
                    {
                        return _loggedInUser.GetUserAccessControllerType() == "I" && (_loggedInUser.IsUserInOneRole(AccessControllerFacadeConstants.SILVERROLETYPEID_IMPERSONATE) || _loggedInUser.IsUserInOneRole(AccessControllerFacadeConstants.SILVERROLETYPEID_USERMANAGER));
                    }
                    else
                    {
                        return (_loggedInUser.OriginalUserControllerID.ToLower() == userControllerID.ToLower());
                    }
                }
            }
            return false;
        }
        #endregion
        #region New user
        public bool RegisterNewSilverUser(NewSilverUserViewModel newUser)
        {
            // Forwards the model's fields with a fixed expiration date instead of a value taken
            // from the model.
            bool success = RegisterNewSilverUser(newUser.UserId, newUser.SolutionName, newUser.UserName, newUser.HashedPassword, newUser.Email, newUser.AccessControllerID, newUser.DefaultLanguageCode, newUser.DefaultUserTypeID, newUser.DefaultUserGroupID, newUser.DefaultUserLevelID, new DateTime(2025, 12, 31), newUser.UserControllerID);
            return success;
        }
        public bool RegisterNewSilverUser(Guid userId, string solutionName, string userName, string hashedPassword, string email, Guid accessControllerID, string defaultLanguageCode, Guid? defaultUserTypeID, Guid? defaultUserGroupID, Guid? defaultUserLevelID, DateTime? expirationDate, string userControllerID)
        {
            // Comes from ControllerFactory, so the controller works through the facade current at
            // this call.
            SilverUserController userController = ControllerFactory.SilverUserController;
            bool success = userController.CreateEntity(userId, solutionName, userName, hashedPassword, email, accessControllerID, defaultLanguageCode, defaultUserTypeID, defaultUserGroupID, defaultUserLevelID, expirationDate, userControllerID);
            return success;
        }

        #endregion
        #region Navigation
        /// <summary>
        /// Notifications attach to the logged-in session; with no session they are dropped without
        /// error.
        /// </summary>
        public void SetNotification(INotification notification)
        {
            if (_loggedInUser != null)
            {
                _loggedInUser.SetNotification(notification);
            }
        }
        /// <summary>
        /// The success, failed and warning helpers differ only in the notification type they set.
        /// </summary>
        public void SetSucessNotification(string message, string? title)
        {
            Notification notification = new Notification
            {
                Message = message,
                Title = title,
                TypeOfNotification = INotification.NotificationType.Success
            };
            SetNotification(notification);
        }
        public void SetFailedNotification(string message, string? title)
        {
            Notification notification = new Notification
            {
                Message = message,
                Title = title,
                TypeOfNotification = INotification.NotificationType.Error
            };
            SetNotification(notification);
        }

        public void SetWarningNotification(string message, string? title)
        {
            Notification notification = new Notification
            {
                Message = message,
                Title = title,
                TypeOfNotification = INotification.NotificationType.Warning
            };
            SetNotification(notification);
        }


        #endregion
        #region User Controller Access Control
        /// <summary>
        /// Link an existing central user to a user of the current user controller
        /// </summary>
        /// <param name="silverUserID"></param>
        /// <param name="userId"></param>
        public async Task LinkUserToSilverCentral(Guid silverUserID, string userId)
        {

            // Two writes, in order: the central user is linked to the controller user id, then
            // that controller user's entity gets the central id in its user-id column and is
            // saved. If the second step throws, the first write stays. Requires a logged-in
            // session.
            SilverUserController userController = ControllerFactory.SilverUserController;

            userController.LinkUserControllerID(silverUserID, userId.ToString());
            var controllerService = serviceProvider.GetService<IControllerService>();
            SilverBusinessEntity userSbe = await controllerService.GetSbeAsync(_loggedInUser.GetUserControllerName(), userId);
            userSbe.Data.Property(AccessControllerFacadeConstants.COLUMNNAME_USERS_USERID).Value = silverUserID;
            await controllerService.UpdateSbeAsync(userSbe.Data, false, false);
        }
        public async Task<string> CreateSilverUser(string userControllerID, string accessControllerType, string userName, string password, string email, bool sendEmail, string baseUrl, bool blocked)
        {
            // Returns the new or reused central user id as a string. If user name or e-mail is
            // missing, or no access controller exists for the solution and type, it instead
            // returns an empty GUID string and adds an entry to Errors. Requires a current
            // solution.
            SilverSolution solution = SilverApplication.Instance.GetCurrentSolution(_loggedInUser?.CurrentSolution);

            Guid userID = Guid.NewGuid();
            if (userName == null || userName.Length == 0)
            {
                Errors.Add(new Error("Mandatory: Username"));
                return Guid.Empty.ToString();
            }
            else if (email == null || email.Length == 0)
            {
                Errors.Add(new Error("Mandatory: Email address"));
                return Guid.Empty.ToString();
            }
            else
            {
                SilverAccessControllerController accessControllerController = ControllerFactory.SilverAccessControllerController;
                var accessController = accessControllerController.SearchEntity(solution.Configuration.Name, accessControllerType);
                if (accessController == null)
                {
                    Errors.Add(new Error("Can not fetch solution data"));
                    return Guid.Empty.ToString();
                }
                Guid accessControllerID = (Guid)accessController.Data.KeyProperty.Value;


                string userNamePrefix = solution.Configuration.Name + "\\";
                if (!userName.StartsWith(userNamePrefix))
                {
                    userName = userNamePrefix + userName;
                }

                SilverUserController userController = ControllerFactory.SilverUserController;
                // An existing central user with this name is reused by key, so the password,
                // e-mail and blocked flag are not applied to it; only a new name creates an entity
                // with the pre-generated id.
                SilverBusinessEntity silverUserSbe = userController.SearchByUsername(userName);
                if (silverUserSbe == null)
                {
                    userController.CreateEntity(userID, solution.Configuration.Name, userName, password, email, accessControllerID, blocked);
                }
                else
                {
                    userID = (Guid)silverUserSbe.Data.KeyProperty.Value;
                }




                // push entity to controller.

                await LinkUserToSilverCentral(userID, userControllerID);

                // The confirmation message is given the user name and the password exactly as
                // passed in.
                if (sendEmail)
                {
                    UserManager userManager = new UserManager(SilverApplication.Instance.Configuration, solution.Configuration.Name, "", baseUrl);
                    userManager.SendConfirmationMessage("Create account", email, null, null, userName, password);
                }

            }
            return userID.ToString();

        }


        /// <summary>
        /// Reads the blocked column as an int; any value above zero counts as blocked. The answer
        /// is the result object of a successful result, and a failed lookup is passed through
        /// unchanged.
        /// </summary>
        public async Task<SilverActionResult> IsSilverUserBlocked(Guid silverUserId)
        {

            SilverActionResult userActionResult = await GetSilverUser(silverUserId);

            if (userActionResult.Result != SilverActionResult.SilverActionsResults.Success)
            {
                return userActionResult;
            }

            SilverBusinessEntity silverUserSbe = userActionResult.ResultObject as SilverBusinessEntity;
            int blocked = (int)silverUserSbe.Data.Property(AccessControllerFacadeConstants.COLUMNNAME_BASICUSER_BLOCKED).Value;

            if (blocked > 0)
            {
                return new SilverActionResult(SilverActionResult.SilverActionsResults.Success, null, null, true);
            }
            return new SilverActionResult(SilverActionResult.SilverActionsResults.Success, null, null, false);
        }

        public async Task<SilverActionResult> BlockSilverUser(Guid silverUserId)
        {

            SilverActionResult userActionResult = await GetSilverUser(silverUserId);

            if (userActionResult.Result != SilverActionResult.SilverActionsResults.Success)
            {
                return userActionResult;
            }
            SilverBusinessEntity silverUserSbe = userActionResult.ResultObject as SilverBusinessEntity;

            // Block writes 1 and unblock writes 0 on the fetched entity, then both save through
            // UpdateSilverUser and return its result.
            silverUserSbe.Data.Property(AccessControllerFacadeConstants.COLUMNNAME_BASICUSER_BLOCKED).Value = 1;


            return await UpdateSilverUser(silverUserSbe);
        }

        public async Task<SilverActionResult> UnBlockSilverUser(Guid silverUserId)
        {
            SilverActionResult userActionResult = await GetSilverUser(silverUserId);

            if (userActionResult.Result != SilverActionResult.SilverActionsResults.Success)
            {
                return userActionResult;
            }

            SilverBusinessEntity silverUserSbe = userActionResult.ResultObject as SilverBusinessEntity;

            silverUserSbe.Data.Property(AccessControllerFacadeConstants.COLUMNNAME_BASICUSER_BLOCKED).Value = 0;


            return await UpdateSilverUser(silverUserSbe);
        }

        public async Task<SilverActionResult> GetSilverUser(Guid silverUserId)
        {
            SilverUserController silverUserController = ControllerFactory.SilverUserController;
            // Failure carries the controller's errors and a not-found message; success carries the
            // entity as the result object.
            var silverUserSbe = silverUserController.RetrieveEntity(silverUserId);
            if (silverUserSbe == null)
            {
                return new SilverActionResult(SilverActionResult.SilverActionsResults.Failed, silverUserController.Errors, "User not found!");
            }
            return new SilverActionResult(SilverActionResult.SilverActionsResults.Success, null, null, silverUserSbe);

        }
        public async Task<SilverActionResult> UpdateSilverUser(SilverBusinessEntity user)
        {
            SilverUserController silverUserController = ControllerFactory.SilverUserController;
            // Success is judged by the controller's error count after the update.
            silverUserController.UpdateEntity(user.Data);
            if (silverUserController.Errors.Count > 0)
            {
                return new SilverActionResult(SilverActionResult.SilverActionsResults.Failed, silverUserController.Errors, "update user failed!");
            }
            return new SilverActionResult(SilverActionResult.SilverActionsResults.Success, null, null, user);
        }


        #endregion
        #region User Menagement
        /// <summary>
        /// Each access builds a new factory around the facade current at that moment, so
        /// controllers taken after a login work through the rebuilt facade.
        /// </summary>
        SilverCentralControllerFactory ControllerFactory
        {
            get
            {
                return new SilverCentralControllerFactory(_ACNF);
            }
        }
        #endregion
    }
}
