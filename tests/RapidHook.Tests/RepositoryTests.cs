/*
 * Each test writes a repository list of "name|url" lines and the served files into a RepoServer
 * folder. It drives RapidHook through RapidHookRun, then checks the console text and the files
 * that arrive on disk. Failures are caused by using a FreePort address where nothing listens, or
 * by a TcpListener that accepts a connection and never replies. The Get helper waits for the
 * completion message and then the prompt, so the next command's output does not mix with the
 * download's output.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace RapidHook.Tests
{
	// get, add, start last download and the open-folder commands, against the repository server stand-in.
	public class RepositoryTests
	{
		private readonly string dataHome = RapidHookRun.NewFolder();

		private static void Get(RapidHookRun run, string name, string folder, RepoServer repo)
		{
			run.Send("get " + name + " " + folder + " " + repo.Url);
			run.Expect("Completed Download.");
			// Consumes the prompt, so the next Expect sees only the next command's output.
			run.Expect(RapidHookRun.Prompt);
		}

		[Fact]
		public void GetCreatesTheFolderAndFetchesTheListedFile()
		{
			using (RepoServer repo = new RepoServer())
			using (RapidHookRun run = new RapidHookRun(this.dataHome))
			{
				File.WriteAllText(Path.Combine(repo.Folder, "notes.txt"), "served bytes");
				// The wanted entry is on the second line, so the lookup has to go past the first
				// entry.
				File.WriteAllText(Path.Combine(repo.Folder, "testrepo.txt"), "other|" + repo.Url + "\nnotes|" + repo.Url.Replace("testrepo", "notes") + "\n");
				// This subfolder does not exist yet, so the check below shows that get creates it.
				string folder = Path.Combine(RapidHookRun.NewFolder(), "new");
				RepositoryTests.Get(run, "notes", folder, repo);
				Assert.Equal("served bytes", File.ReadAllText(Path.Combine(folder, "notes.txt")));
				// The next command waits for a get that is still reading its repository.
				TcpListener slow = new TcpListener(IPAddress.Loopback, 0);
				slow.Start();
				run.Send("get notes " + folder + " http://127.0.0.1:" + ((IPEndPoint)slow.LocalEndpoint).Port + "/testrepo.txt");
				// Blocks until the program connects, so "about" is typed only while the get is
				// waiting for the list.
				TcpClient held = slow.AcceptTcpClient();
				run.Send("about");
				Thread.Sleep(1000);
				// Closing the connection without a reply makes the get fail.
				held.Close();
				slow.Stop();
				// The about header must come after the error, which shows that the queued command
				// waited for the get to finish.
				Assert.DoesNotContain("---------ABOUT---------", run.Expect("ERROR: Unable to get/locate the specified file."));
				run.Expect("---------ABOUT---------");
			}
		}

		[Fact]
		public void GetOfAFileTheServerLacksPrintsTheError()
		{
			using (RepoServer repo = new RepoServer())
			using (RapidHookRun run = new RapidHookRun(this.dataHome))
			{
				// The list names a file that is never written into the served folder.
				File.WriteAllText(Path.Combine(repo.Folder, "testrepo.txt"), "lost|" + repo.Url.Replace("testrepo", "lost"));
				string folder = RapidHookRun.NewFolder();
				run.Send("get lost " + folder + " " + repo.Url);
				Assert.DoesNotContain("Completed Download.", run.Expect("ERROR: Failed attempting to get file."));
				run.Expect(RapidHookRun.Prompt);
				// A failed get leaves nothing for sld to start.
				Assert.Contains("There was an error launching the file.", run.Do("sld"));
			}
		}

		[Fact]
		public void GetFromARepositoryThatDoesNotAnswerPrintsTheError()
		{
			using (RapidHookRun run = new RapidHookRun(this.dataHome))
			{
				// Nothing listens on a fresh free port, so the connection fails.
				string answer = run.Do("get notes " + RapidHookRun.NewFolder() + " http://127.0.0.1:" + RepoServer.FreePort() + "/testrepo.txt");
				Assert.Contains("ERROR: Unable to get/locate the specified file. Does it exist in this repository?", answer);
			}
		}

		[Fact]
		public void AddListsTheFileForALaterGet()
		{
			using (RepoServer repo = new RepoServer())
			using (RapidHookRun run = new RapidHookRun(this.dataHome))
			{
				File.WriteAllText(Path.Combine(repo.Folder, "added.txt"), "added bytes");
				string line = "added|" + repo.Url.Replace("testrepo", "added");
				// An add aimed at a port with nothing listening fails, and the same add to the
				// running server succeeds.
				Assert.Contains("ERROR: Unable to add the file to the repository.", run.Do("add " + line + " http://127.0.0.1:" + RepoServer.FreePort() + "/testrepo.txt"));
				Assert.Contains("Added File to Repository.", run.Do("add " + line + " " + repo.Url));
				// RepoServer started with an empty list, so after the add it holds exactly this
				// line plus a newline.
				Assert.Equal(line + "\n", File.ReadAllText(Path.Combine(repo.Folder, "testrepo.txt")));
				string folder = RapidHookRun.NewFolder();
				RepositoryTests.Get(run, "added", folder, repo);
				Assert.Equal("added bytes", File.ReadAllText(Path.Combine(folder, "added.txt")));
			}
		}

		[Fact]
		public void StartLastDownloadRunsTheFetchedProgram()
		{
			using (RepoServer repo = new RepoServer())
			using (RapidHookRun run = new RapidHookRun(this.dataHome))
			{
				// The served program is a copy of RapidHook itself.
				File.Copy(RapidHookRun.Exe, Path.Combine(repo.Folder, "tool.exe"));
				File.WriteAllText(Path.Combine(repo.Folder, "testrepo.txt"), "tool|" + repo.Url.Replace("testrepo.txt", "tool.exe"));
				string folder = RapidHookRun.NewFolder();
				RepositoryTests.Get(run, "tool", folder, repo);
				run.Send("sld");
				// Waits for two prompts instead of one, because the started file is RapidHook too.
				string answer = run.Expect(RapidHookRun.Prompt, 2);
				// The program joins the folder and file name with a backslash.
				Assert.Contains("Starting '" + folder + "\\tool.exe'", answer);
				// The check is case-sensitive, so it also catches "There was an error launching
				// the file."
				Assert.DoesNotContain("error", answer);
			}
		}

		[Fact]
		public void StartLastDownloadWithNothingFetchedPrintsTheError()
		{
			using (RapidHookRun run = new RapidHookRun(this.dataHome))
			{
				// With a fresh data home no get has run yet.
				Assert.Contains("There was an error launching the file.", run.Do("start last download"));
			}
		}

		[Fact]
		public void OpenDownloadsLocShowsTheDefaultFolder()
		{
			using (RapidHookRun run = new RapidHookRun(this.dataHome))
			{
				string folder = RapidHookRun.NewFolder();
				File.WriteAllText(Path.Combine(folder, "kept.txt"), "");
				// Sets the default folder first so odl has a known folder to show.
				run.Do("sdl " + folder);
				run.Send("odl");
				run.Expect("Explorer: " + folder);
				run.Expect("kept.txt");
			}
		}

		[Fact]
		public void OpenLastDownloadLocShowsTheFetchedFile()
		{
			using (RepoServer repo = new RepoServer())
			using (RapidHookRun run = new RapidHookRun(this.dataHome))
			{
				File.WriteAllText(Path.Combine(repo.Folder, "notes.txt"), "served bytes");
				File.WriteAllText(Path.Combine(repo.Folder, "testrepo.txt"), "notes|" + repo.Url.Replace("testrepo", "notes"));
				string folder = RapidHookRun.NewFolder();
				RepositoryTests.Get(run, "notes", folder, repo);
				// Opens the folder of the last get, not the default folder.
				run.Send("oldl");
				run.Expect("Explorer: " + folder);
				run.Expect("notes.txt");
			}
		}
	}
}
