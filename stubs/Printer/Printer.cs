// Stand-in for the printer's update service: not the device, only the HTTP calls that
// GUpdater makes on port 8080, answered as the device would. Its argument is the Server
// name to answer with, e.g. "Ralvirix Ri-2000X".
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace Printer
{
	class Printer
	{
		const string FIRMWARE = "/update/firmwares/";

		// The manifest of the open session, file name -> Size and Hash; null when none is open.
		static JObject session = null;

		static void Main(string[] args)
		{
			HttpListener listener = new HttpListener ();
			listener.Prefixes.Add ("http://127.0.0.1:8080/");
			listener.Start ();
			Console.WriteLine ("Listening on http://127.0.0.1:8080/ as " + args [0]);

			while (true) {
				HttpListenerContext context = listener.GetContext ();
				int status = Answer (context.Request);
				// The line is written before the answer goes out, so it is there once the client has it.
				Console.WriteLine (context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + status);
				context.Response.Headers.Set ("Server", args [0]);
				context.Response.StatusCode = status;
				// Each connection is closed after its answer: under Mono a client that exits with an idle
				// kept-alive connection now and then aborts on the way out.
				context.Response.KeepAlive = false;
				context.Response.Close ();
			}
		}

		static int Answer(HttpListenerRequest request)
		{
			string path = request.Url.AbsolutePath;

			if (request.HttpMethod == "GET" && path == "/status.json")
				return 200;

			if (request.HttpMethod == "POST" && path == "/update/session") {
				session = JObject.Parse (new StreamReader (request.InputStream).ReadToEnd ());
				return 201;
			}

			if (request.HttpMethod == "DELETE" && path == "/update/session") {
				if (session == null)
					return 404;
				session = null;
				return 200;
			}

			if (request.HttpMethod == "POST" && path.StartsWith (FIRMWARE)) {
				if (session == null)
					return 409;
				JToken entry = session [path.Substring (FIRMWARE.Length)];
				if (entry == null)
					return 404;
				MemoryStream body = new MemoryStream ();
				request.InputStream.CopyTo (body);
				string hash = BitConverter.ToString (SHA256.Create ().ComputeHash (body.ToArray ())).Replace ("-", String.Empty).ToLower ();
				if (body.Length == (long)entry ["Size"] && hash == (string)entry ["Hash"])
					return 201;
				return 400;
			}

			return 404;
		}
	}
}
