/*
 * Runs a SQL script file against the database, one batch at a time. The script is split on lines
 * holding only a GO separator. The batches run in order, and the first read, split or query error
 * returns Failure.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ObriRo.Helpers;
using ObriRo.Worker.Accessors;

namespace ObriRo.Worker.Managers
{
    public static class UpgradeManager
	{
		private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

		public static ExitCode ExecuteSqlScriptFile(string[] args)
		{
			// args[0] is the command and args[1] the path. This message reports the full length,
			// for example "got 3".
			if (args.Length != 2)
			{
				string message = $"Wrong number of arguments to the run query command. Expected 2 but got {args.Length}";
				s_logger.Error(message);
				Console.Error.WriteLine(message);
				return ExitCode.InvalidArguments;
			}

			string sqlScriptFilePath = args[1];

			DbAccessor dbAccessor = new DbAccessor(LinuxDatabaseHelper.GetConnectionString());

			string sqlScriptFileContents;
			try
			{
				sqlScriptFileContents = File.ReadAllText(sqlScriptFilePath);
			}
			catch (Exception ex)
			{
				// This failure is logged only; unlike the other failures, nothing is written to
				// stderr.
				string message = $"Failed to read file at path '{sqlScriptFilePath}' : {ex.Message}";
				s_logger.Error(message);
				return ExitCode.Failure;
			}

			IEnumerable<string> sqlCommands;

			try
			{
				sqlCommands = SplitSqlScriptByGoCommands(sqlScriptFileContents);
			}
			catch(Exception ex)
			{
				string message = $"failed to split the SQL script into separate SQL commands: {ex.Message}";
				s_logger.Error(message);
				Console.Error.WriteLine(message);
				return ExitCode.Failure;
			}

			// Batches run one at a time, and the first failing batch stops the loop, so later
			// batches are not run.
			foreach (string sqlCommand in sqlCommands)
			{
				try
				{
					dbAccessor.RunQuery(sqlCommand);
				}
				catch (Exception ex)
				{
					string message = $"Failed to run SQL script: {ex.Message}";
					s_logger.Error(message);
					Console.Error.WriteLine(message);
					return ExitCode.Failure;
				}
			}

			return ExitCode.Success;
		}

		private static IEnumerable<string> SplitSqlScriptByGoCommands(string sqlScript)
		{
			// Every line ending becomes \n so that the Multiline ^ and $ anchors treat each line
			// alike.
			sqlScript = Regex.Replace(sqlScript, @"(\r\n|\n\r|\n|\r)", "\n");

			// A separator line holds only GO in any case, an optional count and an optional --
			// comment, padded by tabs or spaces; the count is ignored. For example, "SELECT
			// 1\nGO\nSELECT 2\n go 5 -- x\n" yields "SELECT 1" and "SELECT 2". The trailing "\n"
			// piece is dropped as whitespace. The trim removes only spaces and newlines, not tabs.
			return  Regex.Split(
					sqlScript,
					@"^[\t ]*GO[\t ]*\d*[\t ]*(?:--.*)?$",
					RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase)
				.Where(x => !string.IsNullOrWhiteSpace(x))
				.Select(x => x.Trim(' ', '\n'));
		}
	}
}
