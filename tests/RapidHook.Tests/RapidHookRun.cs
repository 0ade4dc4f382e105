/*
 * Runs RapidHook.exe under mono inside xvfb-run with redirected input and output. A background
 * thread copies every printed character into a buffer shared under a lock. Expect scans only the
 * text after the read index, then moves that index past what it matched, so each answer is
 * returned once. The constructor waits for the first prompt, Do pairs Send with Expect, and
 * Dispose sends exit and kills the process after ten seconds. RepoServer runs a python3 script
 * from the stubs folder on a loopback port and polls it until it answers. Tests run one at a time
 * because parallelization is disabled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RapidHook.Tests
{
	// RapidHook.exe started as its users start it (README), with its own saved settings, typed at and read back.
	internal sealed class RapidHookRun : IDisposable
	{
		public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RapidHook.exe");

		/// <summary>
		/// The prompt contains the user name, so it is built at run time.
		/// </summary>
		public static readonly string Prompt = "RapidHook\\" + Environment.UserName + ":>";

		public readonly Process Process;

		/// <summary>
		/// Written by the reader thread and read by Expect, so both access it only under its own
		/// lock.
		/// </summary>
		private readonly StringBuilder output = new StringBuilder();

		/// <summary>
		/// Index into output up to which Expect has already returned the text.
		/// </summary>
		private int read;

		public RapidHookRun(string dataHome)
		{
			// With -a, xvfb-run picks a free display number, so the program gets a display without
			// a real screen.
			ProcessStartInfo info = new ProcessStartInfo("xvfb-run", "-a mono \"" + RapidHookRun.Exe + "\"");
			info.UseShellExecute = false;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			info.EnvironmentVariables["TERM"] = "dumb";
			// Mono's path mapping, which ignores case and lets backslash paths such as
			// folder\tool.exe resolve.
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
			// Executables in the stubs folder are found before system ones with the same name.
			info.EnvironmentVariables["PATH"] = RapidHookRun.Stubs() + ":" + info.EnvironmentVariables["PATH"];
			this.Process = Process.Start(info);
			// Reads one character at a time so that a prompt with no newline after it shows up at
			// once. Marked as background, the thread does not keep the test process alive.
			new Thread(delegate ()
			{
				int c;
				// Read returns -1 once the program's output closes, which ends the thread.
				while ((c = this.Process.StandardOutput.Read()) >= 0)
				{
					lock (this.output)
					{
						this.output.Append((char)c);
					}
				}
			}) { IsBackground = true }.Start();
			this.Expect(RapidHookRun.Prompt);
		}

		public static string Stubs()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the test output folder until a folder that has a "stubs" child is
			// found. TrimEnd is needed because BaseDirectory ends in a slash and GetDirectoryName
			// would otherwise only strip that slash.
			while (!Directory.Exists(Path.Combine(dir, "stubs")))
			{
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			}
			return Path.Combine(dir, "stubs");
		}

		public static string NewFolder()
		{
			// The GUID makes every folder name unique.
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rapidhook-" + Guid.NewGuid())).FullName;
		}

		public void Send(string line)
		{
			this.Process.StandardInput.WriteLine(line);
			this.Process.StandardInput.Flush();
		}

		// Waits until what was printed since the last call holds text (count times), and returns that part.
		public string Expect(string text, int count = 1)
		{
			// Polls every 50 ms for up to 30 seconds.
			for (int waited = 0; waited < 30000; waited += 50)
			{
				lock (this.output)
				{
					string fresh = this.output.ToString(this.read, this.output.Length - this.read);
					int end = 0;
					int found = 0;
					// Each search starts after the previous match. For example, with text "ab",
					// count 2 and fresh "xabyab", end becomes 3 and then 6, and "xabyab" is
					// returned.
					while (found < count && (end = fresh.IndexOf(text, end, StringComparison.Ordinal)) >= 0)
					{
						end += text.Length;
						found++;
					}
					if (found == count)
					{
						// Text after the last match is kept for the next call.
						this.read += end;
						return fresh.Substring(0, end);
					}
				}
				Thread.Sleep(50);
			}
			throw new TimeoutException("No '" + text + "' in:\n" + this.output);
		}

		// Types a command and returns its answer, up to the next prompt.
		public string Do(string command)
		{
			this.Send(command);
			return this.Expect(RapidHookRun.Prompt);
		}

		public void Dispose()
		{
			// The pipe may already be closed if the program has exited, for example after the exit
			// test.
			try
			{
				this.Send("exit");
				this.Process.StandardInput.Close();
			}
			catch (IOException)
			{
			}
			if (!this.Process.WaitForExit(10000))
			{
				this.Process.Kill();
			}
		}
	}

	// The repository server stand-in of stubs/, on a free loopback port, serving a new folder.
	internal sealed class RepoServer : IDisposable
	{
		public readonly string Folder = RapidHookRun.NewFolder();

		public readonly string Url;

		private readonly Process process;

		public RepoServer()
		{
			int port = RepoServer.FreePort();
			this.Url = "http://127.0.0.1:" + port + "/testrepo.txt";
			// The empty list file lets the polling below get a successful reply as soon as the
			// server is up.
			File.WriteAllText(Path.Combine(this.Folder, "testrepo.txt"), "");
			this.process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(RapidHookRun.Stubs(), "repo_server.py") + "\" " + port + " \"" + this.Folder + "\"") { UseShellExecute = false });
			// Retries for up to about ten seconds. Once tries reaches 100 the filter fails and the
			// WebException propagates.
			for (int tries = 0; ; tries++)
			{
				try
				{
					new WebClient().DownloadString(this.Url);
					break;
				}
				catch (WebException) when (tries < 100)
				{
					Thread.Sleep(100);
				}
			}
		}

		public static int FreePort()
		{
			// Port 0 lets the system choose a free port. The listener is stopped again so the
			// caller can use that port, or use it as an address where nothing listens.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public void Dispose()
		{
			this.process.Kill();
		}
	}
}
