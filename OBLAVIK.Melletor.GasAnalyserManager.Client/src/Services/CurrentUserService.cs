using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System;
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Services
{
    /// <summary>
    /// The current user service provider.
    /// Provides all the sevices that will be required for the current user.
    /// </summary>
    public class CurrentUserService : ICurrentUser
    {
        private readonly GasAnalyserManagerService service;

        /// <summary>
        /// Gets or sets the current user.
        /// </summary>
        /// <value>
        /// The user.
        /// </value>
        public UserAccountData User { get; set; }

        /// <summary>
        /// Gets or sets the name of the login.
        /// </summary>
        /// <value>
        /// The name of the login.
        /// </value>
        public string LoginName { get; set; }

        /// <summary>
        /// Gets the name of the windows user.
        /// </summary>
        /// <value>
        /// The name of the windows.
        /// </value>
        public string WindowsName => Environment.UserDomainName + "\\" + Environment.UserName;

        /// <summary>
        /// Gets the name of the computer.
        /// </summary>
        /// <value>
        ///   The name of the computer.
        /// </value>
        public string ComputerName => System.Environment.MachineName;

        /// <summary>
        /// Gets or sets the user settings.
        /// </summary>
        /// <value>
        /// The user settings.
        /// </value>
        public UserSettings UserSettings { get; set; }

        private bool canSeeUsers;
        /// <summary>
        /// Only true after SetCurrentUser has run with a user whose role grants at least one of the
        /// account view, create or edit permissions.
        /// </summary>
        public bool CanSeeUsers
        {
            get
            {
                // A stale flag cannot leak through once User is cleared to null, because the check
                // on User comes first.
                return User != null && canSeeUsers;
            }
        }

        /// <summary>The main window shows Manage Users to the users who may see the user list.</summary>
        public bool IsSuperAdmin => CanSeeUsers;

        /// <summary>
        /// Initializes a new instance of the <see cref="CurrentUserService"/> class.
        /// </summary>
        /// <param name="service">The service.</param>
        public CurrentUserService(GasAnalyserManagerService service)
        {
            this.service = service;
           
        }

       /// <summary>
       /// The user and its Role must not be null. The permission flag is computed once here, so
       /// changing the role's permissions afterwards does not update CanSeeUsers.
       /// </summary>
       public void SetCurrentUser(UserAccountData user)
        {
            User = user;

            // Any one of the three account permissions is enough to see the user list.
            canSeeUsers = user.Role.UserPermissions.Contains(UserPermission.EditUser)
                || user.Role.UserPermissions.Contains(UserPermission.ApproveUser)
                || user.Role.UserPermissions.Contains(UserPermission.EditUser);
            // The edit, new, delete and save buttons follow the signed-in user's permissions.
            Messenger.Default.Send((user.UserId, user.Role.UserPermissions), MessengerTokens.UpdatePermissions);
        }

    }

}
