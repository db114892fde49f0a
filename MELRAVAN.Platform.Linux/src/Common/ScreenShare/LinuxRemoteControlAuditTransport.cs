using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using log4net;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.ScreenShare;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare
{
	/// <summary>
	/// Linux implementation of <see cref="IRemoteControlAuditTransport"/>: writes
	/// each grant's remote-control audit log (open / line / close) on its own
	/// serial work queue, inside the per-user audit folder.
	///
	/// <see cref="Enqueue"/> serialises the queue and <c>_lock</c> guards the
	/// open-stream map.
	///
	/// <see cref="HandleOpen"/> takes only the leaf filename off the wire and
	/// confines the resolved path inside the audit folder, so a name carrying a
	/// path component can never escape it.
	/// </summary>
	internal sealed class LinuxRemoteControlAuditTransport : IRemoteControlAuditTransport
	{
		private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");
		private readonly object _lock = new object();

		/// <summary>
		/// Guards the serial work queue appended to by the synchronous entry
		/// points, so no caller ever blocks on disk I/O.
		/// </summary>
		private readonly object _chainLock = new object();

		private Task _chain = Task.CompletedTask;
		private readonly string _auditFolder;
		private readonly Dictionary<(string filename, string requestId), LinuxAuditFileStream> _open = new Dictionary<(string, string), LinuxAuditFileStream>();
		private bool _disposed;

		private const UnixFileMode OwnerOnlyDirectoryMode =
			UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

		private const UnixFileMode OwnerOnlyFileMode =
			UnixFileMode.UserRead | UnixFileMode.UserWrite;

		/// <summary>
		/// Production entry point: resolves the audit folder from
		/// <see cref="XdgPaths.AppLogPath"/> itself; the folder is derived,
		/// never passed in.
		/// </summary>
		public LinuxRemoteControlAuditTransport()
			: this(Path.Combine(XdgPaths.AppLogPath, AuditFolderName))
		{
		}

		/// <summary>
		/// Test/internal seam: points the transport at an explicit audit folder
		/// the test can clean up.
		/// </summary>
		internal LinuxRemoteControlAuditTransport(string auditFolder)
		{
			// A null folder becomes empty, which HandleOpen treats as unconfigured and discards
			// every open.
			_auditFolder = auditFolder ?? string.Empty;
		}

		/// <summary>
		/// Leaf name under <see cref="XdgPaths.AppLogPath"/> for remote-control audit
		/// logs.
		/// </summary>
		internal const string AuditFolderName = "remote-session";

		/// <summary>
		/// Bound on the <see cref="CreateNewWithDisambiguation"/> loop.
		/// </summary>
		private const int MaxDisambiguationAttempts = 16;

		/// <summary>
		/// Appends a work item to the serial chain and returns the chained
		/// task. Each delegate catches and logs its own failure, so one failed
		/// item never stops the ones queued behind it.
		/// </summary>
		private Task Enqueue(string op, Action work)
		{
			lock (_chainLock)
			{
				// ContinueWith on TaskScheduler.Default runs items one at a time in enqueue order,
				// so open, line and close for one file never overlap even though callers return at
				// once.
				_chain = _chain.ContinueWith(_ =>
				{
					try
					{
						work();
					}
					catch (Exception ex)
					{
						// Name the thrown type but keep the detail out of the
						// log in case a path with a user name in it ever
						// reaches an exception message.
						Log.Error("[REMOTE-SESSION-AUDIT] " + op + " failed (type="
							+ ex.GetType().Name + ")");
					}
				}, TaskScheduler.Default);
				// The returned task completes once this item and everything queued before it have
				// run; it never faults, because the delegate catches everything.
				return _chain;
			}
		}

		public Task SendOpen(RemoteControlAuditOpenData data)
		{
			return Enqueue("open", () => HandleOpen(data));
		}

		public Task SendLine(RemoteControlAuditLineData data)
		{
			return Enqueue("line", () => HandleLine(data));
		}

		public Task SendClose(RemoteControlAuditCloseData data)
		{
			return Enqueue("close", () => HandleClose(data));
		}

		private void HandleOpen(RemoteControlAuditOpenData data)
		{
			// _disposed is checked on the queue thread, so items still queued when Dispose runs
			// are dropped rather than writing to closed streams.
			if (data == null || _disposed)
				return;

			if (string.IsNullOrEmpty(_auditFolder))
			{
				Log.Warn("[REMOTE-SESSION-AUDIT] no audit folder configured; open discarded");
				return;
			}

			// Only the leaf name is used, and names carrying characters that
			// are invalid in a file name are rejected, so no raw
			// caller-supplied name ever becomes a path component.
			var leaf = Path.GetFileName(data.Filename ?? string.Empty);
			// Path.GetFileName already removes directory parts; this rejects what is left if it is
			// empty, as for a name ending in a separator, or holds a NUL or another invalid
			// character.
			if (string.IsNullOrEmpty(leaf) || leaf.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
			{
				Log.Warn("[REMOTE-SESSION-AUDIT] open with empty or invalid filename; discarded");
				return;
			}

			// The filename alone is not unique across grants, so the stream
			// is keyed by (filename, requestId).
			var key = (leaf, data.RequestId ?? string.Empty);

			try
			{
				EnsureAuditFolder();
			}
				catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				Log.Error("[REMOTE-SESSION-AUDIT] could not prepare the audit folder; open discarded (type="
					+ ex.GetType().Name + ")");
				return;
			}

			lock (_lock)
			{
				if (_open.ContainsKey(key))
				{
					Log.Warn("[REMOTE-SESSION-AUDIT] duplicate open for an already-open file; discarded");
					return;
				}

				// The file is created under _lock so two opens for the same key cannot both pass
				// the duplicate check; only the queue thread calls this, so the lock holds no
				// other caller.
				var stream = CreateNewWithDisambiguation(leaf);
				if (stream == null)
					return;

				try
				{
					// flushToDisk: true - the open line must always land on
					// disk.
					stream.AppendLine(data.JsonLine, flushToDisk: true);
				}
					catch (IOException ex)
				{
					// A stream whose open line never landed is not retained.
					Log.Error("[REMOTE-SESSION-AUDIT] open write failed (type="
						+ ex.GetType().Name + ")");
					DisposeQuietly(stream);
					return;
				}

				// The key keeps the requested leaf, not the suffixed name on disk, so later lines
				// and close still find it.
				_open[key] = stream;
			}
		}

		private void HandleLine(RemoteControlAuditLineData data)
		{
			if (data == null || _disposed)
				return;

			// Same key normalisation as HandleOpen.
			var leaf = Path.GetFileName(data.Filename ?? string.Empty);
			var key = (leaf, data.RequestId ?? string.Empty);
			lock (_lock)
			{
				if (!_open.TryGetValue(key, out var stream))
				{
					// A line whose open never succeeded is dropped.
					Log.Warn("[REMOTE-SESSION-AUDIT] line for an unknown file; discarded");
					return;
				}

				try
				{
					stream.AppendLine(data.JsonLine, data.ForceFlush);
				}
				catch (IOException ex)
				{
					Log.Error("[REMOTE-SESSION-AUDIT] line write failed (type="
						+ ex.GetType().Name + ")");
				}
			}
		}

		private void HandleClose(RemoteControlAuditCloseData data)
		{
			if (data == null || _disposed)
				return;

			// Same key normalisation as HandleOpen.
			var leaf = Path.GetFileName(data.Filename ?? string.Empty);
			var key = (leaf, data.RequestId ?? string.Empty);
			LinuxAuditFileStream stream;
			lock (_lock)
			{
				if (!_open.TryGetValue(key, out stream))
				{
					Log.Warn("[REMOTE-SESSION-AUDIT] close for an unknown file; ignored");
					return;
				}

				// Removed before the session-close line is appended, so any
				// further line arriving for this filename is discarded rather
				// than written past its own session-end record.
				_open.Remove(key);
			}

			// Written outside _lock, as the stream is no longer in the map and nothing else can
			// reach it.
			try
			{
				stream.AppendLine(data.JsonLine, flushToDisk: true);
			}
			catch (IOException ex)
			{
				Log.Error("[REMOTE-SESSION-AUDIT] close write failed (type="
					+ ex.GetType().Name + ")");
			}

			DisposeQuietly(stream);
		}

		/// <summary>
		/// Creates the audit folder owner-only on demand, inside the serial
		/// queue. An existing folder is tightened to owner-only when its mode
		/// differs; a failure to check or tighten it is logged, not thrown.
		/// </summary>
		private void EnsureAuditFolder()
		{
			if (!Directory.Exists(_auditFolder))
			{
				// The mode applies only to directories this call creates; existing parents keep
				// their modes.
				Directory.CreateDirectory(_auditFolder, OwnerOnlyDirectoryMode);
				return;
			}

			// A folder another local user can read is tightened on the spot.
			try
			{
				// Any differing mode is reset, including one stricter than owner-only, such as a
				// folder lacking execute.
				if (File.GetUnixFileMode(_auditFolder) != OwnerOnlyDirectoryMode)
				{
					File.SetUnixFileMode(_auditFolder, OwnerOnlyDirectoryMode);
					Log.Info("[REMOTE-SESSION-AUDIT] tightened the audit folder to owner-only");
				}
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
				|| ex is PlatformNotSupportedException)
			{
				Log.Warn("[REMOTE-SESSION-AUDIT] could not verify the audit folder permissions (type="
					+ ex.GetType().Name + ")");
			}
		}

		/// <summary>
		/// Creates a new audit file. On a name collision it inserts a random
		/// four-hex-digit suffix before the extension rather than reusing or
		/// overwriting the existing file. After
		/// <see cref="MaxDisambiguationAttempts"/> collisions the open is
		/// discarded.
		/// </summary>
		/// <returns>
		/// The newly created stream, or <c>null</c> when every name in the loop
		/// collided with an existing file (or resolved outside the audit folder).
		/// </returns>
		private LinuxAuditFileStream CreateNewWithDisambiguation(string leaf)
		{
			var baseName = Path.GetFileNameWithoutExtension(leaf);
			var extension = Path.GetExtension(leaf);

			for (var attempt = 0; attempt < MaxDisambiguationAttempts; attempt++)
			{
				// The first try keeps the requested name; later tries are a random 4 hex digits,
				// so two attempts can draw the same suffix, and the bound of 16 ends the loop.
				var candidate = attempt == 0
					? leaf
					: baseName + "-" + RandomHex4() + extension;

				var fullPath = Path.GetFullPath(Path.Combine(_auditFolder, candidate));

				// With leaf checked already this should not fail, but a name such as ".." would
				// resolve to the parent and is refused here.
				if (!IsWithinAuditFolder(fullPath))
				{
					Log.Warn("[REMOTE-SESSION-AUDIT] resolved audit path escaped the audit folder; open discarded");
					return null;
				}

				try
				{
					// CreateNew claims the name exclusively; the file is
					// owner-only from the start.
					var options = new FileStreamOptions
					{
						Mode = FileMode.CreateNew,
						Access = FileAccess.Write,
						Share = FileShare.Read,
						UnixCreateMode = OwnerOnlyFileMode,
					};
					var fs = new FileStream(fullPath, options);
					return new LinuxAuditFileStream(fullPath, fs);
				}
				catch (IOException)
				{
					// Name taken - retry with a fresh suffix.
				}
			}

			Log.Warn("[REMOTE-SESSION-AUDIT] could not create a unique audit file after "
				+ MaxDisambiguationAttempts + " attempts; open discarded");
			return null;
		}

		private bool IsWithinAuditFolder(string fullPath)
		{
			var folder = Path.GetFullPath(_auditFolder);
			// The trailing separator stops a sibling folder sharing the prefix, such as
			// "remote-session2", from counting as inside.
			if (!folder.EndsWith(Path.DirectorySeparatorChar))
				folder += Path.DirectorySeparatorChar;

			return fullPath.StartsWith(folder, StringComparison.Ordinal);
		}

		private static string RandomHex4()
		{
			return Guid.NewGuid().ToString("N").Substring(0, 4);
		}

		private static void DisposeQuietly(LinuxAuditFileStream stream)
		{
			try
			{
				stream.Dispose();
			}
				catch (IOException ex)
			{
				Log.Error("[REMOTE-SESSION-AUDIT] dispose failed (type=" + ex.GetType().Name + ")");
			}
		}

		public void Dispose()
		{
			if (_disposed)
				return;
			// Set before streams are closed, so queued items that run later return at once; items
			// already running may still finish a write.
			_disposed = true;

			// Take the set out under the lock and dispose outside it.
			List<LinuxAuditFileStream> toClose;
			lock (_lock)
			{
				toClose = new List<LinuxAuditFileStream>(_open.Values);
				_open.Clear();
			}

			foreach (var stream in toClose)
				DisposeQuietly(stream);
		}

		internal int OpenStreamCountForTesting
		{
			get
			{
				lock (_lock)
				{
					return _open.Count;
				}
			}
		}

		/// <summary>
		/// The open stream registered under (filename, requestId), or null.
		/// </summary>
		internal LinuxAuditFileStream GetOpenStreamForTesting(string filename, string requestId)
		{
			// GetFileName here matches the key normalisation HandleOpen,
			// HandleLine and HandleClose all apply.
			var key = (Path.GetFileName(filename ?? string.Empty), requestId ?? string.Empty);
			lock (_lock)
			{
				return _open.TryGetValue(key, out var stream) ? stream : null;
			}
		}

		/// <summary>
		/// The chain task the next <see cref="Enqueue"/> call will append to -
		/// awaiting it returns once everything already queued has run.
		/// </summary>
		internal Task DrainForTesting()
		{
			lock (_chainLock)
			{
				return _chain;
			}
		}
	}

	/// <summary>
	/// One audit log file inside the audit folder, written as UTF-8 lines.
	/// Bounded at <see cref="MaxLineBytes"/> per line and
	/// <see cref="MaxFileBytes"/> per file; lines beyond either cap are
	/// dropped with one warning per file.
	/// </summary>
	internal sealed class LinuxAuditFileStream : IDisposable
	{
		private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");
		private static readonly System.Text.UTF8Encoding Utf8NoBom = new System.Text.UTF8Encoding(false);

		/// <summary>
		/// Largest single line (UTF-8 bytes, trailing LF included) this stream
		/// will write.
		/// </summary>
		internal static int MaxLineBytes = 65536;

		/// <summary>
		/// Largest file this stream will ever grow to, in UTF-8 bytes.
		/// </summary>
		internal static long MaxFileBytes = 16L * 1024 * 1024;

		private readonly FileStream _fs;
		private long _bytesWritten;
		private bool _limitWarned;

		/// <summary>
		/// Takes an already-open stream rather than opening its own.
		/// </summary>
		public LinuxAuditFileStream(string filePath, FileStream fs)
		{
			FilePath = filePath;
			_fs = fs;
		}

		public string FilePath { get; }

		public int DiskFlushCount { get; private set; }

		public bool IsDisposed { get; private set; }

		/// <summary>
		/// True once a line has been dropped for exceeding a size cap.
		/// </summary>
		internal bool LimitExceeded { get; private set; }

		public void AppendLine(string jsonLine, bool flushToDisk)
		{
			var payload = Utf8NoBom.GetBytes((jsonLine ?? string.Empty) + "\n");
			// Cap checks use encoded bytes: a 65536-byte line plus LF is 65537 and is dropped, and
			// a line that would push the file past 16 MiB is dropped while later shorter lines may
			// still fit.
			if (payload.Length > MaxLineBytes
				|| _bytesWritten + payload.Length > MaxFileBytes)
			{
				LimitExceeded = true;
				if (!_limitWarned)
				{
					// Warn once per file.
					_limitWarned = true;
					Log.Warn("[REMOTE-SESSION-AUDIT] audit line dropped - exceeds the per-line or per-file size cap");
				}
				return;
			}

			// Every line is flushed to the OS; a flush to disk is forced only
			// when the caller asks for it.
			_fs.Write(payload, 0, payload.Length);
			// Counts only bytes this stream wrote, starting from zero, which matches the file
			// because CreateNew always starts it empty.
			_bytesWritten += payload.Length;
			if (flushToDisk)
			{
				_fs.Flush(true);
				DiskFlushCount++;
			}
			else
			{
				_fs.Flush();
			}
		}

		public void Dispose()
		{
			if (IsDisposed)
				return;

			IsDisposed = true;
			try
			{
				// Flush(true) forces buffered data to disk before close; if it throws, finally
				// still closes the handle and the exception reaches DisposeQuietly.
				_fs.Flush(true);
			}
			finally
			{
				_fs.Dispose();
			}
		}
	}
}
