/*
 * Plain data types for a permission tree. Users, worlds and groups each carry a name and a
 * permission list, worlds and groups also list users, and groups additionally list worlds. The
 * types hold no logic of their own.
 */
using System.Collections.Generic;

namespace MinecraftModule
{
	public class PermissionsManager
	{
		public interface IPermissionsContainer
		{
			string Name { get; set; }
			List<Permission> Permissions { get; set; }
		}

		public interface IUsersContainer
		{
			List<User> Users { get; set; }
		}

		public class User : IPermissionsContainer
		{
			public string UUID { get; set; }
			public string Name { get; set; }
			public List<Permission> Permissions { get; set; }
		}

		public class World : IPermissionsContainer, IUsersContainer
		{
			public List<User> Users { get; set; }
			public string Name { get; set; }
			public List<Permission> Permissions { get; set; }
		}

		/// <summary>
		/// Pairs a permission node string with a flag saying whether access to it is allowed.
		/// </summary>
		public class Permission
		{
			public string Node { get; set; }
			public bool Access { get; set; }
		}

		public class Group : IPermissionsContainer, IUsersContainer
		{
			public List<User> Users { get; set; }
			public List<World> Worlds { get; set; }
			public string Name { get; set; }
			public List<Permission> Permissions { get; set; }
		}
	}
}
