/*
 * A console command shell that downloads files listed in a text repository and stores user
 * preferences in the application settings. Main hooks the shared WebClient's progress and
 * completion events and enters Home, which prints the prompt and calls HandleCommand.
 * HandleCommand matches the line and then calls Home again. A get request goes from HandleCommand
 * to GetFileFromRepo, which looks up the name in the repository and hands the URL to DownloadFile.
 * DownloadFile starts an asynchronous download and records its target in the static last-download
 * fields, which the completion handler and the oldl and sld commands read.
 */
using My;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.ApplicationServices;
using System.Windows.Forms;

namespace RapidHook
{
	internal sealed class Manager
	{
		/// <summary>
		/// One client shared by every download, so that the handlers attached in Main see each
		/// transfer; WebClient allows one operation at a time, so a get issued while a transfer is
		/// still running throws, and DownloadFile's catch reports it.
		/// </summary>
		private static WebClient wclient = new WebClient();

		/// <summary>
		/// Holds the most recent input line after lowercasing; the whole line is lowercased, so
		/// file names, paths and repository locations given as arguments are lowercased too.
		/// </summary>
		private static string command = "";

		/// <summary>
		/// Set by DownloadFile and left null until the first get in this process; oldl opens it.
		/// </summary>
		private static string lastdownloadloc;

		/// <summary>
		/// Full path of the last requested download; sld launches it, and ProgressComplete sets it
		/// to null when that transfer fails.
		/// </summary>
		private static string lastdownload;

		public static void Main()
		{
			Console.Title = "RapidHook v" + new ConsoleApplicationBase().Info.Version.ToString();
			// The handlers are attached once, before the first prompt, so each later
			// DownloadFileAsync reports through them.
			Manager.wclient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(Manager.ProgressUpdate);
			Manager.wclient.DownloadFileCompleted += new AsyncCompletedEventHandler(Manager.ProgressComplete);
			Manager.Home();
		}

		private static void Home()
		{
			Console.WriteLine();
			Console.Write("RapidHook\\" + Environment.UserName + ":>");
			Manager.HandleCommand();
		}

		private static void HandleCommand()
		{
			// ReadLine returns null when input ends (for example when it is redirected from a
			// file), and mapping that to "exit" stops the shell instead of looping on empty input.
			Manager.command = (Console.ReadLine() ?? "exit").ToLower();
			if (Manager.command == "exit")
			{
				Console.WriteLine("Exiting Application...");
				try
				{
					Environment.Exit(0);
				}
				catch (Exception)
				{
				}
			}
			else if (Manager.command == "open downloads loc" || Manager.command == "odl")
			{
				Console.WriteLine("Navigating to '" + RapidHook.My.Settings.Default.set_defdownloc + "'");
				Process.Start("Explorer.exe", RapidHook.My.Settings.Default.set_defdownloc);
			}
			else if (Manager.command == "open last download loc" || Manager.command == "oldl")
			{
				Console.WriteLine("Navigating to '" + Manager.lastdownloadloc + "'");
				Process.Start("Explorer.exe", Manager.lastdownloadloc);
			}
			else if (Manager.command.StartsWith("set downloads loc"))
			{
				// Splitting on single spaces means "set downloads loc D:\x" yields four words and
				// the fourth is the path; a path containing spaces, or a double space, changes the
				// count and the command is rejected.
				string[] words = Manager.command.Split(new char[]
				{
					' '
				});
				// Multi-word commands are tested before the short forms: "set downloads loc" does
				// not start with "sdl", so the branch below only sees the two-word short form.
				if (words.Count<string>() == 4)
				{
					RapidHook.My.Settings.Default.set_defdownloc = words[3];
					RapidHook.My.Settings.Default.Save();
					Console.WriteLine("Set Default Download Location to '" + words[3] + "'");
				}
				else
				{
					Console.WriteLine("Unrecognized Command '" + Manager.command + "'");
				}
			}
			else if (Manager.command == "start last download" || Manager.command == "sld")
			{
				try
				{
					Console.WriteLine("Starting '" + Manager.lastdownload + "'");
					// Fails if no download has been started yet (the value is null) or if the last
					// one failed; the catch prints the error and returns to the prompt.
					Process.Start(Manager.lastdownload);
				}
				catch (Exception)
				{
					Console.WriteLine("There was an error launching the file.");
				}
			}
			else if (Manager.command.StartsWith("sdl"))
			{
				string[] words = Manager.command.Split(new char[]
				{
					' '
				});
				if (words.Count<string>() == 2)
				{
					RapidHook.My.Settings.Default.set_defdownloc = words[1];
					RapidHook.My.Settings.Default.Save();
					Console.WriteLine("Set Default Download Location to '" + words[1] + "'");
				}
				else
				{
					Console.WriteLine("Unrecognized Command '" + Manager.command + "'");
				}
			}
			else if (Manager.command == "restart")
			{
				Console.WriteLine("Restarting Application...");
				Application.Restart();
			}
			else if (Manager.command.StartsWith("get"))
			{
				string[] words = Manager.command.Split(new char[]
				{
					' '
				});
				if (words.Count<string>() == 2)
				{
					Manager.GetFileFromRepo(words[1], RapidHook.My.Settings.Default.set_defrepository, RapidHook.My.Settings.Default.set_defdownloc);
				}
				else if (words.Count<string>() == 3)
				{
					// The target folder is created first because the download writes straight into
					// it. The two-word form does not create the default folder.
					if (!Directory.Exists(words[2]))
					{
						Directory.CreateDirectory(words[2]);
					}
					Manager.GetFileFromRepo(words[1], RapidHook.My.Settings.Default.set_defrepository, words[2]);
				}
				else if (words.Count<string>() == 4)
				{
					if (!Directory.Exists(words[2]))
					{
						Directory.CreateDirectory(words[2]);
					}
					Manager.GetFileFromRepo(words[1], words[3], words[2]);
				}
				else
				{
					Console.WriteLine("Unrecognized Command '" + Manager.command + "'");
				}
			}
			else if (Manager.command.StartsWith("add"))
			{
				string[] words = Manager.command.Split(new char[]
				{
					' '
				});
				try
				{
					if (words.Count<string>() == 2)
					{
						string defaultFile = RapidHook.My.Settings.Default.set_defrepository;
						// The host is taken as the last directory segment of the repository path:
						// for a repository at .../host/list.txt this is "host". The file entry is
						// then sent to repoadd.php on that host.
						string rname = Path.GetFileName(Path.GetDirectoryName(defaultFile));
						WebRequest request = WebRequest.Create("http://" + rname + "/repoadd.php?f=" + Uri.EscapeDataString(words[1]));
						// Only whether the request succeeds is checked; the response is closed
						// unread, and any network error goes to the catch below.
						request.GetResponse().Close();
						Console.WriteLine("Added File to Repository.");
					}
					else if (words.Count<string>() == 3)
					{
						string defaultFile = words[2];
						string rname = Path.GetFileName(Path.GetDirectoryName(defaultFile));
						WebRequest request = WebRequest.Create("http://" + rname + "/repoadd.php?f=" + Uri.EscapeDataString(words[1]));
						request.GetResponse().Close();
						Console.WriteLine("Added File to Repository.");
					}
					else
					{
						Console.WriteLine("Unrecognized Command '" + Manager.command + "'");
					}
				}
				catch (Exception)
				{
					Console.WriteLine("ERROR: Unable to add the file to the repository.");
				}
			}
			else if (Manager.command == "clear")
			{
				Console.Clear();
			}
			else if (Manager.command == "help")
			{
				Console.WriteLine("---------HELP---------");
				Console.WriteLine("clear - Clears the Screen.");
				Console.WriteLine();
				Console.WriteLine("help - Displays help information.");
				Console.WriteLine();
				Console.WriteLine("about - Displays the About Information.");
				Console.WriteLine();
				Console.WriteLine("exit - Exits the application.");
				Console.WriteLine();
				Console.WriteLine("restart - Restarts the application.");
				Console.WriteLine();
				Console.WriteLine("open downloads loc / odl - Opens the location where files are downloaded to by default.");
				Console.WriteLine();
				Console.WriteLine("open last download loc / oldl - Opens the last location where a file was downloaded to.");
				Console.WriteLine();
				Console.WriteLine("start last download / sld - Runs/Launches the last downloaded file.");
				Console.WriteLine();
				Console.WriteLine("set downloads loc / sdl - Sets the location where files are downloaded to by default.");
				Console.WriteLine();
				Console.WriteLine("view default repo - Displays the default repository location.");
				Console.WriteLine();
				Console.WriteLine("view default downloadloc - Displays the default download location.");
				Console.WriteLine();
				Console.WriteLine("view startup path - Displays the path the application was started from.");
				Console.WriteLine();
				Console.WriteLine("get $filename$ - Downloads the file from the default repository (i.e. get firefox) to the default location.");
				Console.WriteLine();
				Console.WriteLine("get $filename$ $downloadloc$ - Downloads the file from the default repository to the specified location.");
				Console.WriteLine();
				Console.WriteLine("get $filename$ $downloadloc$ $repository% - Downloads the file from the specified repository to the specified location.");
				Console.WriteLine();
				Console.WriteLine("add $file$ - Adds the file to the default repository (i.e. add myfile|http://www.mywebsite.com/myfile.zip).");
				Console.WriteLine();
				Console.WriteLine("add $file% $repository$ - Adds the file to the specified repository.");
				Console.WriteLine();
				Console.WriteLine("-------------------");
			}
			else if (Manager.command == "about")
			{
				Console.WriteLine("---------ABOUT---------");
				Console.WriteLine("Developed by Northwind Labs.");
				Console.WriteLine("Website: http://www.northwindlabs.example/");
				Console.WriteLine("-------------------");
				Console.WriteLine("Version " + new ConsoleApplicationBase().Info.Version.ToString());
				Console.WriteLine("-------------------");
			}
			else if (Manager.command.StartsWith("view"))
			{
				string[] words = Manager.command.Split(new char[]
				{
					' '
				});
				if (words.Count<string>() == 3)
				{
					if (words[1] == "default" && words[2] == "repo")
					{
						Console.WriteLine("Default Repository: " + RapidHook.My.Settings.Default.set_defrepository);
					}
					else if (words[1] == "default" && words[2] == "downloadloc")
					{
						Console.WriteLine("Default Download Location: " + RapidHook.My.Settings.Default.set_defdownloc);
					}
					else if (words[1] == "startup" && words[2] == "path")
					{
						Console.WriteLine("Startup Location: " + Application.StartupPath);
					}
					else
					{
						Console.WriteLine("Unrecognized Command '" + Manager.command + "'");
					}
				}
				else
				{
					Console.WriteLine("Unrecognized Command '" + Manager.command + "'");
				}
			}
			else
			{
				Console.WriteLine("Unrecognized Command '" + Manager.command + "'");
			}
			// Each command ends by calling Home, which prints the prompt and calls HandleCommand
			// again; the loop ends only through exit, restart or an uncaught exception.
			Manager.Home();
		}

		/// <summary>
		/// The repository is a text file with one "name|url" entry per line. The first line whose
		/// name equals fname exactly wins, and the file is saved under downloc with the last
		/// segment of its URL as the file name.
		/// </summary>
		private static void GetFileFromRepo(string fname, string repoloc, string downloc)
		{
			try
			{
				WebClient client = new WebClient();
				StreamReader reader = new StreamReader(client.OpenRead(repoloc));
				string content = reader.ReadToEnd();
				reader.Close();
				// Splitting on all three line-break styles lets repository files saved with
				// Windows, Unix or old Mac line endings be read alike.
				string[] lines = content.Split(new string[]
				{
					"\r\n",
					"\r",
					"\n"
				}, StringSplitOptions.None);
				int i = 0;
				while (i <= lines.Count<string>() - 1)
				{
					string[] data = lines[i].Split("|".ToCharArray());
					// A matching line with no '|' makes data[1] throw; the outer catch then prints
					// the same not-found message.
					if (data[0] == fname)
					{
						Manager.DownloadFile(data[1], downloc + "\\" + Path.GetFileName(data[1]));
						break;
					}
					i++;
				}
				// After a break, i points at the matching line. If the loop runs out, i equals
				// lines.Count. With three lines and no match, i ends at 3 > 2, so the not-found
				// message is printed.
				if (i > lines.Count<string>() - 1)
				{
					Console.WriteLine("ERROR: Unable to get/locate the specified file. Does it exist in this repository?");
				}
				client.Dispose();
			}
			catch (Exception)
			{
				Console.WriteLine("ERROR: Unable to get/locate the specified file. Does it exist in this repository?");
			}
		}

		private static void DownloadFile(string onlineloc, string fileloc)
		{
			try
			{
				// DownloadFileAsync returns as soon as the transfer starts, so the last-download
				// fields below are set before the file exists. The result is reported later by
				// ProgressComplete.
				Manager.wclient.DownloadFileAsync(new Uri(onlineloc), fileloc);
				Manager.lastdownloadloc = Path.GetDirectoryName(fileloc);
				Manager.lastdownload = fileloc;
			}
			catch (Exception)
			{
				Console.WriteLine("ERROR: Failed attempting to get file.");
			}
		}

		private static void ProgressUpdate(object sender, DownloadProgressChangedEventArgs e)
		{
			Console.WriteLine();
			// Each progress event prints a new line, so a download interrupts the prompt that
			// HandleCommand is waiting on.
			Console.WriteLine("{0}%", e.ProgressPercentage);
		}

		/// <summary>
		/// Runs after the transfer ends while the shell is already blocked in ReadLine. It prints
		/// the prompt again so the user can see that input is expected.
		/// </summary>
		private static void ProgressComplete(object sender, AsyncCompletedEventArgs e)
		{
			if (e.Error != null)
			{
				Manager.lastdownload = null;
				Console.WriteLine("ERROR: Failed attempting to get file.");
			}
			else
			{
				Console.WriteLine("Completed Download.");
			}
			Console.WriteLine();
			Console.Write("RapidHook\\" + Environment.UserName + ":>");
		}
	}
}
