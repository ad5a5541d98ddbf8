/*
 * Command-line tool that either uploads a firmware set to a device over HTTP or writes a local
 * hash manifest. Main checks the lowercased arguments and builds a GUpdater. Its Start method runs
 * a fixed sequence: check the device's status response, build a JSON manifest of file sizes and
 * SHA-256 hashes with MakeJson, open a session by posting that manifest, post each firmware file,
 * then delete the session. MakeJson finds the files by pattern search under the executable's base
 * directory and stores their paths in instance fields, so it must run before any PostFile call
 * that reads them. Each step yields an HTTP status code or -1, and the first unexpected result
 * ends the run with -1.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UpdateClient
{
	/// <summary>
	/// Model names accepted as the third argument. They are compared after lowercasing, so they
	/// must stay lowercase to match.
	/// </summary>
	public class PROJECT
	{
		public const string RI1000 = "ries";
		public const string RI2000 = "wries";
		public const string ASTI = "asti";
		public const string RI1000X = "riesx";
		public const string RI2000X = "wriesx";
	}

	class URL
	{
		public const string HTTP = "http:/";
		public const string STATUS = "/status.json";
		public const string UPDATE = "/update";
		public const string SESSION = "/update/session";
		public const string FIRMWARE = "/update/firmwares";

		public const string FRONT_ENGINE = "/front_engine.ctl";
		public const string REAR_ENGINE = "/rear_engine.ctl";

		public const string ENGINE1 = "/engine1.ctl";
		public const string ENGINE2 = "/engine2.ctl";
		public const string GIB = "/gib.apk";
		public const string SCB = "/scb.bin";
	}

	/// <summary>
	/// Fragments for Directory.GetDirectories and GetFiles. Each is wrapped as "*fragment*", so a
	/// name only has to contain it to match.
	/// </summary>
	class FILLTER
	{
		public const string engine1 = "1st_encrypted";
		public const string engine2 = "2nd_encrypted";
		public const string front_engine = "front_encrypted";
		public const string rear_engine = "rear_encrypted";
		public const string gib = ".apk";
		public const string scb = ".bin";

		public const string RI1000_folder = "Ri1000_updater";
		public const string RI1000X_folder = "Ri1000X_updater";
		public const string RI2000_folder = "Ri2000_updater";
		public const string RI2000X_folder = "Ri2000X_updater";
		public const string ASTI_folder = "ASTI_updater";
		public const string CTL_folder = "CTL_";
	}

	class GUpdater
	{
		public const string port = "8080";

		private string serverIP;
		private string model;
		private string uri;

		/// <summary>
		/// Filled by MakeJson and read by Start. They stay null until MakeJson has run, and only
		/// the arrays for the current model's engines are set.
		/// </summary>
		private  string[] engine1_path = null;
		private string[] engine2_path = null;
		private string[] front_engine_path = null;
		private string[] rear_engine_path = null;
		private string[] gib_path = null;
		private string[] scb_path = null;

		/// <summary>
		/// Set only when exactly four arguments are given and the fourth is "/log". It gates all
		/// LogWrite output, including the argument line logged just after it is set.
		/// </summary>
		static bool log_enable = false;

		static int Main(string[] args)
		{
			int resultCode = -1; // default error    
			string argu = "";

			for(int i = 0 ;i < args.Length; i++)
			{
				// Lowercasing first makes every later comparison case-insensitive, so "/M RIESX"
				// is accepted like "/m riesx".
				args[i] = args[i].ToLowerInvariant();
				argu += args [i] + " ";
			}

			if (args.Length == 4) {
				log_enable = args [3].Equals("/log");
			}

			LogWrite("Argument : " +argu);
			// This switch only prints a message for one or two arguments that are not a help flag.
			// The if-chain below decides the result.
			switch (args.Length) {

			case 0:
				resultCode = -1;
				break;



			case 1:
			case 2:
				if (!args [0].Equals ("/help") && !args [0].Equals ("/h")) Console.WriteLine ("parameter error");
				break;

			case 3:
				break;
			}

			if (args.Length == 0) {
				Console.WriteLine ("No parameters.");
			} else if (args [0].Equals ("/help") || args [0].Equals ("/h")) {
				Console.WriteLine ("help function");
				Console.WriteLine ("Cammand Format : /[PRINTER_IP or hash] /m /[PROJECT_NAME] [/log]");
				Console.WriteLine ("[PROJECT NAME] : [ries, riesx, wries, wriesx, asti]");
				Console.WriteLine ("[hash] Generates hash file for firmware verification.");
				Console.WriteLine ("[/log] is an option to view the log.");
				Console.WriteLine ("EX) /192.168.123.3 /m RIESX");
			} 
			else {
				// One or two non-help arguments reach here, so they print both "parameter error"
				// and this line before returning -1.
				if (args.Length < 3) {
					Console.WriteLine ("Invalid number of parameters.");
					return -1;
				}

				// A wrong /m flag or an unknown model only prints a message, and resultCode stays
				// -1.
				if (!args [1].Equals ("/m")) {
					Console.WriteLine ("parameter error : /m");
				}
				else if (!args[2].Equals(PROJECT.RI1000) && !args[2].Equals(PROJECT.RI2000) && !args[2].Equals(PROJECT.ASTI) && 
					!args[2].Equals(PROJECT.RI1000X) && !args[2].Equals(PROJECT.RI2000X)){
					Console.WriteLine("parameter error : unknown machine");
				}else{

					GUpdater gu = new GUpdater (args[0],args[2]);

					// "/hash" is taken in place of the printer address and writes the manifest
					// locally with no network access; a missing folder or file, or a failed write,
					// leaves resultCode at -1.
					if (args [0].Equals ("/hash")) {
						try {
							gu.CreateHashFile();
							resultCode = 0;
						}catch(Exception e){
							LogWrite (e.ToString());
						}
					} else {
						resultCode = gu.Start();    
					}
				}
			}

			return resultCode;    
		}

		private GUpdater(string IP,string model)
		{
			serverIP = IP;
			this.model = model;
			uri = URL.HTTP+serverIP + ":" + port;
		}

		private int Start()
		{ 
			try
			{
				LogWrite("start()");

				// The device identity is checked before anything is sent. A Server header that
				// does not match the model gives -1.
				if (GetStatus(uri+URL.STATUS,model) == -1)
					return -1;


				JObject jObject;
				// Besides building the manifest, MakeJson fills the path fields used by the
				// PostFile calls below. A null result means a required folder or file was not
				// found.
				if ((jObject = MakeJson(model)) == null) 
					return -1;

				// The session must answer 201 Created before any firmware is posted.
				if (PostJson((uri + URL.SESSION), jObject) != (int)HttpStatusCode.Created) 
					return -1;

				// Engine files are sent first, chosen per model. The app and board images that
				// follow are sent for every model.
				switch (model) {
				case PROJECT.RI1000:
				case PROJECT.RI2000:
					LogWrite ("CTL1");
					// The last element of each match array is the file sent, which is the same
					// file whose hash went into the manifest.
					if (PostFile ((uri + URL.FIRMWARE + URL.ENGINE1), engine1_path [engine1_path.Length - 1]) != (int)HttpStatusCode.Created)
						return -1;
					LogWrite ("CTL2");
					if (PostFile ((uri + URL.FIRMWARE + URL.ENGINE2), engine2_path [engine2_path.Length - 1]) != (int)HttpStatusCode.Created)
						return -1;
					break;

				case PROJECT.RI1000X:
					LogWrite ("FRONT CTL");
					if (PostFile ((uri + URL.FIRMWARE + URL.FRONT_ENGINE), front_engine_path [front_engine_path.Length - 1]) != (int)HttpStatusCode.Created)
						return -1;
					break;
				case PROJECT.RI2000X:
				case PROJECT.ASTI:
					LogWrite ("FRONT CTL");
					if (PostFile ((uri + URL.FIRMWARE + URL.FRONT_ENGINE), front_engine_path [front_engine_path.Length - 1]) != (int)HttpStatusCode.Created)
						return -1;
					LogWrite ("REAR CTL");
					if (PostFile ((uri + URL.FIRMWARE + URL.REAR_ENGINE), rear_engine_path [rear_engine_path.Length - 1]) != (int)HttpStatusCode.Created)
						return -1;
					break;

				default:
					break;
				}

				LogWrite ("APP");
				if (PostFile ((uri + URL.FIRMWARE + URL.GIB), gib_path [gib_path.Length - 1]) != (int)HttpStatusCode.Created)
					return -1;
				LogWrite ("SCB");
				if (PostFile ((uri + URL.FIRMWARE + URL.SCB), scb_path [scb_path.Length - 1]) != (int)HttpStatusCode.Created)
					return -1;

				// Closing the session must return 200 OK for the run to count as successful.
				if (Delete ((uri + URL.SESSION)) != (int)HttpStatusCode.OK)
					return -1;
			}catch(SocketException e){
				LogWrite ("Connection failure with server");
				return -1;
			}catch(Exception e){
				// HttpWebRequest reports HTTP error statuses as WebException, so a non-2xx answer
				// lands here and returns -1 rather than a status code.
				LogWrite (e.ToString());
				return -1;
			}
			LogWrite ("Normal shutdown");
			return 0;
		}

		/// <summary>
		/// Returns the status of a DELETE request. Error statuses throw from GetResponse instead of
		/// being returned.
		/// </summary>
		private int Delete(string uri){
			LogWrite ("delete()");
			HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(uri);
			request.Method = "DELETE";
			HttpWebResponse response=(HttpWebResponse)request.GetResponse();
			int rc = (int)response.StatusCode;
			response.Close();
			return rc;
		}

		/// <summary>
		/// Writes the manifest that MakeJson builds into fwhash.json inside the last matching model
		/// folder. This gives a local copy of what Start would send, without any network access.
		/// </summary>
		private void CreateHashFile(){
			LogWrite("makeJson()");
			string loot_path = AppDomain.CurrentDomain.BaseDirectory;
			LogWrite("loot_path : "+loot_path);
			string[] rootPath = null;

			switch (model) {
			case PROJECT.RI1000:
				rootPath = Directory.GetDirectories (loot_path, "*"+FILLTER.RI1000_folder+"*");
				break;
			case PROJECT.RI1000X:
				rootPath = Directory.GetDirectories (loot_path, "*"+FILLTER.RI1000X_folder+"*");
				break;
			case PROJECT.RI2000:
				rootPath = Directory.GetDirectories (loot_path, "*"+FILLTER.RI2000_folder+"*");
				break;
			case PROJECT.RI2000X:
				rootPath = Directory.GetDirectories (loot_path, "*"+FILLTER.RI2000X_folder+"*");
				break;
			case PROJECT.ASTI:
				rootPath = Directory.GetDirectories (loot_path, "*"+FILLTER.ASTI_folder+"*");
				break;
			}

			// rootPath stays null for a model outside the switch, but Main only passes the five
			// known names.
			if (rootPath.Length == 0)
				throw new NotFoundException ("loot folder");
			
			// If MakeJson returns null, calling ToString on it throws NullReferenceException,
			// which Main catches and logs, leaving the result at -1.
			File.WriteAllText (rootPath [rootPath.Length - 1]+"\\fwhash.json", MakeJson (model).ToString ());
		}

		/// <summary>
		/// Resolves the model folder, its CTL subfolder and the firmware files inside them, records
		/// their paths in the fields, then maps each target file name to an object holding its byte
		/// Size and SHA-256 Hash. For riesx the keys are front_engine.ctl, gib.apk and scb.bin.
		/// Only NotFoundException becomes a null return; other exceptions, such as an I/O error,
		/// reach the caller.
		/// </summary>
		private JObject MakeJson(string model){
			LogWrite("makeJson()");
			JObject sendFileHash = new JObject();

			//initial filePaths
			string loot_path = AppDomain.CurrentDomain.BaseDirectory;
			string[] rootPath = null;
			string[] ctlPath = null;

			LogWrite("loot_path : "+loot_path);

			try{


				switch (model) {
				case PROJECT.RI1000:
					rootPath = Directory.GetDirectories (loot_path, "*"+FILLTER.RI1000_folder+"*");
					break;
				case PROJECT.RI1000X:
					rootPath = Directory.GetDirectories (loot_path, "*"+FILLTER.RI1000X_folder+"*");
					break;
				case PROJECT.RI2000:
					rootPath = Directory.GetDirectories (loot_path, "*"+FILLTER.RI2000_folder+"*");
					break;
				case PROJECT.RI2000X:
					rootPath = Directory.GetDirectories (loot_path, "*"+FILLTER.RI2000X_folder+"*");
					break;
				case PROJECT.ASTI:
					rootPath = Directory.GetDirectories (loot_path, "*"+FILLTER.ASTI_folder+"*");
					break;
				}

				if (rootPath.Length == 0)
					throw new NotFoundException ("loot folder");

				// Engine files live in a subfolder whose name contains "CTL_", while the app and
				// board images sit directly in the model folder.
				ctlPath = Directory.GetDirectories(rootPath [rootPath.Length - 1], "*"+FILLTER.CTL_folder+"*");

				LogWrite("ctl folder : "+ctlPath[ctlPath.Length-1]);
	
				switch (model) {
				case PROJECT.RI1000:
				case PROJECT.RI2000:
					// Each pattern matches any file containing the fragment. When there are
					// several matches, the last array element is used here and in Start.
					engine1_path = Directory.GetFiles(ctlPath[ctlPath.Length-1], "*"+FILLTER.engine1+"*");
					if (engine1_path.Length == 0)
						throw new NotFoundException ("ctl1 firmware");
					engine2_path = Directory.GetFiles(ctlPath[ctlPath.Length-1], "*"+FILLTER.engine2+"*");
					if (engine2_path.Length == 0)
						throw new NotFoundException ("ctl2 firmware");
					break;
				case PROJECT.RI1000X:
					front_engine_path = Directory.GetFiles(ctlPath[ctlPath.Length-1], "*"+FILLTER.front_engine+"*");
					if (front_engine_path.Length == 0)
						throw new NotFoundException ("front ctl firmware");
					break;
				case PROJECT.RI2000X:
				case PROJECT.ASTI:
					front_engine_path = Directory.GetFiles (ctlPath [ctlPath.Length - 1], "*" + FILLTER.front_engine + "*");
					if (front_engine_path.Length == 0)
						throw new NotFoundException ("front ctl firmware");
					rear_engine_path = Directory.GetFiles (ctlPath [ctlPath.Length - 1], "*" + FILLTER.rear_engine + "*");
					if (rear_engine_path.Length == 0)
						throw new NotFoundException ("rear ctl firmware");
					break;

				default:
					break;
				}

				// These fragments are extensions, but because of the surrounding wildcards a name
				// only has to contain ".apk" or ".bin" somewhere.
				gib_path = Directory.GetFiles(rootPath[rootPath.Length-1], "*"+FILLTER.gib+"*");
				scb_path = Directory.GetFiles(rootPath[rootPath.Length-1], "*"+FILLTER.scb+"*");

				if (gib_path.Length == 0)
					throw new NotFoundException ("gib apk");
				if (scb_path.Length == 0)
					throw new NotFoundException ("scb bin");

				//GIB
				JObject gib = new JObject();
				gib.Add ("Size", new FileInfo (gib_path [gib_path.Length - 1]).Length);
				gib.Add ("Hash", GetChecksum (gib_path [gib_path.Length - 1]));
				//BIN
				JObject scb = new JObject();
				scb.Add ("Size", new FileInfo (scb_path [scb_path.Length - 1]).Length);
				scb.Add ("Hash", GetChecksum (scb_path [scb_path.Length - 1]));

				JObject eng1 = new JObject();
				JObject eng2 = new JObject();
				JObject front_eng = new JObject();
				JObject rear_eng = new JObject();

				switch (model) {
				case PROJECT.RI1000:
				case PROJECT.RI2000:
					eng1.Add ("Size", new FileInfo (engine1_path [engine1_path.Length - 1]).Length);
					eng1.Add ("Hash", GetChecksum (engine1_path [engine1_path.Length - 1]));
					eng2.Add ("Size", new FileInfo (engine2_path [engine2_path.Length - 1]).Length);
					eng2.Add ("Hash", GetChecksum (engine2_path [engine2_path.Length - 1]));

					// The keys are the upload file names from URL without the leading slash, so
					// each hash pairs with the file posted under that name.
					sendFileHash.Add ("engine1.ctl", eng1);
					sendFileHash.Add ("engine2.ctl", eng2);
					break;
				case PROJECT.RI1000X:

					front_eng.Add ("Size", new FileInfo (front_engine_path [front_engine_path.Length - 1]).Length);
					front_eng.Add ("Hash", GetChecksum (front_engine_path [front_engine_path.Length - 1]));

					sendFileHash.Add ("front_engine.ctl", front_eng);
					break;
				case PROJECT.RI2000X:
				case PROJECT.ASTI:
					front_eng.Add ("Size", new FileInfo (front_engine_path [front_engine_path.Length - 1]).Length);
					front_eng.Add ("Hash", GetChecksum (front_engine_path [front_engine_path.Length - 1]));

					sendFileHash.Add ("front_engine.ctl", front_eng);

					rear_eng.Add ("Size", new FileInfo (rear_engine_path [rear_engine_path.Length - 1]).Length);
					rear_eng.Add ("Hash", GetChecksum (rear_engine_path [rear_engine_path.Length - 1]));

					sendFileHash.Add ("rear_engine.ctl", rear_eng);

					break;

				default:
					break;
				}
				sendFileHash.Add ("gib.apk", gib);
				sendFileHash.Add ("scb.bin", scb);
			}catch(NotFoundException e){
				// Because only NotFoundException is caught, callers can treat null as "files
				// missing".
				sendFileHash = null;
			}
			return sendFileHash;
		}

		/// <summary>
		/// Streams the file through SHA-256 and returns 64 lowercase hex characters. A missing file
		/// returns null, which would put a null Hash into the manifest.
		/// </summary>
		public string GetChecksum(string filePath)
		{
			LogWrite("GetChecksum():"+filePath);
			if (!File.Exists (filePath))
				return null;
			using (FileStream inputFile = File.OpenRead(filePath))
			{
				var sha = new SHA256Managed();
				byte[] checksum = sha.ComputeHash(inputFile);
				// BitConverter gives "AB-01-…". Removing the dashes and lowercasing yields
				// "ab01…".
				return BitConverter.ToString(checksum).Replace("-", String.Empty).ToLower();
			}
		}

		/// <summary>
		/// Returns the status code only when the response's Server header equals the name expected
		/// for the model. Otherwise it returns -1, even on a 200.
		/// </summary>
		private int GetStatus(string uri,string model)
		{
			int rc = -1;
			LogWrite("getStatus() : "+uri);
			HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(uri);
			request.Method = "GET";
			HttpWebResponse response = (HttpWebResponse)request.GetResponse();
			switch (model) {
			case PROJECT.RI1000:
				if (response.Server.Equals ("Ralvirix Ri-1000"))
					rc = (int)response.StatusCode;
				break;
			case PROJECT.RI1000X:
				if (response.Server.Equals ("Ralvirix Ri-1000X"))
					rc = (int)response.StatusCode;
				break;
			case PROJECT.RI2000:
				if (response.Server.Equals ("Ralvirix Ri-2000"))
					rc = (int)response.StatusCode;
				break;
			case PROJECT.RI2000X:
				if (response.Server.Equals ("Ralvirix Ri-2000X"))
					rc = (int)response.StatusCode;
				break;
			case PROJECT.ASTI:
				if (response.Server.Equals ("Ralvirix ASTI"))
					rc = (int)response.StatusCode;
				break;
			}
			if (rc == -1) {
				LogWrite ("Server Name not match");
				LogWrite ("Machine is not " + model);
			}
			response.Close();
			return rc;
		}

		/// <summary>
		/// Sends the manifest as a UTF-8 body. ContentLength is the encoded byte count, not the
		/// character count, so multi-byte text still fits.
		/// </summary>
		private int PostJson(string uri,JObject json)
		{
			LogWrite ("postJson");
			HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(uri);
			request.Method = "POST";
			byte[] content = System.Text.Encoding.UTF8.GetBytes (json.ToString());
			request.ContentLength = content.Length;
			Stream str = request.GetRequestStream();
			str.Write (content, 0, content.Length);
			str.Close ();
			HttpWebResponse response = (HttpWebResponse)request.GetResponse();
			int rc = (int)response.StatusCode;
			response.Close ();
			return rc;
		}

		private int PostFile(string uri,string filePath)
		{
			LogWrite("postFile():"+uri);

			HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(uri);
			request.Method = "POST";
			// ContentLength must equal the number of bytes written, so it is taken from the file
			// size before reading.
			long fileLength = new FileInfo(filePath).Length;
			BinaryReader r = new BinaryReader (File.Open (filePath, FileMode.Open, FileAccess.Read));
			byte[] buffer = new byte[4096];
			int szRead;
			request.ContentLength = fileLength;
			Stream str = request.GetRequestStream();

			// Copies the file in 4096-byte chunks. A 10000-byte file is sent as 4096, 4096 and
			// 1808 bytes.
			while ((szRead = r.Read (buffer, 0, buffer.Length)) > 0) {
				str.Write (buffer, 0, szRead);
			}
			str.Close ();
			r.Close ();

			HttpWebResponse response = (HttpWebResponse)request.GetResponse();
			int rc = (int)response.StatusCode;
			response.Close ();
			return rc;
		}
			
		public static void LogWrite(string log)
		{
			if (log_enable == true) {
				Console.WriteLine (log);
			}
		}

		/// <summary>
		/// Logs "&lt;item&gt; Not Found" as soon as it is constructed. The message therefore
		/// appears even though Exception.Message keeps its default.
		/// </summary>
		private class NotFoundException : Exception
		{
			public NotFoundException(string item)
			{
				LogWrite (item+" Not Found");
			}
		}

	}
}
