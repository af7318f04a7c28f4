/*
 * Installs a downloaded, signed ZIP into a launcher's folder from a separate process, and also
 * defines a custom-drawn progress bar control. CreateInstallSession checks the downloaded package
 * and stages a copy of it, plus a copy of the launcher executable, in a new session folder. TryRun
 * recognises the --apply-update and --apply-client-repair argument lists and hands them to Apply
 * or ApplyFullRepair. Both wait for the parent process to exit, check size, SHA-256 and signature,
 * and leave everything untouched if a client is running. They then extract into a temp folder
 * under entry, size and path limits, and copy the files in under a per-folder mutex, undoing them
 * file by file on failure. Any error is appended to a log, shown in a message box, and the
 * launcher is restarted in recovery mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO.Compression;
using System.Drawing.Drawing2D;
using System.Drawing;
using System.Windows.Forms;
namespace CallaVex
{
	/// <summary>
	/// Holds an update description; Sha256 and FilesSha256 take the same 64-hex-digit form that
	/// Apply checks and signs.
	/// </summary>
	internal sealed class UpdateManifest
	{
		public int SchemaVersion;

		public string Version;

		public string PackageUrl;

		public string PackageFile;

		public string Sha256;

		public long PackageSize;

		public string FilesSha256;

		public string Signature;

		public List<UpdateManifestFile> Files = new List<UpdateManifestFile>();
	}
	internal sealed class UpdateManifestFile
	{
		public string Path;

		public long Size;

		public string Sha256;
	}
	/// <summary>
	/// Progress bar drawn entirely in OnPaint, showing Value as a percentage from 0 to 100.
	/// </summary>
	internal sealed class JalvalorProgressBar : Control
	{
		private int progressValue;
		public JalvalorProgressBar()
		{
			// With UserPaint, AllPaintingInWmPaint and OptimizedDoubleBuffer, all drawing happens
			// in OnPaint through a back buffer. ResizeRedraw repaints on resize, which is needed
			// because the fill width depends on Width.
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			BackColor = Color.FromArgb(10, 2, 3);
		}
		public int Value
		{
			get
			{
				return progressValue;
			}
			set
			{
				// Out-of-range values are clamped, so 150 becomes 100 and -5 becomes 0. An
				// unchanged value returns before Invalidate, so it triggers no repaint.
				int clamped = value;
				if (clamped < 0)
				{
					clamped = 0;
				}
				if (clamped > 100)
				{
					clamped = 100;
				}
				if (progressValue == clamped)
				{
					return;
				}
				progressValue = clamped;
				Invalidate();
			}
		}
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics graphics = e.Graphics;
			graphics.SmoothingMode = SmoothingMode.AntiAlias;
			// Width - 1 and Height - 1 keep the one-pixel border drawn by DrawRectangle inside the
			// control.
			Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);
			using (SolidBrush solidBrush = new SolidBrush(Color.FromArgb(210, 10, 3, 4)))
			{
				using (Pen pen = new Pen(Color.FromArgb(150, 205, 8, 22)))
				{
					graphics.FillRectangle(solidBrush, bounds);
					graphics.DrawRectangle(pen, bounds);
				}
			}
			if (progressValue <= 0)
			{
				return;
			}
			// The fill leaves a 2-pixel margin on each side. For example, Width 204 at Value 50
			// gives (200 * 50) / 100 = 100 pixels. The multiplication comes before the division so
			// integer precision is not lost, and the minimum of 2 keeps a value of 1 visible.
			int fillWidth = Math.Max(2, (Width - 4) * progressValue / 100);
			Rectangle fillArea = new Rectangle(2, 2, fillWidth, Math.Max(1, Height - 4));
			// The angle of 0 makes the gradient run left to right across the filled part only.
			using (LinearGradientBrush linearGradientBrush = new LinearGradientBrush(fillArea, Color.FromArgb(255, 210, 8, 22), Color.FromArgb(255, 255, 130, 38), 0f))
			{
				graphics.FillRectangle(linearGradientBrush, fillArea);
			}
		}
	}
	internal static class UpdateApplier
	{
		/// <summary>
		/// Apply rejects any other schema number, and the number is part of the signed payload.
		/// </summary>
		internal const int UpdateSchemaVersion = 2;

		/// <summary>
		/// This is 8 GiB (8 × 1024³). It caps the summed declared uncompressed sizes, and in repair
		/// mode it also caps both sizes passed on the command line.
		/// </summary>
		private const long MaxExpandedBytes = 8589934592L;

		private const int MaxArchiveEntries = 100000;

		/// <summary>
		/// Returns the new session folder under updateRoot\sessions. All argument checks run before
		/// anything is copied. The copy is hashed again afterwards, so a package that changed after
		/// the size check is rejected. If a step fails after the folder exists, the folder is
		/// deleted and the exception is rethrown.
		/// </summary>
		internal static string CreateInstallSession(string packagePath, string launcherPath, string updateRoot, long expectedSize, string expectedHash)
		{
			packagePath = Path.GetFullPath(packagePath);
			launcherPath = Path.GetFullPath(launcherPath);
			updateRoot = Path.GetFullPath(updateRoot);
			if (!IsPathInside(packagePath, updateRoot) || FullClientSecurity.HasReparsePoint(updateRoot, packagePath) || !string.Equals(Path.GetExtension(packagePath), ".zip", StringComparison.OrdinalIgnoreCase) || expectedSize <= 0L || !Regex.IsMatch(expectedHash ?? "", "^[a-fA-F0-9]{64}$"))
			{
				throw new InvalidDataException(LauncherText.Get("Pacote de atualização inválido para instalação."));
			}
			if (!File.Exists(packagePath))
			{
				throw new FileNotFoundException(LauncherText.Get("O pacote baixado não está mais disponível. Abra o launcher para baixar novamente."), packagePath);
			}
			if (new FileInfo(packagePath).Length != expectedSize)
			{
				throw new InvalidDataException(LauncherText.Get("O tamanho do pacote baixado mudou antes da instalação."));
			}
			string sessionsRoot = Path.Combine(updateRoot, "sessions");
			string sessionDir = Path.Combine(sessionsRoot, Guid.NewGuid().ToString("N"));
			if (FullClientSecurity.HasReparsePoint(updateRoot, sessionDir))
			{
				throw new UnauthorizedAccessException(LauncherText.Get("Pasta de atualização redirecionada não autorizada."));
			}
			Directory.CreateDirectory(sessionDir);
			try
			{
				string packageCopy = Path.Combine(sessionDir, Path.GetFileName(packagePath));
				// The folder is new and named by a fresh GUID, so no overwrite is needed. The size
				// and hash checks below run on this copy, not on the original download.
				File.Copy(packagePath, packageCopy, false);
				if (new FileInfo(packageCopy).Length != expectedSize || !string.Equals(ComputeFileSha256(packageCopy), expectedHash, StringComparison.OrdinalIgnoreCase))
				{
					throw new CryptographicException(LauncherText.Get("O pacote mudou antes de iniciar a instalação."));
				}
				// DiscardUnstartedSession deletes files with exactly this runner name.
				File.Copy(launcherPath, Path.Combine(sessionDir, "jalvalor-update-runner.exe"), false);
				return sessionDir;
			}
			catch
			{
				// Errors during cleanup are swallowed so that the original exception is the one
				// that propagates.
				try { Directory.Delete(sessionDir, true); } catch { }
				throw;
			}
		}

		internal static void DiscardUnstartedSession(string sessionDir)
		{
			string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALVALOR", "updates", "sessions");
			DiscardUnstartedSession(sessionDir, root);
		}

		/// <summary>
		/// Acts only when the folder's parent is exactly root, its name is 32 lowercase hex
		/// characters (the Guid "N" form), and no reparse point lies on the path. Only the runner
		/// executable and .zip files are deleted. The non-recursive Directory.Delete then throws if
		/// anything else remains, and the catch ignores that, so the folder stays. A reparse point
		/// on any file stops the whole operation.
		/// </summary>
		private static void DiscardUnstartedSession(string sessionDir, string root)
		{
			try
			{
				root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				string fullPath = Path.GetFullPath(sessionDir);
				if (!string.Equals(Path.GetDirectoryName(fullPath), root, StringComparison.OrdinalIgnoreCase) ||
					!Regex.IsMatch(Path.GetFileName(fullPath), "^[a-f0-9]{32}$") ||
					FullClientSecurity.HasReparsePoint(root, fullPath))
				{
					return;
				}
				foreach (string path in Directory.GetFiles(fullPath))
				{
					if (FullClientSecurity.HasReparsePoint(fullPath, path))
					{
						return;
					}
					string name = Path.GetFileName(path);
					if (string.Equals(name, "jalvalor-update-runner.exe", StringComparison.Ordinal) ||
						string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
					{
						File.Delete(path);
					}
				}
				Directory.Delete(fullPath, false);
			}
			catch { }
		}

		/// <summary>
		/// Returns true once an update or repair has run, and false when the arguments match
		/// neither mode. The update mode needs the flag plus 10 values, and repair needs the flag
		/// plus 13, in the order of the parameter lists. Extra arguments are ignored.
		/// </summary>
		public static bool TryRun(string[] args)
		{
			if (args != null && args.Length >= 11 && string.Equals(args[0], "--apply-update", StringComparison.OrdinalIgnoreCase))
			{
				Apply(args[1], args[2], args[3], args[4], args[5], args[6], args[7], args[8], args[9], args[10]);
				return true;
			}
			if (args != null && args.Length >= 14 && string.Equals(args[0], "--apply-client-repair", StringComparison.OrdinalIgnoreCase))
			{
				ApplyFullRepair(args[1], args[2], args[3], args[4], args[5], args[6], args[7], args[8], args[9], args[10], args[11], args[12], args[13]);
				return true;
			}
			return false;
		}

		/// <summary>
		/// pathsValidated and parentExited control recovery in the catch block. The launcher is
		/// restarted only after its path passed the check and the old process has exited.
		/// </summary>
		private static void Apply(string packagePath, string targetDir, string parentPidText, string launcherPath, string schemaVersionText, string version, string expectedHash, string expectedSizeText, string filesSha256, string signatureText)
		{
			string extractDir = null;
			bool pathsValidated = false;
			bool parentExited = false;
			try
			{
				packagePath = Path.GetFullPath(packagePath);
				// The trailing separator is trimmed so that it compares equal to
				// GetDirectoryName(launcherPath); for example, "C:\Game\" becomes "C:\Game".
				targetDir = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				launcherPath = Path.GetFullPath(launcherPath);
				string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALVALOR", "updates");
				if (!IsPathInside(packagePath, root) || !string.Equals(Path.GetDirectoryName(launcherPath), targetDir, StringComparison.OrdinalIgnoreCase))
				{
					throw new UnauthorizedAccessException(LauncherText.Get("Caminho de atualização não autorizado."));
				}
				pathsValidated = true;
				// All verification below runs after this wait, so the package is hashed right
				// before extraction rather than when the runner started.
				WaitForParent(parentPidText);
				parentExited = true;
				int schemaVersion;
				long expectedSize;
				// NumberStyles.None rejects signs, spaces and separators, so "-5" or " 12" fail to
				// parse. The || chain stops at the first failure, so the file hash and signature
				// check run only after the cheaper checks pass. The signature covers the schema,
				// version, package hash, package size and files hash.
				if (!int.TryParse(schemaVersionText, NumberStyles.None, CultureInfo.InvariantCulture, out schemaVersion) ||
					schemaVersion != UpdateSchemaVersion ||
					!long.TryParse(expectedSizeText, NumberStyles.None, CultureInfo.InvariantCulture, out expectedSize) ||
					expectedSize <= 0L ||
					new FileInfo(packagePath).Length != expectedSize ||
					!Regex.IsMatch(expectedHash ?? "", "^[a-fA-F0-9]{64}$") ||
					!Regex.IsMatch(filesSha256 ?? "", "^[a-fA-F0-9]{64}$") ||
					!string.Equals(ComputeFileSha256(packagePath), expectedHash, StringComparison.OrdinalIgnoreCase) ||
					!VerifyUpdateSignature(targetDir, schemaVersion, version, expectedHash, expectedSize, filesSha256, signatureText))
				{
					throw new CryptographicException(LauncherText.Get("Pacote de atualização não autenticado."));
				}
				// If a client from this folder is running, nothing is changed. The launcher is
				// started normally and the package is left in place.
				if (JalvalorClientProcessGuard.IsAnyClientRunning(targetDir))
				{
					StartLauncher(launcherPath, targetDir, false);
					return;
				}
				// A fresh GUID-named temp folder is used, and the finally block deletes it whether
				// the update succeeds or fails.
				extractDir = Path.Combine(Path.GetTempPath(), "JALVALOR_Update_" + Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(extractDir);
				ExtractArchiveSafely(packagePath, extractDir);
				ApplyDirectoryWithRollback(extractDir, targetDir, root);
				// Failing to delete the package is ignored, because the files are already in place
				// by this point.
				try
				{
					File.Delete(packagePath);
				}
				catch
				{
				}
				StartLauncher(launcherPath, targetDir, false);
			}
			catch (Exception exception)
			{
				WriteUpdateError(exception);
				MessageBox.Show(LauncherText.Get("Não foi possível aplicar a atualização do JALVALOR."), "JALVALOR", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				if (pathsValidated)
				{
					if (parentExited)
					{
						try
						{
							StartLauncher(launcherPath, targetDir, true);
						}
						catch (Exception recoveryException)
						{
							// Both the update error and the relaunch error are kept together in
							// one log entry.
							WriteUpdateError(new AggregateException(LauncherText.Get("Falha ao reabrir o launcher após o erro de atualização."), new Exception[] { exception, recoveryException }));
						}
					}
				}
			}
			finally
			{
				try
				{
					if (!string.IsNullOrEmpty(extractDir) && Directory.Exists(extractDir))
					{
						Directory.Delete(extractDir, true);
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Follows the same flow as Apply, but for a full client. The catalog values arrive as
		/// arguments and are assembled into a FullClientManifest, whose signature payload is
		/// verified. The total number of extracted bytes must also equal expandedSize.
		/// </summary>
		private static void ApplyFullRepair(string packagePath, string targetDir, string parentPidText, string launcherPath, string schemaVersionText, string version, string packageFile, string packageUrl, string expectedHash, string expectedSizeText, string expandedSizeText, string filesSha256, string signatureText)
		{
			string extractDir = null;
			bool pathsValidated = false;
			bool parentExited = false;
			try
			{
				packagePath = Path.GetFullPath(packagePath);
				targetDir = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				launcherPath = Path.GetFullPath(launcherPath);
				string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALVALOR", "updates");
				if (!IsPathInside(packagePath, root) || !string.Equals(Path.GetDirectoryName(launcherPath), targetDir, StringComparison.OrdinalIgnoreCase))
				{
					throw new UnauthorizedAccessException(LauncherText.Get("Caminho de reparo não autorizado."));
				}
				pathsValidated = true;
				WaitForParent(parentPidText);
				parentExited = true;
				int schemaVersion;
				long expectedSize;
				long expandedSize;
				FullClientManifest manifest = new FullClientManifest();
				// Both sizes must be in the range 1 to MaxExpandedBytes, and both hashes must be
				// 64 hex digits.
				if (!int.TryParse(schemaVersionText, NumberStyles.None, CultureInfo.InvariantCulture, out schemaVersion) ||
					schemaVersion != FullClientSecurity.SchemaVersion ||
					!long.TryParse(expectedSizeText, NumberStyles.None, CultureInfo.InvariantCulture, out expectedSize) ||
					!long.TryParse(expandedSizeText, NumberStyles.None, CultureInfo.InvariantCulture, out expandedSize) ||
					expectedSize <= 0L || expectedSize > MaxExpandedBytes ||
					expandedSize <= 0L || expandedSize > MaxExpandedBytes ||
					!Regex.IsMatch(expectedHash ?? "", "^[a-fA-F0-9]{64}$") ||
					!Regex.IsMatch(filesSha256 ?? "", "^[a-fA-F0-9]{64}$"))
				{
					throw new CryptographicException(LauncherText.Get("Parâmetros do reparo completo são inválidos."));
				}
				// packageFile must be a bare file name that matches both the last segment of the
				// URL path and the local package name. For example, a URL ending in /client.zip
				// requires packageFile and packagePath to end in client.zip.
				Uri packageUri = FullClientSecurity.ValidateDownloadUri(packageUrl);
				if (string.IsNullOrEmpty(packageFile) || Path.GetFileName(packageFile) != packageFile ||
					!string.Equals(Path.GetFileName(packageUri.LocalPath), packageFile, StringComparison.Ordinal) ||
					!string.Equals(Path.GetFileName(packagePath), packageFile, StringComparison.Ordinal) ||
					!File.Exists(packagePath) || new FileInfo(packagePath).Length != expectedSize)
				{
					throw new CryptographicException(LauncherText.Get("Pacote completo não corresponde ao catálogo."));
				}
				// The manifest is filled only from the arguments checked above. The signature
				// check below is made against the payload built from it.
				manifest.SchemaVersion = schemaVersion;
				manifest.Version = version;
				manifest.PackageFile = packageFile;
				manifest.PackageUrl = packageUrl;
				manifest.Sha256 = expectedHash;
				manifest.PackageSize = expectedSize;
				manifest.ExpandedSize = expandedSize;
				manifest.FilesSha256 = filesSha256;
				if (!string.Equals(ComputeFileSha256(packagePath), expectedHash, StringComparison.OrdinalIgnoreCase) ||
					!TrustedUpdateKey.Verify(FullClientSecurity.BuildFullClientSignaturePayload(manifest), signatureText))
				{
					throw new CryptographicException(LauncherText.Get("Pacote completo não autenticado."));
				}
				if (JalvalorClientProcessGuard.IsAnyClientRunning(targetDir))
				{
					StartLauncher(launcherPath, targetDir, false);
					return;
				}
				extractDir = Path.Combine(Path.GetTempPath(), "JALVALOR_FullRepair_" + Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(extractDir);
				// The returned total is the sum of the declared entry lengths, and each one has
				// been confirmed equal to the bytes actually written.
				long extracted = ExtractArchiveSafely(packagePath, extractDir);
				if (extracted != expandedSize)
				{
					throw new InvalidDataException(LauncherText.Get("O tamanho expandido do cliente completo diverge do catálogo."));
				}
				ApplyDirectoryWithRollback(extractDir, targetDir, root);
				try { File.Delete(packagePath); } catch { }
				StartLauncher(launcherPath, targetDir, false);
			}
			catch (Exception exception)
			{
				WriteUpdateError(exception);
				MessageBox.Show(LauncherText.Get("Não foi possível reparar a instalação do JALVALOR."), "JALVALOR", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				if (pathsValidated && parentExited)
				{
					try { StartLauncher(launcherPath, targetDir, true); }
					catch (Exception recoveryException)
					{
						WriteUpdateError(new AggregateException(LauncherText.Get("Falha ao reabrir o launcher depois do reparo."), new Exception[] { exception, recoveryException }));
					}
				}
			}
			finally
			{
				try { if (!string.IsNullOrEmpty(extractDir) && Directory.Exists(extractDir)) Directory.Delete(extractDir, true); } catch { }
			}
		}

		/// <summary>
		/// An empty launcherPath falls back to launcher.exe in targetDir. UseShellExecute set to
		/// false starts the executable directly. Recovery mode adds the --update-recovery argument.
		/// </summary>
		private static void StartLauncher(string launcherPath, string targetDir, bool updateRecoveryMode = false)
		{
			if (string.IsNullOrEmpty(launcherPath)) launcherPath = Path.Combine(targetDir, "launcher.exe");
			Process.Start(new ProcessStartInfo
			{
				FileName = launcherPath,
				WorkingDirectory = targetDir,
				UseShellExecute = false,
				Arguments = updateRecoveryMode ? "--update-recovery" : ""
			});
		}

		private static bool IsPathInside(string path, string root)
		{
			string fullPath = Path.GetFullPath(path);
			string rootWithSeparator = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Returns 64 lowercase hex characters; callers compare the result ignoring case.
		/// </summary>
		private static string ComputeFileSha256(string filePath)
		{
			using (SHA256 sha = new SHA256Cng())
			{
				using (FileStream fileStream = File.OpenRead(filePath))
				{
					byte[] hash = sha.ComputeHash(fileStream);
					StringBuilder stringBuilder = new StringBuilder(hash.Length * 2);
					for (int i = 0; i < hash.Length; i++)
					{
						stringBuilder.Append(hash[i].ToString("x2"));
					}
					return stringBuilder.ToString();
				}
			}
		}

		/// <summary>
		/// The result is decided by TrustedUpdateKey.Verify over the payload string built below.
		/// </summary>
		internal static bool VerifyUpdateSignature(string targetDir, int schemaVersion, string version, string sha256, long packageSize, string filesSha256, string signatureText)
		{
			return TrustedUpdateKey.Verify(BuildUpdateSignaturePayload(schemaVersion, version, sha256, packageSize, filesSha256), signatureText);
		}

		/// <summary>
		/// Joins a fixed header and five fields with "\n". The version is trimmed, hashes are
		/// lowercased, numbers use the invariant culture, and null becomes empty. For example,
		/// schema 2 with version " 1.4 " yields "JALVALOR-UPDATE\n2\n1.4\n…". This string must
		/// match what was signed exactly.
		/// </summary>
		internal static string BuildUpdateSignaturePayload(int schemaVersion, string version, string sha256, long packageSize, string filesSha256)
		{
			return "JALVALOR-UPDATE\n" + schemaVersion.ToString(CultureInfo.InvariantCulture) + "\n" + (version ?? "").Trim() + "\n" + (sha256 ?? "").ToLowerInvariant() + "\n" + packageSize.ToString(CultureInfo.InvariantCulture) + "\n" + (filesSha256 ?? "").ToLowerInvariant();
		}

		/// <summary>
		/// Extracts every entry of the ZIP under extractDir and returns the sum of their declared
		/// lengths. It throws on too many entries, too large a total, paths that leave the folder,
		/// duplicate files, or entries whose data does not match their declared size.
		/// </summary>
		private static long ExtractArchiveSafely(string packagePath, string extractDir)
		{
			string extractRoot = Path.GetFullPath(extractDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			long total = 0L;
			int count = 0;
			using (ZipArchive zipArchive = ZipFile.OpenRead(packagePath))
			{
				foreach (ZipArchiveEntry entry in zipArchive.Entries)
				{
					// A colon is rejected because it could name a drive or an NTFS alternate data
					// stream.
					if (++count > MaxArchiveEntries || entry.FullName.IndexOf(':') >= 0)
					{
						throw new InvalidDataException(LauncherText.Get("Arquivo ZIP inválido."));
					}
					// The total is checked before anything is written. A negative total catches
					// long overflow.
					total += entry.Length;
					if (total < 0 || total > MaxExpandedBytes)
					{
						throw new InvalidDataException(LauncherText.Get("O pacote de atualização descompactado excede o limite."));
					}
					// GetFullPath resolves "..", so an entry like "../x.dll" lands outside
					// extractRoot and fails the prefix test below.
					string destinationFileName = Path.GetFullPath(Path.Combine(extractRoot, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
					if (!destinationFileName.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
					{
						throw new InvalidDataException("Caminho inseguro no ZIP.");
					}
					// An empty Name means the entry path ends in "/", which makes it a directory
					// entry.
					if (string.IsNullOrEmpty(entry.Name))
					{
						Directory.CreateDirectory(destinationFileName);
					}
					else
					{
						Directory.CreateDirectory(Path.GetDirectoryName(destinationFileName));
						using (Stream stream = entry.Open())
						{
							// CreateNew throws if the file already exists, so a name that appears
							// twice in the archive fails instead of overwriting.
							using (FileStream fileStream = new FileStream(destinationFileName, FileMode.CreateNew, FileAccess.Write, FileShare.None))
							{
								byte[] buffer = new byte[65536];
								long written = 0L;
								int read;
								while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
								{
									written += read;
									// Reading stops once the stream yields more than the declared
									// length. This keeps real output within the sizes already
									// counted against MaxExpandedBytes.
									if (written > entry.Length)
									{
										throw new InvalidDataException("Entrada ZIP excedeu o tamanho declarado.");
									}
									fileStream.Write(buffer, 0, read);
								}
								if (written != entry.Length) throw new InvalidDataException("Entrada ZIP incompleta.");
							}
						}
					}
				}
			}
			return total;
		}

		/// <summary>
		/// Throws on a process id that does not parse or is not positive. Otherwise it waits up to
		/// about 60 seconds for that process to exit. An ArgumentException from GetProcessById
		/// means no process has that id, which is treated as already exited.
		/// </summary>
		private static void WaitForParent(string parentPidText)
		{
			int parentPid;
			if (!int.TryParse(parentPidText, out parentPid) || parentPid <= 0)
			{
				throw new InvalidDataException(LauncherText.Get("Processo de origem da atualização inválido."));
			}
			try
			{
				using (Process process = Process.GetProcessById(parentPid))
				{
					// Mono returns from WaitForExit at once for a process it did not start, so the
					// wait is repeated until the 60 seconds have passed.
					Stopwatch waited = Stopwatch.StartNew();
					// Each pass waits up to 1 second and then sleeps 200 ms. The elapsed-time
					// check makes the overall limit about 60 seconds.
					while (!process.WaitForExit(1000))
					{
						if (waited.ElapsedMilliseconds >= 60000)
						{
							throw new TimeoutException(LauncherText.Get("O launcher não foi encerrado a tempo de aplicar a atualização."));
						}
						Thread.Sleep(200);
					}
				}
			}
			catch (ArgumentException)
			{
			}
		}

		/// <summary>
		/// The mutex is held for the whole copy and released in finally. The using block then
		/// disposes it.
		/// </summary>
		private static void ApplyDirectoryWithRollback(string sourceDir, string targetDir, string updateRoot)
		{
			using (Mutex mutex = AcquireInstallMutex(targetDir))
			{
				try
				{
					ApplyDirectoryWithRollbackCore(sourceDir, targetDir, updateRoot);
				}
				finally
				{
					mutex.ReleaseMutex();
				}
			}
		}

		/// <summary>
		/// The name comes from the uppercased full path with no trailing separator, so "c:\Game\"
		/// and "C:\GAME" share one mutex. Its SHA-256 hex form gives a fixed-length name with no
		/// backslashes. Local\ limits the mutex to the current session. The wait lasts up to 60
		/// seconds.
		/// </summary>
		private static Mutex AcquireInstallMutex(string targetDir)
		{
			string value = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
			string hash;
			using (SHA256 sha = new SHA256Cng())
			{
				byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
				hash = BitConverter.ToString(digest).Replace("-", "");
			}
			Mutex mutex = new Mutex(false, @"Local\JALVALOR_Install_" + hash);
			try
			{
				bool acquired;
				try
				{
					acquired = mutex.WaitOne(60000);
				}
				catch (AbandonedMutexException)
				{
					// Another install crashed while holding the mutex, but we now hold it.
					acquired = true;
				}
				if (!acquired)
				{
					throw new TimeoutException("Outra atualização ainda está sendo aplicada nesta instalação. Tente novamente após ela terminar.");
				}
				return mutex;
			}
			catch
			{
				// On failure the mutex is disposed here; on success the caller owns it and must
				// release it.
				mutex.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Copies every file from sourceDir into targetDir, keeping a backup of each overwritten
		/// file in a new rollback folder under updateRoot. Files are sorted so that launcher.exe
		/// comes last. On any exception, the applied files are undone in reverse order and the
		/// exception is rethrown. The rollback folder is deleted unless some restore failed.
		/// </summary>
		private static void ApplyDirectoryWithRollbackCore(string sourceDir, string targetDir, string updateRoot)
		{
			string sourceRoot = Path.GetFullPath(sourceDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string targetRoot = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string rollbackRoot = Path.Combine(updateRoot, "rollback-" + Guid.NewGuid().ToString("N"));
			string fullRollbackRoot = Path.GetFullPath(rollbackRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			if (FullClientSecurity.HasReparsePoint(fullRollbackRoot, rollbackRoot)) throw new UnauthorizedAccessException("Pasta de recuperação redirecionada não autorizada.");
			Directory.CreateDirectory(fullRollbackRoot);
			bool rollbackRetained = false;
			List<string> files = new List<string>(Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories));
			files.Sort(delegate(string left, string right) {
				string leftRelative = Path.GetFullPath(left).Substring(sourceRoot.Length).Replace('\\', '/');
				string rightRelative = Path.GetFullPath(right).Substring(sourceRoot.Length).Replace('\\', '/');
				bool leftLauncher = string.Equals(leftRelative, "launcher.exe", StringComparison.OrdinalIgnoreCase);
				bool rightLauncher = string.Equals(rightRelative, "launcher.exe", StringComparison.OrdinalIgnoreCase);
				// Only the top-level launcher.exe is moved to the end, since the relative path is
				// compared whole; sub\launcher.exe sorts normally.
				if (leftLauncher != rightLauncher) return leftLauncher ? 1 : -1;
				return string.Compare(leftRelative, rightRelative, StringComparison.OrdinalIgnoreCase);
			});
			var applied = new List<AppliedFile>();
			try
			{
				foreach (string sourceFile in files)
				{
					string fullSource = Path.GetFullPath(sourceFile);
					if (!fullSource.StartsWith(sourceRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Caminho de atualização inválido.");
					string relativePath = fullSource.Substring(sourceRoot.Length);
					string target = Path.GetFullPath(Path.Combine(targetRoot, relativePath));
					string backup = Path.GetFullPath(Path.Combine(fullRollbackRoot, relativePath));
					if (!target.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase) || !backup.StartsWith(fullRollbackRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Destino de atualização inválido.");
					if (FullClientSecurity.HasReparsePoint(sourceRoot, fullSource) || FullClientSecurity.HasReparsePoint(targetRoot, target) || FullClientSecurity.HasReparsePoint(fullRollbackRoot, backup))
						throw new UnauthorizedAccessException("Caminho redirecionado não autorizado na atualização.");
					Directory.CreateDirectory(Path.GetDirectoryName(target));
					// The temp file sits next to the target, so File.Replace and File.Move stay
					// within the same folder.
					string temporary = target + ".jalvalor-new-" + Guid.NewGuid().ToString("N");
					bool existed = File.Exists(target);
					try
					{
						File.Copy(fullSource, temporary, false);
						if (existed)
						{
							Directory.CreateDirectory(Path.GetDirectoryName(backup));
							// The entry is recorded before the swap, so a failure inside Replace
							// or Move still gets undone from the backup.
							File.Copy(target, backup, false);
						}
						applied.Add(new AppliedFile { Target = target, Backup = backup, Existed = existed });
						// File.Replace is called with no backup path and ignores metadata errors;
						// a file that did not exist before is simply moved into place.
						if (existed) File.Replace(temporary, target, null, true);
						else File.Move(temporary, target);
					}
					finally
					{
						// The temp file is removed if the swap did not consume it.
						try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
					}
				}
			}
			catch
			{
				// Going in reverse order, files that existed are restored from their backup by
				// overwriting, and files that were new are deleted.
				for (int i = applied.Count - 1; i >= 0; i--)
				{
					try
					{
						AppliedFile file = applied[i];
						if (file.Existed && File.Exists(file.Backup)) File.Copy(file.Backup, file.Target, true);
						else if (!file.Existed && File.Exists(file.Target)) File.Delete(file.Target);
					}
					catch { rollbackRetained = true; }
				}
				throw;
			}
			finally
			{
				// The rollback folder is removed after success or after a complete restore, but
				// kept when rollbackRetained shows a restore failed.
				try { if (!rollbackRetained && Directory.Exists(rollbackRoot)) Directory.Delete(rollbackRoot, true); } catch { }
			}
		}


		/// <summary>
		/// Records one touched file with enough information to undo it.
		/// </summary>
		private sealed class AppliedFile
		{
			public string Target;
			public string Backup;
			public bool Existed;
		}

		/// <summary>
		/// Appends one line with a UTC timestamp in the "u" format and the full exception text to
		/// update-error.log. Any failure to log is ignored so that the caller's error handling
		/// carries on.
		/// </summary>
		private static void WriteUpdateError(Exception error)
		{
			try
			{
				string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALVALOR", "updates");
				Directory.CreateDirectory(root);
				string path = Path.Combine(root, "update-error.log");
				File.AppendAllText(path, DateTime.UtcNow.ToString("u") + " " + (error == null ? "Erro desconhecido." : error.ToString()) + Environment.NewLine, Encoding.UTF8);
			}
			catch
			{
			}
		}
	}
}
