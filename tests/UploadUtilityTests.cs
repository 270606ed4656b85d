/*
 * Exercises UploadUtility end to end against live local servers and an in-process HttpListener.
 * xUnit builds a new instance for each test, so each test gets its own UploadUtility and a freshly
 * written local file whose name and content are unique. Success cases then read the same content
 * back from TEST_DIR/ftp or TEST_DIR/sftp, or from the HTTP request. Failure cases check the
 * exception message, and the retry test also counts the requests that reached the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace solvinor.PdfWriter.Tests {
	// Runs against the servers that tests/run starts: sshd on SSH_PORT, pyftpdlib on FTP_PORT, user pdfwriter/secret, keys in TEST_DIR.
	public class UploadUtilityTests {

		/// <summary>
		/// If SSH_PORT or FTP_PORT is unset, int.Parse throws in the type initializer, so every
		/// test in the class fails, not only the FTP or SFTP ones.
		/// </summary>
		static readonly string Dir = Environment.GetEnvironmentVariable("TEST_DIR");
		static readonly int SshPort = int.Parse(Environment.GetEnvironmentVariable("SSH_PORT"));
		static readonly int FtpPort = int.Parse(Environment.GetEnvironmentVariable("FTP_PORT"));

		readonly UploadUtility upload = new UploadUtility();
		readonly string localFile = Path.Combine(Dir, Guid.NewGuid() + ".pdf");
		readonly string text = "report " + Guid.NewGuid();

		public UploadUtilityTests() {
			File.WriteAllText(localFile, text);
		}

		// An HTTP server on a free port of 127.0.0.1
		static HttpListener Listen(out string url) {
			// Port 0 lets the OS choose a free port. The port is read back and the TcpListener
			// stopped so that HttpListener, which needs a concrete port in its prefix, can bind
			// it.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
			free.Stop();
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(url);
			listener.Start();
			return listener;
		}

		[Fact]
		public async Task HttpPostsTheFileWithCredentials() {
			HttpListener listener = Listen(out string url);
			// With Basic authentication the listener exposes the caller's credentials as an
			// HttpListenerBasicIdentity, which the cast below relies on.
			listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
			Task<string> received = Task.Run(() => {
				HttpListenerContext context = listener.GetContext();
				HttpListenerBasicIdentity user = (HttpListenerBasicIdentity)context.User.Identity;
				// Credentials come first as "name:password " so the StartsWith check can test them
				// apart from the body.
				string request = user.Name + ":" + user.Password + " " + new StreamReader(context.Request.InputStream).ReadToEnd();
				context.Response.Close();
				return request;
			});
			upload.UploadFile("HTTP", url, "", 0, "pdfwriter", "secret", localFile, "", "", "", "", "", "");
			string body = await received;
			Assert.StartsWith("pdfwriter:secret ", body);
			Assert.Contains(text, body);
		}

		[Fact]
		public void RetriesOncePerIntervalThenReportsTheLastError() {
			HttpListener listener = Listen(out string url);
			int requests = 0;
			// Every request is answered with 500 and counted. The loop never ends, but it runs on
			// a pool thread, so it does not hold the test open.
			Task.Run(() => {
				while (true) {
					HttpListenerContext context = listener.GetContext();
					requests++;
					context.Response.StatusCode = 500;
					context.Response.Close();
				}
			});
			// "0, 0" gives two retry intervals of zero seconds, so one first try plus two retries
			// makes the 3 tries and 3 requests asserted below.
			Exception ex = Assert.ThrowsAny<Exception>(() => upload.UploadFile3("HTTP", url, "", 0, "", "", localFile, "", "", "", "", "", "", "", "0, 0"));
			Assert.StartsWith("Upload failed after 3 tries." + Environment.NewLine + "Error uploading to " + url, ex.Message);
			Assert.EndsWith("Response 500: Internal Server Error", ex.Message);
			Assert.Equal(3, requests);
		}

		[Fact]
		public void FtpStoresTheFile() {
			// The assertion assumes the FTP user's home is TEST_DIR/ftp, so the relative remote
			// name lands there.
			upload.UploadFile("FTP", "", "127.0.0.1", FtpPort, "pdfwriter", "secret", localFile, "ftp.txt", "", "", "", "", "");
			Assert.Equal(text, File.ReadAllText(Path.Combine(Dir, "ftp", "ftp.txt")));
		}

		[Fact]
		public void SftpStoresTheFileWithPassword() {
			upload.UploadFile("SFTP", "", "127.0.0.1", SshPort, "pdfwriter", "secret", localFile, "password.txt", "none", "", "password", "", "");
			Assert.Equal(text, File.ReadAllText(Path.Combine(Dir, "sftp", "password.txt")));
		}

		// The server has an ed25519 and an RSA host key; the client offers ed25519 first unless RSA is preferred.
		[Theory]
		[InlineData("AUTOMATIC", "host_ed25519.pub", "publickey")]
		[InlineData("RSA", "host_rsa.pub", "publickeyandpassword")]
		public void SftpStoresTheFileWithAKeyOnAKnownHost(string hostKeyAlgorithms, string hostKey, string authentication) {
			// The file is named after the algorithm so the two theory rows never read each other's
			// upload.
			string remote = Path.Combine(Dir, "sftp", hostKeyAlgorithms + ".txt");
			// Known hosts are "*"-separated entries of host and .pub path split by "|". The
			// "elsewhere" entry holds the client's key, so only the second entry can match the
			// server's host key. "640" is the mode to set afterwards.
			upload.UploadFile4("SFTP", "", "127.0.0.1", SshPort, "pdfwriter", "secret", localFile, hostKeyAlgorithms + ".txt", "automatic",
				"elsewhere|" + Path.Combine(Dir, "client.pub") + "*127.0.0.1|" + Path.Combine(Dir, hostKey), authentication, Path.Combine(Dir, "client"), "keypass", "640", "", hostKeyAlgorithms);
			Assert.Equal(text, File.ReadAllText(remote));
			// stat -c %a prints the octal mode, proving the "640" passed above was applied.
			Process stat = Process.Start(new ProcessStartInfo("stat", "-c %a " + remote) { RedirectStandardOutput = true, UseShellExecute = false });
			Assert.Equal("640", stat.StandardOutput.ReadToEnd().Trim());
		}

		// None of these is tried twice, so no message says "tries".
		[Theory]
		[InlineData("FTP", "missing.txt", "none", "password", "", "", "Cannot upload file. The local file 'missing.txt' does not exist.")]
		[InlineData("FTP", null, "none", "password", "", "1,x", "Upload retry intervals '1,x' must be a list of numbers separated by a comma.")]
		[InlineData("FTPS", null, "none", "password", "", "5", "Unknown upload protocol 'FTPS'.")]
		[InlineData("SFTP", null, "sometimes", "password", "", "", "Unknown server validation type 'sometimes' in UploadSFTP.")]
		[InlineData("SFTP", null, "none", "kerberos", "", "", "Unknown authentication type 'kerberos' in UploadSFTP.")]
		[InlineData("SFTP", null, "none", "publickey", "missing_key", "", "The client's private key file 'missing_key' was not found.")]
		[InlineData("SFTP", null, "automatic", "password", "", "", "(hint: Connect). [Exception: Host key could not be verified.]")]
		public void FailsWithTheMessageTheCodeWords(string protocol, string missingFile, string validation, string authentication, string privateKeyFile, string retries, string message) {
			// A null missingFile falls back to the real local file. In the last row only the RSA
			// host key is known while AUTOMATIC lets ed25519 come first, so the server's key is
			// rejected.
			Exception ex = Assert.ThrowsAny<Exception>(() => upload.UploadFile4(protocol, "", "127.0.0.1", SshPort, "pdfwriter", "secret", missingFile ?? localFile, "failed.txt",
				validation, "127.0.0.1|" + Path.Combine(Dir, "host_rsa.pub"), authentication, privateKeyFile, "", "", retries, "AUTOMATIC"));
			Assert.Contains(message, ex.Message);
			Assert.DoesNotContain("tries", ex.Message);
		}

	}
}
