/*
 * Declares user and group management: finding users by login or id, saving, updating and deleting
 * accounts, checking a password or domain credentials, and building claims for a user. Account
 * changes go in as UserAccountData, while lookups, password checks and claims work on Users
 * entities.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq.Expressions;
using System.Security.Claims;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
	/// <summary>
	/// Gestion des utilisateurs et groupes.
	/// </summary>
	public interface IUserRepository
	{
		Users FindUser(string login);
		Users FindUserByID(Guid id);
		(int status, Guid id) SaveUser(UserAccountData data);
		int DeleteUser(UserAccountData data);
		bool UpdateUser(UserAccountData data);
		/// <summary>
		/// The password check needs a Users entity already found, whereas the domain checks take a
		/// domain and user name as plain strings.
		/// </summary>
		bool AuthorizePW(Users user, string pass);
		bool AuthorizeAD(string domain, string username, string pass);
		bool FindAD(string domain, string username);
		List<UserGroup> GetGroups();
		Claim[] GetUserClaims(Users user);
		UserAccountData GetUserAccount(Guid id);
		List<UserAccountData> GetUsersAccounts();
	}
}
