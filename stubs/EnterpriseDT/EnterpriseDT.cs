// Stand-in for the EnterpriseDT FTP/SFTP component, which no registry serves: only the members that
// UploadUtility calls. FTP hands on to FluentFTP, SFTP to SSH.NET. The licence properties are kept as given;
// this stand-in makes no key and checks none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FluentFTP;
using Renci.SshNet;
using EnterpriseDT.Net.Ssh;

namespace EnterpriseDT.Net.Ssh {
	public enum SSHPublicKeyAlgorithm { RSA = 1, DSA = 2 }

	public enum AuthenticationType { Password, PublicKey, PublicKeyAndPassword }
}

namespace EnterpriseDT.Net.Ftp {
	public enum FileTransferProtocol { FTP, SFTP }

	public enum SecureFTPServerValidationType { None, AutomaticNoNameCheck }

	public class KnownHostCollection {

		internal readonly List<KeyValuePair<string, byte[]>> Keys = new List<KeyValuePair<string, byte[]>>();

		// publicKeyFile is an OpenSSH .pub file: "type base64-key [comment]"
		public void AddKnownHost(string host, string publicKeyFile) {
			Keys.Add(new KeyValuePair<string, byte[]>(host, Convert.FromBase64String(File.ReadAllText(publicKeyFile).Split(' ')[1])));
		}

	}

	public class FTPConnection {

		private FtpClient ftp;

		public FileTransferProtocol Protocol { get; set; }
		public string ServerAddress { get; set; }
		public int ServerPort { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }

		public virtual void Connect() {
			ftp = new FtpClient(ServerAddress, UserName, Password, ServerPort);
			ftp.Connect();
		}

		public virtual void UploadFile(string localPath, string remotePath) {
			if (ftp.UploadFile(localPath, remotePath) != FtpStatus.Success) {
				throw new Exception(string.Format("Cannot upload '{0}' to '{1}'.", localPath, remotePath));
			}
		}

		/// <summary>
		/// The abrupt argument is ignored and the client is always disposed the same way, whereas
		/// EnterpriseDT's Close(true) drops the connection without the orderly logout that
		/// Close(false) performs.
		/// </summary>
		public virtual void Close(bool abrupt) {
			ftp.Dispose();
		}

	}

	public class SecureFTPConnection : FTPConnection {

		private SftpClient sftp;

		public string LicenseOwner { get; set; }
		public string LicenseKey { get; set; }
		public SSHPublicKeyAlgorithm PreferredHostKeyAlgorithms { get; set; }
		public KnownHostCollection KnownHosts { get; } = new KnownHostCollection();
		public SecureFTPServerValidationType ServerValidation { get; set; }
		public AuthenticationType AuthenticationMethod { get; set; }
		public string ClientPrivateKeyFile { get; set; }
		public string ClientPrivateKeyPassphrase { get; set; }

		public override void Connect() {
			List<AuthenticationMethod> methods = new List<AuthenticationMethod>();
			if (AuthenticationMethod != AuthenticationType.Password) {
				methods.Add(new PrivateKeyAuthenticationMethod(UserName, new PrivateKeyFile(ClientPrivateKeyFile, ClientPrivateKeyPassphrase)));
			}
			if (AuthenticationMethod != AuthenticationType.PublicKey) {
				methods.Add(new PasswordAuthenticationMethod(UserName, Password));
			}
			ConnectionInfo info = new ConnectionInfo(ServerAddress, ServerPort, UserName, methods.ToArray());
			if (PreferredHostKeyAlgorithms != 0) {
				int first = 0;
				foreach (string name in info.HostKeyAlgorithms.Keys.ToList()) {
					if (name.Contains(PreferredHostKeyAlgorithms == SSHPublicKeyAlgorithm.RSA ? "rsa" : "dss")) {
						info.HostKeyAlgorithms.SetPosition(name, first++);
					}
				}
			}
			sftp = new SftpClient(info);
			sftp.HostKeyReceived += (sender, e) => {
				e.CanTrust = ServerValidation == SecureFTPServerValidationType.None || KnownHosts.Keys.Any(k => k.Value.SequenceEqual(e.HostKey));
			};
			sftp.Connect();
		}

		public override void UploadFile(string localPath, string remotePath) {
			using (FileStream stream = File.OpenRead(localPath)) {
				sftp.UploadFile(stream, remotePath);
			}
		}

		// permissions are octal digits such as "640"
		public void ChangeMode(string permissions, string remotePath) {
			sftp.ChangePermissions(remotePath, short.Parse(permissions));
		}

		public override void Close(bool abrupt) {
			sftp.Dispose();
		}

	}
}
