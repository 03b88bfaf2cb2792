using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    /// <summary>
    /// user repository
    /// </summary>
    public class UserRepository : IUserRepository
    {
        private readonly OBLAVIKGasAnalyserManagerContext db;
        private IUserManager UManager;
        private Dictionary<Guid, UserGroup> GroupsMembers;
        private List<UserGroup> Groups;

        /// <summary>
        /// Constructor to Loads 
        /// </summary>
        public UserRepository(OBLAVIKGasAnalyserManagerContext db)
        {
            this.db = db;
            UManager = new UserManager();
            LoadDictionary();
        }

        /// <summary>
        /// Find user by login
        /// </summary>
        /// <param name="login"></param>
        /// <returns></returns>
        public Users FindUser(string login) {
            var user = db.Users.Where(user => string.Compare(login, user.LoginName) == 0);
            return user.FirstOrDefault();
        }

        /// <summary>
        /// Find user by id.
        /// </summary>
        /// <param name="id"></param>
        /// <returns>user, just one</returns>
        public Users FindUserByID(Guid id)
        {
            var user = db.Users.Where(user => user.Id == id);
            return user.FirstOrDefault();
        }
        /// <summary>
        /// Create a new user
        /// </summary>
        /// <param name="data">User info</param>
        /// <returns>If positive count of elements saved </returns>
        public (int, Guid) SaveUser(UserAccountData data)
        {
            var g = db.GroupMembers.Where(row => true).GroupBy(row => true);

            Users newUser = new Users()
            {
                Id = Guid.NewGuid(),
                LoginName = data.LoginName,
                FirstName = data.FirstName,
                LastName = data.LastName,
                MobilePhone = data.MobilePhone,
                IdentityProvider = (int)data.IProvider,
                Password = data.IProvider == IdentityProvider.GAM ? UManager.EncodePW(data.Password) : "windowslogin",
                TimeCreatedUtc = DateTime.UtcNow
            };

            
            db.Users.Add(newUser);
            var rowsAffected = 0;
            if (data.Role != null)
            {
                int groupid = g.Select(r => r.Max(x => x.Id)).FirstOrDefault();
                groupid++;
                GroupMembers groupmember = new GroupMembers()
                {
                    Id = groupid,
                    GroupId = data.Role.GroupId,
                    MemberId = newUser.Id,
                    MemberType = 0
                };

                db.GroupMembers.Add(groupmember);
            }

            rowsAffected = db.SaveChanges();
            return (rowsAffected, newUser.Id);
        }


        /// <summary>
        /// This fuction load the GroupMembers  dictionary and load this in the parameters in the class.
        /// </summary>
        private void LoadDictionary()
        {
            this.GroupsMembers = new();
            //Loads the Groups List
            this.Groups = db.Groups
                            .Select(g => new UserGroup
                            {
                                GroupId = g.Id,
                                GroupName = g.Name,
                                UserPermissions = new List<UserPermission>()
                            }).ToList();

            //Loads the permission for every group
            foreach (UserGroup ug in this.Groups)
            {
                List<int> permi = db.Permissions.Join(db.PermissionTypes,
                                p => p.PermissionTypeId,
                                pt => pt.Id,
                                (p, pt) => new { p, pt })
                                .Where(h => h.p.MemberId == ug.GroupId)
                                .Select(h => h.pt.Id)
                                .ToList();
                foreach (var p in permi)
                    ug.UserPermissions.Add((UserPermission)p);

                List<Guid> members = db.GroupMembers.Where(gm => gm.GroupId == ug.GroupId).Select(gm => gm.MemberId).ToList();
                foreach (var m in members)
                    this.GroupsMembers.Add(m, ug);
            }
        }

        /// <summary>
        /// Compare the password with the decrypted db password.
        /// </summary>
        /// <param name="user"></param>
        /// <param name="pass"></param>
        /// <returns></returns>
        public bool AuthorizePW(Users user, string pass)
        {
            var pw = UManager.DecodePW(user.Password);
            return pass == pw;
        }

        /// <summary>
        /// Authentificate the windows user session with the Active Directory 
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public bool AuthorizeAD(string domain,string username, string pass)
        {
            using (PrincipalContext context = new(ContextType.Domain,domain))
            {
                return context.ValidateCredentials(username, pass);
            }
        }

        /// <summary>
        /// Connect to the domain server to find the username exists in the domain
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public bool FindAD(string domain, string username)
        {
            try
            {
                // Create the context for the domain connection
                using (PrincipalContext c = new PrincipalContext(ContextType.Domain, domain, null, ContextOptions.SimpleBind))
                {
                    using (Principal userP = Principal.FindByIdentity(c, IdentityType.SamAccountName, username))
                    {
                        return userP is not null;
                    }
                }
            }
            catch (PrincipalOperationException e)
            {
                Console.WriteLine("Error: " + e.Message);
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unexpected error: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Get the user infomation and the Role GroupId that belong, with the aim to modify the user
        /// </summary>
        /// <param name="id">user id</param>
        /// <returns>GroupId - the userid</returns>
        public UserAccountData GetUserAccount(Guid id)
        {

            var user = db.Users.Where(user => user.Id == id)
                                .Select(user => new UserAccountData()
                                {
                                    UserId = user.Id,
                                    FirstName = user.FirstName,
                                    LastName = user.LastName,
                                    LoginName = user.LoginName,
                                    Role = this.GroupsMembers.ContainsKey(id) ? this.GroupsMembers[id] : null,
                                    MobilePhone = user.MobilePhone,
                                    IProvider = (IdentityProvider)user.IdentityProvider,
                                    ResetPWD = user.IsPasswordExpired
                                }
                                );
            return user.FirstOrDefault();
        }

        /// <summary>
        /// Get all users 
        /// </summary>
        /// <returns>list of users</returns>
        public List<UserAccountData> GetUsersAccounts()
        {
            //NO listar el usuario especial --- AnonymousUser
            Guid noid = new Guid();
            var users = db.Users.Where(user => user.Id != noid)
                                .Select(user => new UserAccountData()
                                {
                                    UserId = user.Id,
                                    FirstName = user.FirstName,
                                    LastName = user.LastName,
                                    LoginName = user.LoginName,
                                    MobilePhone = user.MobilePhone,
                                    IProvider = (IdentityProvider)user.IdentityProvider,
                                    ResetPWD = user.IsPasswordExpired
                                }
                                ).ToList();
            foreach (var u in users)
            {
                if (GroupsMembers.ContainsKey(u.UserId))
                    u.Role = GroupsMembers[u.UserId];
            }

            return users;
        }

        /// <summary>
        /// Update a user information and role
        /// </summary>
        /// <param name="data">userid, logginname, firstname, lastname, password, role</param>
        /// <returns>true if the update was successfully</returns>
        public bool UpdateUser(UserAccountData data)
        {
            var g = db.GroupMembers.Where(row => true).GroupBy(row => true);

            if (data != null)
            {
                var users = db.Users.Where(user => user.Id == data.UserId);

                Users user = users.FirstOrDefault();
                user.LoginName = data.LoginName;
                user.FirstName = data.FirstName;
                if (string.IsNullOrWhiteSpace(data.Password) && data.IProvider == IdentityProvider.AD)
                    data.Password = "windowslogin";
                // The accounts list carries no passwords: an account sent back without one keeps its own
                if (!string.IsNullOrEmpty(data.Password))
                    user.Password = UManager.EncodePW(data.Password);
                user.LastName = data.LastName;
                user.IsPasswordExpired = data.ResetPWD;
                user.MobilePhone = data.MobilePhone;
                user.IdentityProvider = (int)data.IProvider;

                int groupid = g.Select(r => r.Max(x => x.Id)).FirstOrDefault();
                groupid++;
                var gm = db.GroupMembers.Where(g => g.MemberId == data.UserId).FirstOrDefault();
                if (gm != null)
                {
                    gm.GroupId = data.Role?.GroupId ?? gm.GroupId;
                }
                else if (data.Role != null)
                {
                    GroupMembers groupmember = new GroupMembers()
                    {
                        Id = groupid,
                        GroupId = data.Role.GroupId,
                        MemberId = data.UserId,
                        MemberType = 0
                    };
                    db.GroupMembers.Add(groupmember);
                }
                var rowsAffected = db.SaveChanges();
                return rowsAffected > 0 ? true : false;
            }
            return false;
        }

        /// <summary>
        /// Get the user's claims stored in the database
        /// </summary>
        /// <param name="user"></param>
        /// <returns>list of claims associated with the user</returns>
        public Claim[] GetUserClaims(Users user)
        {
            // Get the group associated with the user
            var group = db.GroupMembers
                .Join(db.Groups,
                    member => member.GroupId, g => g.Id,
                    (member, g) => new
                    { member, g })
                .Where(member => member.member.MemberId == user.Id)
                .Select(member => member.g.Name)
                .FirstOrDefault();

            // If the group exists, set the claims
            if (group != null)
            {
                return new[]
                {
                    new Claim("user_id",user.Id.ToString() ?? ""),
                    new Claim(ClaimTypes.Name,(!string.IsNullOrEmpty(user.FirstName) && !string.IsNullOrEmpty(user.LastName)) ? $"{user.FirstName} {user.LastName}" : ""),
                    new Claim(ClaimTypes.GivenName, user.FirstName?? ""),
                    new Claim(ClaimTypes.Surname, user.LastName?? ""),
                    new Claim(ClaimTypes.Role, group)
                    };
            }

            return Array.Empty<Claim>();
        }

        /// <summary>
        /// Remove an user. First we remove all ReadingDownloadActivities, and after remove the user group and finally the user
        /// </summary>
        /// <param name="data">user id</param>
        /// <returns>number of affected rows</returns>
        public int DeleteUser(UserAccountData data)
        {
            if (data != null)
            {
                //to avoid sql constrains I set all de readingdownload activity to the NoUser        
                var listrowsdowload = db.ReadingDownloadActivity.Where(dl => dl.UserId == data.UserId).ToList();
                if (listrowsdowload.Any())
                {
                    Guid noid = new Guid();
                    if (db.Users.Where(user => user.Id == noid).FirstOrDefault() == null)
                    {
                        Users nouser = new Users()
                        {
                            Id = noid,
                            LoginName = "nouser",
                            FirstName = "",
                            LastName = "",
                            MobilePhone = "",
                            IdentityProvider = (int)IdentityProvider.AD,
                            Password = "",
                            TimeCreatedUtc = DateTime.UtcNow
                        };
                        db.Users.Add(nouser);
                        db.SaveChanges();
                    }
                    foreach (var row in listrowsdowload)
                    {
                        row.UserId = noid;
                        db.ReadingDownloadActivity.Update(row);
                    }
                }

                //Find and remove the member users
                var member = db.GroupMembers.Where(member => member.MemberId == data.UserId).ToList();
                foreach (var m in member)
                {
                    db.GroupMembers.Remove(m);
                }

                var users = db.Users.Where(user => user.Id == data.UserId);

                Users user = users.FirstOrDefault();
                if (user != null)
                    db.Users.Remove(user);

                int rowsAffected = db.SaveChanges();
                return rowsAffected;
            }
            return -1;
        }

        /// <summary>
        /// get list of groups
        /// </summary>
        /// <returns> list of groups with groupname and groupid</returns>
        public List<UserGroup> GetGroups()
        {
            return Groups;
        }
    }
}
