/*
 * Runs GUpdater.exe under mono against fresh temp folders laid out by Lay, and checks its exit
 * code, its output and the files or requests it leaves behind. Run only runs GUpdater, while
 * Update first starts Printer.exe on port 8080 with a Server name and waits until it is listening.
 * Afterwards Update reads back the request lines Printer.exe logged. Each firmware file's bytes
 * are its own upload name, so a test can predict every Size and Hash from the name alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace UpdateClient.Tests
{
	// Runs GUpdater.exe as its users do, in its own process beside the firmware that each test
	// lays out. The update tests share port 8080 with the printer stand-in, so every test stays in
	// this one class, which xunit runs one test at a time.
	public class GUpdaterTests
	{
		/// <summary>
		/// The test output folder, from which GUpdater.exe, Newtonsoft.Json.dll and Printer.exe are
		/// taken.
		/// </summary>
		static readonly string built = AppDomain.CurrentDomain.BaseDirectory;

		// The part of a controller image's file name that MakeJson looks for, by its upload name.
		static readonly Dictionary<string, string> filters = new Dictionary<string, string> {
			{ "engine1.ctl", "1st_encrypted" },
			{ "engine2.ctl", "2nd_encrypted" },
			{ "front_engine.ctl", "front_encrypted" },
			{ "rear_engine.ctl", "rear_encrypted" },
		};

		// A fresh folder with GUpdater.exe and an updater folder holding the given controller
		// images, the app and the board image; each file's bytes are its upload name.
		static string Lay(string folder, params string[] images)
		{
			string dir = Path.Combine (Path.GetTempPath (), Path.GetRandomFileName ());
			// For example, "Ri1000_updater" gives fw_Ri1000_updater_1.0, the folder in which
			// HashWritesManifest looks for fwhash.json.
			string updater = Path.Combine (dir, "fw_" + folder + "_1.0");
			Directory.CreateDirectory (Path.Combine (updater, "CTL_1.0"));
			File.Copy (Path.Combine (built, "GUpdater.exe"), Path.Combine (dir, "GUpdater.exe"));
			File.Copy (Path.Combine (built, "Newtonsoft.Json.dll"), Path.Combine (dir, "Newtonsoft.Json.dll"));
			foreach (string image in images)
				File.WriteAllText (Path.Combine (updater, "CTL_1.0", "fw_" + filters [image] + ".ctl"), image);
			File.WriteAllText (Path.Combine (updater, "fw.apk"), "gib.apk");
			File.WriteAllText (Path.Combine (updater, "fw.bin"), "scb.bin");
			return dir;
		}

		static Process Start(string dir, string exe, string arguments)
		{
			// The exe and its arguments are joined with one space, so Update quotes the Server
			// name to keep a name with a space as one argument.
			ProcessStartInfo info = new ProcessStartInfo ("mono", exe + " " + arguments);
			info.WorkingDirectory = dir;
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			// Turns on Mono's path case and separator mapping for every process started here.
			info.EnvironmentVariables ["MONO_IOMAP"] = "all";
			return Process.Start (info);
		}

		static int Run(string dir, string arguments, out string output, out string error)
		{
			Process program = Start (dir, "GUpdater.exe", arguments);
			// Stderr is read asynchronously while stdout is read to the end, so neither pipe fills
			// up and stalls the child process.
			var errorRead = program.StandardError.ReadToEndAsync ();
			output = program.StandardOutput.ReadToEnd ();
			program.WaitForExit ();
			error = errorRead.Result;
			return program.ExitCode;
		}

		// Runs GUpdater while the stand-in answers as the given Server name (none listens for
		// null) and returns the stand-in's request lines.
		static string[] Update(string dir, string server, string arguments, out int code, out string output)
		{
			// With no server, nothing listens on port 8080, and no request lines are returned.
			if (server == null) {
				code = Run (dir, arguments, out output, out _);
				return new string[0];
			}
			Process printer = Start (built, "Printer.exe", "\"" + server + "\"");
			// Printer.exe writes this first line only after its listener has started, so waiting
			// for it keeps GUpdater from connecting too early.
			printer.StandardOutput.ReadLine ();
			try {
				code = Run (dir, arguments, out output, out _);
			} finally {
				// The kill runs even if Run throws, so port 8080 is free for the next test.
				printer.Kill ();
			}
			// Printer.exe logs each request before it answers, so every request GUpdater got an
			// answer to is already in the pipe. RemoveEmptyEntries drops the empty piece after the
			// final newline.
			return printer.StandardOutput.ReadToEnd ().Split (new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
		}

		static string Sha256(string text)
		{
			// Lowercase hex with no dashes, the same form Printer.exe compares against the
			// manifest's Hash.
			return BitConverter.ToString (SHA256.Create ().ComputeHash (Encoding.ASCII.GetBytes (text))).Replace ("-", String.Empty).ToLower ();
		}

		[Theory]
		[InlineData ("/help")]
		[InlineData ("/H")]
		public void HelpPrintsUsage(string argument)
		{
			Run (Lay ("Ri1000_updater"), argument, out string output, out _);
			Assert.Contains ("Cammand Format : /[PRINTER_IP or hash] /m /[PROJECT_NAME] [/log]", output);
			Assert.Contains ("[PROJECT NAME] : [ries, riesx, wries, wriesx, asti]", output);
		}

		[Theory]
		[InlineData ("", "No parameters.")]
		[InlineData ("/127.0.0.1 /m", "parameter error\nInvalid number of parameters.")]
		[InlineData ("/127.0.0.1 /x riesx", "parameter error : /m")]
		[InlineData ("/127.0.0.1 /m ri3000", "parameter error : unknown machine")]
		public void WrongArgumentsAreRefused(string arguments, string message)
		{
			// Each refusal exits with 255. The second row's message spans two lines.
			Assert.Equal (255, Run (Lay ("Ri1000_updater"), arguments, out string output, out _));
			Assert.Equal (message, output.Trim ());
		}

		[Theory]
		[InlineData ("ries", "Ri1000_updater", "engine1.ctl", "engine2.ctl")]
		[InlineData ("riesx", "Ri1000X_updater", "front_engine.ctl")]
		[InlineData ("wriesx", "Ri2000X_updater", "front_engine.ctl", "rear_engine.ctl")]
		public void HashWritesManifest(string model, string folder, params string[] images)
		{
			string dir = Lay (folder, images);
			// "/hash" stands where the printer address goes and writes the manifest instead of
			// uploading.
			Assert.Equal (0, Run (dir, "/hash /m " + model, out _, out _));

			JObject manifest = JObject.Parse (File.ReadAllText (Path.Combine (dir, "fw_" + folder + "_1.0", "fwhash.json")));
			string[] names = images.Concat (new[] { "gib.apk", "scb.bin" }).ToArray ();
			// Property order must be the controller images in the given order, then the app, then
			// the board image.
			Assert.Equal (names, manifest.Properties ().Select (p => p.Name));
			foreach (string name in names) {
				// The Size equals the name's length, e.g. 7 for "gib.apk".
				Assert.Equal (name.Length, (int)manifest [name] ["Size"]);
				Assert.Equal (Sha256 (name), (string)manifest [name] ["Hash"]);
			}
		}

		[Theory]
		[InlineData ("Ri2000_updater", "engine1.ctl", "engine2.ctl")]
		[InlineData ("Ri1000_updater", "engine1.ctl")]
		public void HashWithoutFirmwareStops(string folder, params string[] images)
		{
			// Compared with the ries row of HashWritesManifest, the first row has a different
			// folder name and the second lacks engine2.ctl.
			string dir = Lay (folder, images);
			Assert.Equal (255, Run (dir, "/hash /m ries", out _, out string error));
			Assert.Equal ("", error);
			Assert.Empty (Directory.GetFiles (dir, "fwhash.json", SearchOption.AllDirectories));
		}

		[Theory]
		[InlineData ("ries", "Ri1000_updater", "Ralvirix Ri-1000", "engine1.ctl", "engine2.ctl")]
		[InlineData ("riesx", "Ri1000X_updater", "Ralvirix Ri-1000X", "front_engine.ctl")]
		[InlineData ("wriesx", "Ri2000X_updater", "Ralvirix Ri-2000X", "front_engine.ctl", "rear_engine.ctl")]
		public void UpdateUploadsEveryImage(string model, string folder, string server, params string[] images)
		{
			// Each row's Server name matches its model, so the update goes all the way through.
			string[] requests = Update (Lay (folder, images), server, "/127.0.0.1 /m " + model, out int code, out string output);
			Assert.Equal (0, code);
			Assert.Equal ("", output);

			string[] uploads = images.Concat (new[] { "gib.apk", "scb.bin" }).Select (name => "POST /update/firmwares/" + name + " 201").ToArray ();
			// The 201 on each upload shows that the body's length and SHA-256 matched the manifest
			// sent when the session was opened.
			Assert.Equal (new[] { "GET /status.json 200", "POST /update/session 201" }.Concat (uploads).Concat (new[] { "DELETE /update/session 200" }), requests);
		}

		[Fact]
		public void LogPrintsProgress()
		{
			Update (Lay ("Ri1000X_updater", "front_engine.ctl"), "Ralvirix Ri-1000X", "/127.0.0.1 /m riesx /log", out int code, out string output);
			string[] lines = output.Trim ().Split ('\n');
			Assert.Equal (0, code);
			// The echoed argument line ends with a space.
			Assert.Equal ("Argument : /127.0.0.1 /m riesx /log ", lines [0]);
			Assert.Contains ("postFile():http://127.0.0.1:8080/update/firmwares/front_engine.ctl", lines);
			Assert.Equal ("Normal shutdown", lines.Last ());
		}

		/// <summary>
		/// The first row has a model that does not match the Server name, the second has a folder
		/// that does not match the model, and the third has nothing listening.
		/// </summary>
		[Theory]
		[InlineData ("riesx", "Ri1000X_updater", "Ralvirix Ri-2000X", "front_engine.ctl")]
		[InlineData ("wriesx", "Ri2000X_updater", "Ralvirix Ri-2000X", "front_engine.ctl")]
		[InlineData ("riesx", "Ri1000X_updater", null, "front_engine.ctl")]
		public void UpdateStopsBeforeSession(string model, string folder, string server, params string[] images)
		{
			string[] requests = Update (Lay (folder, images), server, "/127.0.0.1 /m " + model, out int code, out _);
			Assert.Equal (255, code);
			// A session is never opened, so no upload can follow.
			Assert.DoesNotContain ("POST /update/session 201", requests);
		}
	}
}
