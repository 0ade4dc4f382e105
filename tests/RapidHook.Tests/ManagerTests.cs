/*
 * Each test starts RapidHook through RapidHookRun and checks the text printed by the manager
 * commands: help, about, view, setting the download location, clear, exit, restart and unknown
 * input. xUnit builds a new instance for every test, so each test gets its own empty data home and
 * starts from the program's defaults.
 */
using System.IO;
using System.Reflection;
using Xunit;

namespace RapidHook.Tests
{
	public class ManagerTests
	{
		/// <summary>
		/// Passed on as XDG_DATA_HOME, so saved settings land here and not in the user's own data
		/// folder.
		/// </summary>
		private readonly string dataHome = RapidHookRun.NewFolder();

		[Fact]
		public void HelpListsTheCommands()
		{
			using (RapidHookRun run = new RapidHookRun(this.dataHome))
			{
				string help = run.Do("help");
				Assert.Contains("---------HELP---------", help);
				Assert.Contains("start last download / sld - ", help);
				Assert.Contains("add $file% $repository$ - ", help);
			}
		}

		[Fact]
		public void AboutShowsTheVersion()
		{
			using (RapidHookRun run = new RapidHookRun(this.dataHome))
			{
				// The version is read from the metadata of RapidHook.exe itself.
				Assert.Contains("Version " + AssemblyName.GetAssemblyName(RapidHookRun.Exe).Version, run.Do("about"));
			}
		}

		[Fact]
		public void ViewShowsTheSettingsAndStartupPath()
		{
			using (RapidHookRun run = new RapidHookRun(this.dataHome))
			{
				// These are the values shown with an empty data home.
				Assert.Contains("Default Repository: http://www.northwindlabs.example/testrepo.txt", run.Do("view default repo"));
				Assert.Contains("Default Download Location: C:\\Downloads", run.Do("view default downloadloc"));
				// The trailing newline makes the expected path match the whole shown path, not
				// just its beginning.
				Assert.Contains("Startup Location: " + Path.GetDirectoryName(RapidHookRun.Exe) + "\n", run.Do("view startup path"));
				Assert.Contains("Unrecognized Command 'view foo bar'", run.Do("view foo bar"));
			}
		}

		[Fact]
		public void SetDownloadsLocIsKeptForTheNextRun()
		{
			// Pass 0 uses the short form "sdl" and pass 1 the long form. Both passes share one
			// data home, so the second pass overwrites the first.
			string[] folders = { RapidHookRun.NewFolder(), RapidHookRun.NewFolder() };
			string[] commands = { "sdl " + folders[0], "set downloads loc " + folders[1] };
			for (int i = 0; i < 2; i++)
			{
				using (RapidHookRun run = new RapidHookRun(this.dataHome))
				{
					Assert.Contains("Set Default Download Location to '" + folders[i] + "'", run.Do(commands[i]));
					// Extra or missing arguments are rejected rather than taken as a location.
					Assert.Contains("Unrecognized Command 'sdl a b'", run.Do("sdl a b"));
					Assert.Contains("Unrecognized Command 'set downloads loc'", run.Do("set downloads loc"));
				}
				// A second process on the same data home reads the location back, which shows it
				// was saved and not just held in memory.
				using (RapidHookRun run = new RapidHookRun(this.dataHome))
				{
					Assert.Contains("Default Download Location: " + folders[i] + "\n", run.Do("view default downloadloc"));
				}
			}
		}

		[Fact]
		public void ClearGivesThePromptBack()
		{
			using (RapidHookRun run = new RapidHookRun(this.dataHome))
			{
				Assert.EndsWith(RapidHookRun.Prompt, run.Do("clear"));
			}
		}

		[Fact]
		public void ExitEndsWithCodeZero()
		{
			using (RapidHookRun run = new RapidHookRun(this.dataHome))
			{
				// Send and Expect are used instead of Do because no prompt follows exit.
				run.Send("exit");
				run.Expect("Exiting Application...");
				Assert.True(run.Process.WaitForExit(10000));
				Assert.Equal(0, run.Process.ExitCode);
			}
		}

		[Fact]
		public void UnknownCommandsAreUnrecognized()
		{
			using (RapidHookRun run = new RapidHookRun(this.dataHome))
			{
				// The echo is lower case although "Frobnicate" was typed capitalised.
				Assert.Contains("Unrecognized Command 'frobnicate'", run.Do("Frobnicate"));
				Assert.Contains("Unrecognized Command 'get'", run.Do("get"));
				Assert.Contains("Unrecognized Command 'add a b c'", run.Do("add a b c"));
			}
		}

		[Fact]
		public void RestartStartsASecondProgram()
		{
			using (RapidHookRun run = new RapidHookRun(this.dataHome))
			{
				run.Send("restart");
				run.Expect("Restarting Application...");
				// Waits for two prompts after the restart message instead of one.
				run.Expect(RapidHookRun.Prompt, 2);
			}
		}
	}
}
