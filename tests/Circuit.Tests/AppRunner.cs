using System;
using System.Diagnostics;
using System.IO;

namespace Circuit.Tests
{
	/// <summary>
	/// Starts the built program as a user does (dotnet Circuit.dll [file]) in a temp folder that is
	/// also its HOME and data folder, types the commands on standard input and waits for its end.
	/// A line "# wait MS" (a comment to the program) holds the rest of the input back that long.
	/// </summary>
	sealed class AppRunner : IDisposable
	{
		public readonly string Dir = Directory.CreateTempSubdirectory ("circuit-app-").FullName;
		public int ExitCode;
		public string Output, Errors;
		/// <summary>More environment settings for the program (e.g. CIRCUIT_SOUND_OUT).</summary>
		public readonly System.Collections.Generic.Dictionary<string, string> Settings = new System.Collections.Generic.Dictionary<string, string> ();

		public string PathOf (string name) => Path.Combine (Dir, name);

		public string Write (string name, string text)
		{
			var path = PathOf (name);
			Directory.CreateDirectory (Path.GetDirectoryName (path));
			File.WriteAllText (path, text);
			return path;
		}

		public string Read (string name) => File.ReadAllText (PathOf (name));

		/// <summary>
		/// A file in the program's own folder under Application Support (the new-circuit template is
		/// there), which its first run makes.
		/// </summary>
		public string SupportPath (string name) => Path.Combine (Directory.GetDirectories (PathOf ("data")) [0], name);

		public AppRunner Run (string commands, params string[] args)
		{
			var psi = new ProcessStartInfo ("dotnet") {
				WorkingDirectory = Dir,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			psi.ArgumentList.Add (Path.Combine (AppContext.BaseDirectory, "Circuit.dll"));
			foreach (var a in args)
				psi.ArgumentList.Add (a);
			psi.Environment ["HOME"] = Dir;
			psi.Environment ["XDG_DATA_HOME"] = PathOf ("data");
			foreach (var kv in Settings)
				psi.Environment [kv.Key] = kv.Value;
			using (var p = Process.Start (psi)) {
				var output = p.StandardOutput.ReadToEndAsync ();
				var errors = p.StandardError.ReadToEndAsync ();
				foreach (var line in commands.Split ('\n')) {
					if (line.StartsWith ("# wait ", StringComparison.Ordinal))
						System.Threading.Thread.Sleep (int.Parse (line.Substring (7)));
					p.StandardInput.WriteLine (line);
				}
				p.StandardInput.Close ();
				if (!p.WaitForExit (60000)) {
					p.Kill (true);
					throw new TimeoutException ("The program did not end: " + commands);
				}
				ExitCode = p.ExitCode;
				Output = output.Result;
				Errors = errors.Result;
			}
			return this;
		}

		public void Dispose ()
		{
			try {
				Directory.Delete (Dir, true);
			} catch (IOException) {
			}
		}
	}
}
