using System;
using System.Collections.Generic;

namespace WelreTra.Lib.Data.Project.MLPC_v2_0_Commands
{
	public static class MLPCManager
	{
		/// <summary>
		/// Returns the map of all the defined aliases.
		/// </summary>
		public static Dictionary<string, IMLPCommand> Aliases
		{
			get
			{
				return aliases;
			}
		}

		/// <summary>
		/// Define a list of aliases to an existing command.
		/// Throws exception when any command-alias conflicts.
		/// </summary>
		public static void DefineAlias(string commandName, string[] aliases)
		{
			// Aliases are added one at a time; if one throws, the ones before it stay defined.
			for (int i = 0; i < aliases.Length; i++)
			{
				DefineAlias(commandName, aliases[i]);
			}
		}

		/// <summary>
		/// Define an alias to an existing command.
		/// Throws exception when any command-alias conflicts.
		/// </summary>
		public static void DefineAlias(string commandName, string alias)
		{
			// The conflict checks run before any insert, so a failing alias leaves both maps
			// unchanged.
			if (commands.ContainsKey(alias))
			{
				throw new FormatException(string.Format("Alias and command name conflict (alias=\"{0}\").", alias));
			}

			if (aliases.ContainsKey(alias))
			{
				throw new FormatException(string.Format("Alias has been existed (alias=\"{0}\").", alias));
			}

			if (!commands.ContainsKey(commandName))
			{
				if (!aliases.ContainsKey(commandName))
				{
					throw new FormatException(string.Format("Command or alias doesn't exist (command=\"{0}\").", commandName));
				}

				// Aliasing an alias resolves to its command object now, so the new alias stays
				// bound even if the alias it was made from is later undefined.
				aliases.Add(alias, aliases[commandName]);
			}
			else
			{
				aliases.Add(alias, commands[commandName]);
			}
		}

		/// <summary>
		/// Undefine an alias.
		/// </summary>
		public static void UndefineAlias(string alias)
		{
			aliases.Remove(alias);
		}

		/// <summary>
		/// Undefine all aliases.
		/// </summary>
		public static void ClearAlias()
		{
			aliases.Clear();
		}

		/// <summary>
		/// Returns the map of all registered commands.
		/// </summary>
		public static Dictionary<string, IMLPCommand> Commands
		{
			get
			{
				return commands;
			}
		}

		/// <summary>
		/// Register a command.
		/// </summary>
		/// <param name="command">The command to be registered.</param>
		public static void Register(IMLPCommand command)
		{
			commands.Add(command.Name, command);
		}

		/// <summary>
		/// Register a command along with its aliases.
		/// </summary>
		public static void Register(IMLPCommand command, string[] aliases)
		{
			Register(command);
			// The command is registered before its aliases, because DefineAlias needs the name to
			// exist. An alias conflict throws after the command is already registered.
			DefineAlias(command.Name, aliases);
		}

		/// <summary>
		/// Remove a registered <paramref name="name">command</paramref>.
		/// </summary>
		/// <param name="name">The name of the command to be removed.</param>
		public static void Remove(string name)
		{
			// Aliases hold the command object itself, so removing a command does not remove its
			// aliases; they still resolve through GetCommand.
			commands.Remove(name);
		}

		/// <summary>
		/// Clear all registered commands.
		/// </summary>
		public static void Clear()
		{
			commands.Clear();
		}

		/// <summary>
		/// Find an MLPCommand by name.
		/// </summary>
		public static IMLPCommand GetCommand(string name)
		{
			IMLPCommand result = null;
			if (commands.TryGetValue(name, out result))
			{
				return result;
			}

			// Throws KeyNotFoundException when the name is neither a command nor an alias; command
			// names are checked first, since an alias may never share a command's name.
			return aliases[name];
		}

		/// <summary>
		/// Registers all the built-in MLPCommands.
		/// Only invoke once.
		/// </summary>
		public static void Initialise()
		{
			// A second call does nothing; without this flag, re-registering would throw on the
			// duplicate names.
			if (uninitiated)
			{
				Register(new MLPC_Alias());
				Register(new MLPC_Audio());
				Register(new MLPC_Background());
				Register(new MLPC_ChangePage());
				Register(new MLPC_SetStage());
				Register(new MLPC_StagePosition());
				Register(new MLPC_Stage_FullScreen());
				Register(new MLPC_Video());

				uninitiated = false;
			}
		}

		private static Dictionary<string, IMLPCommand> aliases = new Dictionary<string, IMLPCommand>();
		private static Dictionary<string, IMLPCommand> commands = new Dictionary<string, IMLPCommand>();
		private static bool uninitiated = true;
	}
}
