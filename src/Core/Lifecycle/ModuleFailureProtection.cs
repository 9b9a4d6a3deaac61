/*
 * Keeps a list of modules that failed, refuses to start them, and once a world is attached saves
 * that list as an XML record tied to the world and version pair, so the same modules stay blocked
 * on later starts. Callers reach one static session through MayStart and Record. With no session,
 * every module may start and failures are dropped. Failures captured before Attach live only in
 * memory. Attach loads the world's record and merges those earlier failures into it, and from then
 * on each new failure is saved at once. An exclusive lock file is held from Attach until Dispose,
 * and after any failed save every module is refused and ThrowIfFailed throws.
 */
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;
using HeimKit.Core.World;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace HeimKit.Core.Lifecycle;

internal sealed class ModuleFailureProtection : System.IDisposable
{
	/// <summary>
	/// Character cap handed to the XML reader in Read; Save also refuses documents that come close
	/// to it.
	/// </summary>
	private const int MaximumCharacters = 1048576;
	/// <summary>
	/// Caps both the number of recorded modules and the length of a module name.
	/// </summary>
	private const int MaximumModules = 64;
	/// <summary>
	/// The single live session; the constructor refuses a second one while this is set, and Dispose
	/// clears it.
	/// </summary>
	private static ModuleFailureProtection? _current;
	private readonly ManualLogSource _logger;
	private readonly object _sync = new();
	private readonly Dictionary<string, Failure> _failures = new(System.StringComparer.Ordinal);
	/// <summary>
	/// Modules whose block has already been logged, so Allows warns once per module.
	/// </summary>
	private readonly HashSet<string> _reported = new(System.StringComparer.Ordinal);
	/// <summary>
	/// Set only by a successful Attach; while null, captured failures are kept in memory and not
	/// saved.
	/// </summary>
	private WorldUpgradeBackup.Identity? _identity;
	private WorldUpgradeBackup.Result? _backup;
	private FileStream? _guard;
	/// <summary>
	/// First save error; once set, Allows refuses every module and ThrowIfFailed throws.
	/// </summary>
	private System.Exception? _persistenceError;

	internal bool Attached => _identity != null;
	internal string RecordPath { get; private set; } = "";

	internal ModuleFailureProtection(ManualLogSource logger)
	{
		if (_current != null)
		{
			throw new System.InvalidOperationException("A module failure protection session already exists.");
		}
		_logger = logger;
		_current = this;
	}

	/// <summary>
	/// With no session the null-conditional yields null, which is not false, so every module is
	/// allowed.
	/// </summary>
	internal static bool MayStart(string module) => _current?.Allows(module) != false;

	internal static void Record(string module, System.Exception error, string operation)
		=> _current?.Capture(module, error, operation);

	internal void Attach(
		string directory,
		WorldUpgradeBackup.Identity identity,
		WorldUpgradeBackup.Result? backup)
	{
		lock (_sync)
		{
			ThrowIfFailed();
			// A repeated Attach for the same world key does nothing; a different key is rejected.
			if (_identity != null)
			{
				if (_identity.Key != identity.Key)
				{
					throw new System.InvalidOperationException(
						"The selected world changed during module failure protection.");
				}
				return;
			}
			directory = Path.GetFullPath(directory);
			StartupWorldBackup.ValidatePath(directory);
			Directory.CreateDirectory(directory);
			RecordPath = Path.Combine(directory, "upgrade-" + identity.Key + ".failures.xml");
			StartupWorldBackup.ValidatePath(RecordPath);
			StartupWorldBackup.ValidatePath(RecordPath + ".lock");
			// Opened with FileShare.None and held until Dispose or a failed Attach, so another
			// opener of the same lock file fails while this one holds it.
			_guard = new FileStream(
				RecordPath + ".lock",
				FileMode.OpenOrCreate,
				FileAccess.ReadWrite,
				FileShare.None);
			try
			{
				// Failures captured before attachment are set aside, then the dictionary is
				// rebuilt from the persisted record; a persisted entry wins over an in-memory one
				// with the same name, keeping its earlier first-failure details.
				var run = _failures.Values.ToList();
				var persisted = Read(identity);
				_failures.Clear();
				foreach (var value in persisted)
				{
					_failures.Add(value.Name, value);
				}
				_identity = identity;
				_backup = backup;
				var added = false;
				foreach (var value in run)
				{
					if (!_failures.ContainsKey(value.Name))
					{
						LinkBackup(value);
						_failures.Add(value.Name, value);
						added = true;
					}
				}
				// The record is rewritten only when this run added a module it did not already
				// list.
				if (added)
				{
					try
					{
						Save();
					}
					catch (System.Exception exception)
					{
						// A failed save is kept as the persistence error, so every module is
						// refused even though Attach also rethrows.
						if (_persistenceError == null)
						{
							_persistenceError = exception;
						}
						throw;
					}
				}
				DiagnosticLog.Write(_logger, "HeimKit",
					"Loaded persistent feature protection for world " + identity.WorldUid +
					", HeimKit " + identity.HeimKitVersion + ", Valheim " +
					identity.ValheimVersion + "; disabled features: " + _failures.Count +
					". Record: " + RecordPath + ". World backup: " +
					(backup?.ArchivePath ?? "no automatic upgrade backup required") + ".",
					level: LogLevel.Info);
			}
			catch
			{
				// Undoes the attachment and releases the lock so later failures stay in memory
				// only; _failures keeps whatever was merged before the error.
				_guard.Dispose();
				_guard = null;
				_identity = null;
				_backup = null;
				throw;
			}
		}
	}

	/// <summary>
	/// Lets callers stop shared processing once a disabling failure could not be saved.
	/// </summary>
	internal void ThrowIfFailed()
	{
		lock (_sync)
		{
			if (_persistenceError != null)
			{
				throw new IOException(
					"Persistent feature protection could not save a disabling failure: " +
					RecordPath, _persistenceError);
			}
		}
	}

	private bool Allows(string module)
	{
		lock (_sync)
		{
			if (_persistenceError != null)
			{
				return false;
			}
			// An unlisted module is allowed; a listed one is refused on every call but logged only
			// the first time.
			if (!_failures.TryGetValue(module, out var failure))
			{
				return true;
			}
			if (_reported.Add(module))
			{
				// Before Attach the block covers this session only, so the warning has no record
				// or version details.
				if (_identity == null)
				{
					DiagnosticLog.Write(_logger, module, CoreLogTopics.Lifecycle,
						"Disabled after an error in this session. Operation: " +
						failure.Operation + ".", level: LogLevel.Warning);
					return false;
				}
				DiagnosticLog.Write(_logger, module, CoreLogTopics.Lifecycle,
					"DISABLED by persistent feature protection; overrides Enabled=true without " +
					"changing configuration. First failure UTC: " + failure.Utc +
					"; operation: " + failure.Operation + "; HeimKit " +
					_identity.HeimKitVersion + "; Valheim " + _identity.ValheimVersion +
					". Record: " + RecordPath +
					". Look for the latest HeimKit release documented as compatible with " +
					"this Valheim version; " +
					"see docs/server-setup.md#persistent-feature-disables.",
					level: LogLevel.Warning);
			}
			return false;
		}
	}

	private void Capture(string module, System.Exception error, string operation)
	{
		lock (_sync)
		{
			try
			{
				// Only the first failure per module is kept; later ones for the same module are
				// ignored.
				if (_failures.ContainsKey(module))
				{
					return;
				}
				// This throw lands in the catch below, so an invalid name or a 65th module sets
				// the persistence error and blocks every module.
				if (!ValidName(module) || _failures.Count >= MaximumModules)
				{
					throw new InvalidDataException("Invalid or excessive disabled-module identity.");
				}
				// Type and message come from the innermost exception, the stack from the outer
				// one; each field is cut to the same lengths Read accepts.
				var failure = error.GetBaseException();
				var value = new Failure
				{
					Name = module,
					Utc = System.DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
					Operation = Bounded(operation, 256),
					Type = Bounded(failure.GetType().FullName ?? failure.GetType().Name, 512),
					Message = Bounded(failure.Message, 2048),
					Stack = Bounded(error.StackTrace ?? "", 8192)
				};
				LinkBackup(value);
				_failures.Add(module, value);
				// Without an attached world the failure stays in memory; Attach merges and saves
				// it later.
				if (_identity == null)
				{
					return;
				}
				// Saved before logging; a throw here leaves the entry in memory and goes to the
				// catch.
				Save();
				DiagnosticLog.Write(_logger, module, CoreLogTopics.Lifecycle,
					"Saved disabling failure for HeimKit " + _identity.HeimKitVersion +
					", Valheim " + _identity.ValheimVersion +
					"; this feature will remain disabled on future starts for this " +
					"world/version combination, overriding Enabled=true. Record: " +
					RecordPath + ". World backup: " +
					(_backup?.ArchivePath ?? "no automatic upgrade backup required") +
					". Look for the latest HeimKit release documented as compatible " +
					"with this Valheim version.",
					level: LogLevel.Error);
			}
			catch (System.Exception exception)
			{
				if (_persistenceError == null)
				{
					_persistenceError = exception;
				}
				DiagnosticLog.Write(_logger, module, CoreLogTopics.Lifecycle,
					"Could not persist the disabling failure. The feature remains blocked " +
					"in memory; shared HeimKit processing will stop. Record: " + RecordPath,
					level: LogLevel.Error, exception: exception);
			}
		}
	}

	private void LinkBackup(Failure failure)
	{
		failure.BackupRecord = _backup?.RecordPath ?? "";
		failure.BackupArchive = _backup?.ArchivePath ?? "";
	}

	/// <summary>
	/// A missing record yields an empty list; any other open or parse error, or a mismatch, throws
	/// and makes Attach fail.
	/// </summary>
	private List<Failure> Read(WorldUpgradeBackup.Identity identity)
	{
		var failures = new List<Failure>();
		FileStream stream;
		try
		{
			stream = new FileStream(
				RecordPath,
				FileMode.Open,
				FileAccess.Read,
				FileShare.Read);
		}
		catch (FileNotFoundException)
		{
			return failures;
		}
		using (stream)
		{
			// DTDs are prohibited, external resolution is off and the document size is capped.
			var settings = new XmlReaderSettings
			{
				DtdProcessing = DtdProcessing.Prohibit,
				XmlResolver = null,
				MaxCharactersInDocument = MaximumCharacters
			};
			using var reader = XmlReader.Create(stream, settings);
			var root = XElement.Load(reader);
			// The header must match this world UID, save directory (compared case-insensitively),
			// HeimKit version and Valheim version; a record for another combination is rejected,
			// not ignored.
			if (root.Name != "HeimKitModuleFailures" ||
				(string?)root.Attribute("format") != "1" ||
				Value(root, "WorldUid") != identity.WorldUid ||
				!string.Equals(
					Value(root, "WorldSaveDirectory"),
					identity.SaveDirectory,
					System.StringComparison.OrdinalIgnoreCase) ||
				Value(root, "HeimKitVersion") != identity.HeimKitVersion ||
				Value(root, "ValheimVersion") != identity.ValheimVersion)
			{
				throw new InvalidDataException(
					"Module failure record does not match this world and version combination.");
			}
			var names = new HashSet<string>(System.StringComparer.Ordinal);
			foreach (var node in root.Elements("Module"))
			{
				var value = new Failure
				{
					Name = Value(node, "Name"),
					Utc = Value(node, "FirstFailureUtc"),
					Operation = Value(node, "Operation"),
					Type = Value(node, "ExceptionType"),
					Message = Value(node, "Message"),
					Stack = Value(node, "StackTrace"),
					BackupRecord = Value(node, "BackupRecord"),
					BackupArchive = Value(node, "BackupArchive")
				};
				// Each entry needs a valid unique name and a timestamp that parses back as UTC, as
				// Capture's "O" format writes it. Fields must stay within Capture's bounds, backup
				// paths may be up to 32768 characters, and no more than 64 entries are accepted.
				if (!ValidName(value.Name) || !names.Add(value.Name) ||
					failures.Count >= MaximumModules ||
					!System.DateTime.TryParse(
						value.Utc,
						CultureInfo.InvariantCulture,
						DateTimeStyles.RoundtripKind,
						out var timestamp) ||
					timestamp.Kind != System.DateTimeKind.Utc ||
					value.Operation.Length > 256 || value.Type.Length > 512 ||
					value.Message.Length > 2048 || value.Stack.Length > 8192 ||
					value.BackupRecord.Length > 32768 || value.BackupArchive.Length > 32768)
				{
					throw new InvalidDataException("Malformed or duplicate disabled-module entry.");
				}
				failures.Add(value);
			}
			// Any root child other than the four header fields and Module entries is rejected.
			foreach (var node in root.Elements())
			{
				if (node.Name != "WorldUid" && node.Name != "WorldSaveDirectory" &&
					node.Name != "HeimKitVersion" && node.Name != "ValheimVersion" &&
					node.Name != "Module")
				{
					throw new InvalidDataException("Unknown module failure record field.");
				}
			}
		}
		return failures;
	}

	private void Save()
	{
		var identity = _identity ?? throw new System.InvalidOperationException(
			"No world identity is attached.");
		var root = new XElement("HeimKitModuleFailures",
			new XAttribute("format", "1"),
			new XElement("WorldUid", identity.WorldUid),
			new XElement("WorldSaveDirectory", identity.SaveDirectory),
			new XElement("HeimKitVersion", identity.HeimKitVersion),
			new XElement("ValheimVersion", identity.ValheimVersion));
		foreach (var value in _failures.Values)
		{
			root.Add(new XElement("Module",
				new XElement("Name", value.Name),
				new XElement("FirstFailureUtc", value.Utc),
				new XElement("Operation", value.Operation),
				new XElement("ExceptionType", value.Type),
				new XElement("Message", value.Message),
				new XElement("StackTrace", value.Stack),
				new XElement("BackupRecord", value.BackupRecord),
				new XElement("BackupArchive", value.BackupArchive)));
		}
		// Keeps a margin of MaximumModules characters below Read's cap, e.g. 1,048,520 characters
		// plus 64 gives 1,048,584, which is over 1,048,576 and refused.
		if (root.ToString().Length + MaximumModules > MaximumCharacters)
		{
			throw new InvalidDataException("Module failure record is oversized.");
		}
		StartupWorldBackup.ValidatePath(RecordPath);
		// The record is replaced only after the full document has been written and flushed to a
		// separate, uniquely named temporary file.
		var temporary = RecordPath + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			using (var stream = new FileStream(
				temporary,
				FileMode.CreateNew,
				FileAccess.Write,
				FileShare.None))
			{
				var settings = new XmlWriterSettings
				{
					Encoding = new UTF8Encoding(false),
					Indent = true,
					CloseOutput = false
				};
				using (var writer = XmlWriter.Create(stream, settings))
				{
					root.Save(writer);
				}
				stream.Flush(true);
			}
			if (File.Exists(RecordPath))
			{
				// No backup file name is given, so the previous record is not kept.
				File.Replace(temporary, RecordPath, null);
			}
			else
			{
				File.Move(temporary, RecordPath);
			}
		}
		finally
		{
			// Removes the temporary file when the replace or move did not consume it, e.g. after a
			// write error.
			if (File.Exists(temporary))
			{
				File.Delete(temporary);
			}
		}
	}

	/// <summary>
	/// Requires exactly one child with this name: a missing or repeated field throws; otherwise the
	/// child's text is returned.
	/// </summary>
	private static string Value(XElement node, string name)
	{
		string? value = null;
		foreach (var child in node.Elements(name))
		{
			if (value != null)
			{
				throw new InvalidDataException("Duplicate module failure field.");
			}
			value = child.Value;
		}
		return value ?? throw new InvalidDataException(
			"Missing module failure field: " + name);
	}

	/// <summary>
	/// Accepts 1 to 64 ASCII letters and digits, e.g. Map2 passes, while map-pins and an empty name
	/// fail.
	/// </summary>
	private static bool ValidName(string value)
	{
		if (value.Length == 0 || value.Length > MaximumModules)
		{
			return false;
		}
		foreach (var c in value)
		{
			if ((c < 'a' || c > 'z') && (c < 'A' || c > 'Z') && (c < '0' || c > '9'))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Truncates to maximum characters and replaces any character not allowed in XML with '?', e.g.
	/// Bounded("a\0b", 3) returns "a?b".
	/// </summary>
	private static string Bounded(string value, int maximum)
	{
		var builder = new StringBuilder(System.Math.Min(value.Length, maximum));
		for (var index = 0; index < value.Length && index < maximum; index++)
		{
			builder.Append(XmlConvert.IsXmlChar(value[index]) ? value[index] : '?');
		}
		return builder.ToString();
	}

	public void Dispose()
	{
		lock (_sync)
		{
			// Only the session that holds the static slot clears it.
			if (ReferenceEquals(_current, this))
			{
				_current = null;
			}
			_guard?.Dispose();
			_guard = null;
		}
	}

	/// <summary>
	/// One recorded module failure; each field maps to one XML element written by Save and read by
	/// Read.
	/// </summary>
	private sealed class Failure
	{
		internal string Name = "";
		internal string Utc = "";
		internal string Operation = "";
		internal string Type = "";
		internal string Message = "";
		internal string Stack = "";
		internal string BackupRecord = "";
		internal string BackupArchive = "";
	}
}
