/*
 * Uploads a local file to a remote server over FTP, SFTP or HTTP POST, through a class exposed to
 * COM. Callers use the public UploadFile methods. Each one forwards to the next numbered method
 * and passes null for the parameters it lacks, so UploadFile4 does all the work. UploadFile4
 * checks the local file, parses the retry intervals, then calls the protocol helper in a retry
 * loop. UploadSFTP builds its connection step by step and records each step in a hint string that
 * goes into any error it rethrows. The licence properties must be set before an SFTP upload
 * because they are copied onto the SFTP connection.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;

namespace solvinor.PdfWriter {
	/// <summary>
	/// Exposed to COM with a fixed ProgId and GUID, so late-bound clients can create it by name.
	/// </summary>
	[ProgId("solvinor.PdfWriter.Upload")]
	[Guid("447D086E-A632-42CD-B300-15CF6F27A604")]
	[ComVisible(true)]
	public class UploadUtility {

		/// <summary>
		/// Only UploadSFTP reads these two properties. The FTP and HTTP paths ignore them.
		/// </summary>
		public string LicenseOwner { get; set; }
		public string LicenseKey { get; set; }

		public void UploadFile(string protocol, string url, string serverAddress, int serverPort, string userName, string password, string localFile, string remoteFile,
			string serverValidationType, string knownHosts, string authenticationType, string privateKeyFile, string privateKeyPassword) {

			// Passes null for permissions, which UploadFile2 adds. Each later overload adds one
			// trailing parameter in the same way.
			this.UploadFile2(protocol, url, serverAddress, serverPort, userName, password, localFile, remoteFile, serverValidationType, knownHosts, authenticationType, privateKeyFile, privateKeyPassword, null);

		}

		public void UploadFile2(string protocol, string url, string serverAddress, int serverPort, string userName, string password, string localFile, string remoteFile,
			string serverValidationType, string knownHosts, string authenticationType, string privateKeyFile, string privateKeyPassword, string permissions) {

			this.UploadFile3(protocol, url, serverAddress, serverPort, userName, password, localFile, remoteFile, serverValidationType, knownHosts, authenticationType,
				 privateKeyFile, privateKeyPassword, permissions, null);

		}

		public void UploadFile3(string protocol, string url, string serverAddress, int serverPort, string userName, string password, string localFile, string remoteFile,
			string serverValidationType, string knownHosts, string authenticationType, string privateKeyFile, string privateKeyPassword, string permissions,
			string retries) {

			this.UploadFile4(protocol, url, serverAddress, serverPort, userName, password, localFile, remoteFile, serverValidationType, knownHosts, authenticationType,
				 privateKeyFile, privateKeyPassword, permissions, retries, null);

		}

		public void UploadFile4(string protocol, string url, string serverAddress, int serverPort, string userName, string password, string localFile, string remoteFile,
			string serverValidationType, string knownHosts, string authenticationType, string privateKeyFile, string privateKeyPassword, string permissions,
			string retries, string hostKeyAlgorithms) {

			// Code should have been checked by this point, but just in case we are calling from a
			// 3rd party program just check for existance of file just to be sure
			if (!System.IO.File.Exists(localFile)) {
				// The check runs once, before any attempt, so a missing file is never retried.
				throw new Exception(string.Format("Cannot upload file. The local file '{0}' does not exist.", localFile));
			}

			// Holds one wait in seconds per allowed retry, so the number of attempts is its length
			// plus one.
			double[] uploadRetryIntervals; // Value must be >= 0

			try {

				if (string.IsNullOrEmpty(retries)) {
					uploadRetryIntervals = new double[0];
				}
				else {
					// Spaces are removed so that input such as "1, 5" parses. A string made only
					// of spaces becomes empty and means no retries.
					retries = retries.Replace(" ", "");
					if (string.IsNullOrEmpty(retries)) {
						uploadRetryIntervals = new double[0];
					}
					else {
						// Any entry that cannot be parsed, including an empty one from "1,,5",
						// makes double.Parse throw, and the catch below reports the whole list.
						uploadRetryIntervals = Array.ConvertAll(retries.Split(new char[] { ',' }), double.Parse);
					}
				}

			}
			catch {
				throw new Exception("Upload retry intervals '" + retries + "' must be a list of numbers separated by a comma.");
			}

			// Despite its name, this counts failed attempts. It also indexes the interval that
			// follows the latest failure.
			int numberRetries = 0;
			string lastError = null;
			bool isSuccessful = false;

			do {

				try {

					switch (protocol.ToUpper()) {

						case "FTP":
							this.UploadFTP(serverAddress, serverPort, userName, password, localFile, remoteFile);
							break;
						case "SFTP":
							this.UploadSFTP(serverAddress, serverPort, userName, password, localFile, remoteFile, serverValidationType, knownHosts, authenticationType, privateKeyFile, privateKeyPassword, permissions, hostKeyAlgorithms);
							break;
						case "HTTP":
							UploadHTTP(url, userName, password, localFile);
							break;
						case "FTPS":
						default:
							throw new Exception(string.Format("Unknown upload protocol '{0}'.", protocol.ToUpper()));

					}

					isSuccessful = true;

				}
				catch (Exception oError) {

					// The unknown-protocol exception is thrown inside this same try, so the catch
					// recognises it by its message prefix and rethrows it unchanged. Errors from
					// UploadSFTP are rewrapped with a different prefix, so its configuration
					// errors go through the retry loop.
					if (oError.Message.StartsWith("Unknown upload protocol")) {
						throw; // Don't retry in this case
					}

					numberRetries++;
					lastError = oError.Message + ((oError.InnerException == null) ? "" : Environment.NewLine + oError.InnerException.Message);

					// Example with intervals [1,5]. The first failure waits 1 s and the second
					// waits 5 s. The third failure makes the count 3, which is more than 2, so
					// there is no wait and the loop ends with "Upload failed after 3 tries."
					if (numberRetries <= uploadRetryIntervals.Length) {
						System.Threading.Thread.Sleep((int)(uploadRetryIntervals[numberRetries - 1] * 1000));
					}

				}

			} while (!isSuccessful && (numberRetries <= uploadRetryIntervals.Length));

			// When the loop exits without success, lastError holds only the message and inner
			// message of the final attempt.
			if (!isSuccessful) {
				throw new Exception(string.Format("Upload failed after {0} {1}.", numberRetries, ((numberRetries == 1) ? "try" : "tries"))
					+ ((String.IsNullOrEmpty(lastError)) ? "" : Environment.NewLine + lastError));
			}

		}

		private static void UploadHTTP(string url, string userName, string password, string localFile) {

			// ServicePointManager is process-wide, so this also sets TLS 1.2 for every other
			// connection the process makes afterwards.
			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

			WebClient wc = new WebClient();

			try {

				// Credentials are attached only when a user name is given, and the password is
				// ignored otherwise.
				if (!string.IsNullOrEmpty(userName)) {
					wc.Credentials = new NetworkCredential(userName, password);
				}

				// WebClient.UploadFile sends the file as a multipart form POST. Any response body
				// is discarded.
				wc.UploadFile(url, "POST", localFile);

			}
			catch (System.Net.WebException ex) {

				if (ex.Response != null) {

					// The as-cast yields null when the response is not HTTP.
					HttpWebResponse lastResponse = ex.Response as HttpWebResponse;

					// The following are still available
					throw new Exception(string.Format("Error uploading to {0}. {1} Response {2}: {3}", url, ex.Message, (int)lastResponse.StatusCode, lastResponse.StatusDescription));

				}
				else {
					// When no response arrived, for example on a connection or TLS failure, the
					// inner exception message is appended.
					throw new Exception(string.Format("Error uploading to {0}.\n{1}{2}", url, ex.Message, ((ex.InnerException == null) ? "" : "\n" + ex.InnerException.Message)));
				}

			}
			finally {
				// Runs on success and on failure, so the client is always disposed after one
				// attempt.
				wc.Dispose();
			}

		}

		private void UploadFTP(string serverAddress, int serverPort, string userName, string password, string localFile, string remoteFile) {

			// A port of 0 means the default FTP port 21.
			if (serverPort == 0) serverPort = 21;
			EnterpriseDT.Net.Ftp.FTPConnection oFTP = new EnterpriseDT.Net.Ftp.FTPConnection();

			oFTP.Protocol = EnterpriseDT.Net.Ftp.FileTransferProtocol.FTP;
			oFTP.ServerAddress = serverAddress;
			oFTP.ServerPort = serverPort;

			oFTP.UserName = userName;
			oFTP.Password = password;
			try {
				oFTP.Connect();

				oFTP.UploadFile(localFile, remoteFile);
			}
			finally {
				// Runs even when Connect throws, so each attempt releases its connection before
				// the retry loop tries again.
				oFTP.Close(true);
			}

		}

		private void UploadSFTP(string serverAddress, int serverPort, string userName, string password, string localFile, string remoteFile,
			string serverValidationType, string knownHosts, string authenticationType, string privateKeyFile, string privateKeyPassword, string permissions, string hostKeyAlgorithms) {

			// Updated before each step so the catch below can name the last step reached.
			string hint = "";

			try {

				hint = "begin";

				// A port of 0 means the default SSH port 22.
				if (serverPort == 0) serverPort = 22;

				hint = "Instantiate SecureFTPConnection";

				EnterpriseDT.Net.Ftp.SecureFTPConnection oSFTP = new EnterpriseDT.Net.Ftp.SecureFTPConnection();

				hint = "Set the license";
				oSFTP.LicenseOwner = this.LicenseOwner;
				oSFTP.LicenseKey = this.LicenseKey;

				hint = "Host Key Algorithms";

				// The null-conditional keeps a null argument as null so it matches case null. RSA
				// and DSA set a preferred algorithm and then jump to the shared AUTOMATIC setup.
				// Any other value throws.
				switch (hostKeyAlgorithms?.ToUpper()) {
					case "RSA":
						oSFTP.PreferredHostKeyAlgorithms = EnterpriseDT.Net.Ssh.SSHPublicKeyAlgorithm.RSA;
						goto case "AUTOMATIC"; // C# fallthrough
					case "DSA":
						oSFTP.PreferredHostKeyAlgorithms = EnterpriseDT.Net.Ssh.SSHPublicKeyAlgorithm.DSA;
						goto case "AUTOMATIC"; // C# fallthrough
					case null:
					case "":
					case "AUTOMATIC":

						hint = "Select SFTP";

						oSFTP.Protocol = EnterpriseDT.Net.Ftp.FileTransferProtocol.SFTP;

						if (!string.IsNullOrEmpty(knownHosts)) {

							hint = "Has known hosts";

							// knownHosts holds entries separated by '*', each in the form
							// host|publicKeyFile. For example, "hostA|a.pub*hostB|" adds hostA
							// with a.pub and hostB with no key file. Entries without exactly one
							// '|' are skipped silently.
							foreach (string knownHost in knownHosts.Split(new char[] { '*' })) {

								hint = string.Format("Known host is {0}", knownHost);

								string[] parts = knownHost.Split('|');

								if (parts.Length == 2) {

									hint = "Has public key file";

									string host = parts[0];
									string publicKeyFile = parts[1];

									hint = string.Format("Known host is {0} and public key file is {1}.", host, publicKeyFile);

									// An empty key file name passes this check, and the host is
									// still added.
									if (!string.IsNullOrEmpty(publicKeyFile) && !System.IO.File.Exists(publicKeyFile))
										throw new Exception(string.Format("Error in SFTP upload. The host public key file '{0}' was not found.", publicKeyFile));

									hint = "Add known host";

									oSFTP.KnownHosts.AddKnownHost(host, publicKeyFile);

								}

							}

						}

						break;

					default:
						throw new Exception(string.Format("Unknown host key algorithms '{0}' in UploadSFTP.", hostKeyAlgorithms));
				}

				hint = "Server validation";

				// ToLower makes matching case-insensitive. An empty string turns server validation
				// off, the same as "none".
				switch (serverValidationType.ToLower()) {
					case "automatic":
						oSFTP.ServerValidation = EnterpriseDT.Net.Ftp.SecureFTPServerValidationType.AutomaticNoNameCheck;
						break;

					case "":
					case "none":
						oSFTP.ServerValidation = EnterpriseDT.Net.Ftp.SecureFTPServerValidationType.None;
						break;

					default:
						throw new Exception(string.Format("Unknown server validation type '{0}' in UploadSFTP.", serverValidationType));
				}

				hint = "Authentication Type";

				// Matching is case-insensitive, and an empty string means password authentication.
				switch (authenticationType.ToLower()) {

					case "":
					case "password":
						oSFTP.AuthenticationMethod = EnterpriseDT.Net.Ssh.AuthenticationType.Password;
						break;

					case "publickey":
						oSFTP.AuthenticationMethod = EnterpriseDT.Net.Ssh.AuthenticationType.PublicKey;
						break;

					case "publickeyandpassword":
						oSFTP.AuthenticationMethod = EnterpriseDT.Net.Ssh.AuthenticationType.PublicKeyAndPassword;
						break;

					default:
						throw new Exception(string.Format("Unknown authentication type '{0}' in UploadSFTP.", authenticationType));

				}

				hint = "Setting server address and credentials";

				oSFTP.ServerAddress = serverAddress;
				oSFTP.ServerPort = serverPort;

				oSFTP.UserName = userName;
				oSFTP.Password = password;

				if (!string.IsNullOrEmpty(privateKeyFile)) {

					hint = "Has private key file";

					if (!System.IO.File.Exists(privateKeyFile)) {
						throw new Exception(string.Format("Error in SFTP upload. The client's private key file '{0}' was not found.", privateKeyFile));
					}

					oSFTP.ClientPrivateKeyFile = privateKeyFile;
				}

				hint = "Set private key password";

				if (!string.IsNullOrEmpty(privateKeyPassword)) {
					oSFTP.ClientPrivateKeyPassphrase = privateKeyPassword;
				}
				else {
					// The passphrase is always assigned, as an empty string when none is supplied.
					oSFTP.ClientPrivateKeyPassphrase = string.Empty;
				}

				hint = "Connect";

				oSFTP.Connect();

				// The inner try begins only after Connect succeeds, so Close runs only for an open
				// connection. A failed Connect leaves the object to the outer catch.
				try {

					hint = "Call UploadFile";

					oSFTP.UploadFile(localFile, remoteFile);

					if (!string.IsNullOrEmpty(permissions)) {

						hint = "Change permissions";

						// Permissions are applied to the remote path after the upload, and only
						// when a value is given.
						oSFTP.ChangeMode(permissions, remoteFile);
					}

					hint = "Close";

				}
				finally {
					oSFTP.Close(true);
				}

				hint = "Done";

			}
			catch (Exception ex) {

				// Every failure is rethrown as a plain Exception that carries the hint and up to
				// two message levels. The original exception type and stack are not kept.
				string mess = string.Format("Error in UploadSFTP function (hint: {0}). [Exception: {1}]", hint, ex.Message);

				if (ex.InnerException != null) {
					mess += string.Format(" [{0}]", ex.InnerException.Message);
				}

				throw new Exception(mess);

			}

		}

	}

}
