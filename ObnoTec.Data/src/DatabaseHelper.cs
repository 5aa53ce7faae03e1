/*
 * Opens the encrypted application database, brings its schema up to the current version, and
 * merges the contents of one database into another. TryOpenDatabaseWithFallback tries the current
 * password first and then the legacy one, and classifies failures with IsPasswordRelatedError.
 * MergeDatabase runs inside a single transaction on the destination. It first copies the lookup
 * tables (users, conditions, pain types, referrers, patients), and each copy returns a map from
 * source ids to destination ids. Later steps use those maps to rewrite foreign keys on sessions,
 * reports and attachments before comparing and inserting them. At the end it renumbers each
 * affected patient's sessions and reports.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using System.Data;

namespace ObnoTec
{
	public static class DatabaseHelper
	{
		public static readonly string DatabaseFileName = "Database.db";
		public static readonly string DefaultAdminName = "Admin";

		/// <summary>
		/// Database password retrieved from SecureConfigurationManager.
		/// </summary>
		public static string DatabasePassword => SecureConfigurationManager.DatabasePassword;

		/// <summary>
		/// Default admin password retrieved from SecureConfigurationManager.
		/// </summary>
		public static string DefaultAdminPassword => SecureConfigurationManager.DefaultAdminPassword;

		/// <summary>
		/// Gets all password candidates for database decryption.
		/// Used for backward compatibility with databases encrypted with legacy passwords.
		/// </summary>
		public static string[] GetLegacyPasswordCandidates()
		{
			return new[] 
			{ 
				SecureConfigurationManager.LEGACY_DATABASE_PASSWORD
			};
		}

		/// <summary>
		/// Attempts to open database with multiple password candidates for backward compatibility.
		/// Priority order:
		/// 1. Current password
		/// 2. Legacy password
		/// 
		/// Returns the successfully opened database, or throws an exception if all attempts fail.
		/// </summary>
		/// <param name="databaseFile">Path to the database file</param>
		/// <param name="logger">Optional logger action for debug output</param>
		/// <returns>Opened Database instance</returns>
		/// <exception cref="DatabaseKeyMismatchException">Thrown when all password candidates fail</exception>
		public static Database TryOpenDatabaseWithFallback(string databaseFile, Action<string> logger = null)
		{
			// Candidates are tried in list order, and the first one that opens wins. The variant
			// number only labels the attempt in the log.
			var candidates = new List<(string password, int variant)>
			{
				(DatabasePassword, 1),
				(SecureConfigurationManager.LEGACY_DATABASE_PASSWORD, 2),
			};
			int attemptCount = 0;
			// Starts true and ends true only if every failed attempt matched a password keyword. A
			// single failure of any other kind, such as a missing or locked file, clears it for
			// good.
			bool isPasswordError = true;
			Exception lastException = null;

			// A failed attempt does not stop the loop. The exception is recorded and the next
			// candidate is tried, so only the last exception reaches the thrown
			// DatabaseKeyMismatchException.
			foreach (var (password, variant) in candidates)
			{
				attemptCount++;
				Database db = null;
				try
				{
					Log($"Attempting to open database (variant {variant}/{candidates.Count})", logger);
					db = new Database(databaseFile, password);
					Log($"Database opened successfully (variant {variant})", logger);
					return db; // Success!
				}
				catch (Exception ex)
				{
					db?.Dispose();
					Log($"Database open attempt {attemptCount} failed: {ex.Message}", logger);
					lastException = ex;

					if (!IsPasswordRelatedError(ex))
					{
						isPasswordError = false;
					}
					// Continue trying other password candidates
				}
			}

			// All candidates failed
			throw new DatabaseKeyMismatchException(attemptCount, isPasswordError, lastException);
		}

		/// <summary>
		/// Checks if the exception is likely caused by a wrong database password (key mismatch).
		/// </summary>
		private static bool IsPasswordRelatedError(Exception ex)
		{
			if (ex == null) return false;

			// The match is a case-insensitive substring search on the outer exception's message
			// only. A wrapped inner exception is not examined.
			string message = ex.Message.ToLowerInvariant();
			
			// Keywords that typically indicate wrong encryption password
			return message.Contains("file is encrypted") ||
			       message.Contains("file is not a database") ||
			       message.Contains("is not a database") ||
			       message.Contains("not a database") ||
			       message.Contains("database disk image is malformed") ||
			       message.Contains("requires a password") ||
			       message.Contains("encryption type could not be determined");
		}

		/// <summary>
		/// Any difference from Database.Version, higher or lower, triggers a single UpdateDatabase
		/// call. If the version still differs afterwards, the method throws instead of retrying.
		/// </summary>
		public static void CheckDatabaseVersion(Database db)
		{
			Debug.Print("Database Version: {0}", db.GetDatabaseVersion());
			if (db.GetDatabaseVersion() != Database.Version)
			{
				db.UpdateDatabase();
				if (db.GetDatabaseVersion() != Database.Version)
					throw new Exception("Invalid database version after update: " + db.GetDatabaseVersion() + " shoud be: " + Database.Version);
			}
		}

		public static void MergeDatabase(Database dst, Database src)
		{
			// Every step below writes to dst inside this transaction, and Commit is reached only
			// when all of them finish without an exception.
			using (var transaction = dst.BeginTransaction())
			{
				// The lookup tables are merged first because the sessions and reports below remap
				// their PatientId, TherapistId, ConditionId, PainTypeId and ReferrerId through
				// these maps. The map indexers throw KeyNotFoundException for any id that is
				// missing.
				var userIds = SyncTables<User>(dst, src, UsersEqual, u => u.Id);
				var conditionIds = SyncTables<Condition>(dst, src, (a, b) => a.Name == b.Name, c => c.Id);
				var painTypeIds = SyncTables<PainType>(dst, src, (a, b) => a.Name == b.Name, p => p.Id);
				var referrerIds = SyncTables<Referrer>(dst, src, ReferrersEqual, r => r.Id);
				IEnumerable<Patient> dstPatients = dst.QueryAll<Patient>();
				// A source patient whose PatientId text already exists in the destination gets the
				// first free numeric suffix. For example, if "P7" and "P7_1" both exist, the copy
				// becomes "P7_2". IsDefault is cleared so the merged patient never claims the
				// default role.
				var patientIds = SyncTables<Patient>(dst, src, PatientsEqual, p => p.Id, p =>
				{
					p.IsDefault = false;
					if (dstPatients.Any(x => x.PatientId == p.PatientId))
					{
						string baseId = p.PatientId;
						int suffix = 1;
						while (dstPatients.Any(x => x.PatientId == $"{baseId}_{suffix}"))
							suffix++;
						p.PatientId = $"{baseId}_{suffix}";
					}
				});

				var dstPeriods = dst.QueryAll<Period>().ToDictionary(x => x.Name);
				var dstTemplates = dst.QueryAll<Template>().ToDictionary(x => x.Name);

				// Periods are matched by name. If a same-named destination period has equal
				// samples, the copy is skipped. Otherwise "1" is appended and the check repeats,
				// so "Rest" becomes "Rest1", then "Rest11", until it finds a free name or an
				// identical entry.
				foreach (var p in src.QueryAll<Period>())
				{
					var copy = true;
					p.AuthorId = userIds.GetOrDefault(p.AuthorId);
					while (dstPeriods.ContainsKey(p.Name))
					{
						if (SamplesEqual(p.Samples, dstPeriods[p.Name].Samples))
						{
							copy = false;
							break;
						}

						p.Name += "1";
					}
					if (copy)
						dst.Insert(p);
				}
				// Templates use the same renaming loop, but both Channel1 and Channel2 must match
				// for a template to count as a duplicate.
				foreach (var t in src.QueryAll<Template>())
				{
					var copy = true;
					t.AuthorId = userIds.GetOrDefault(t.AuthorId);
					while (dstTemplates.ContainsKey(t.Name))
					{
						if (SamplesEqual(t.Channel1, dstTemplates[t.Name].Channel1) && SamplesEqual(t.Channel2, dstTemplates[t.Name].Channel2))
						{
							copy = false;
							break;
						}

						t.Name += "1";
					}
					if (copy)
						dst.Insert(t);
				}

				IEnumerable<HomeReportEntry> dstHome = dst.QueryAll<HomeReportEntry>();
				// A home report entry is inserted only when no destination entry exists for the
				// same remapped patient and date.
				foreach (var h in src.QueryAll<HomeReportEntry>())
				{
					h.PatientId = patientIds[h.PatientId];
					if (!dstHome.Any(x => x.PatientId == h.PatientId && x.Date == h.Date))
						dst.Insert(h);
				}

				// Map original session IDs to new ones after merge
				var deviceSessionIds = SyncSessionTables<DeviceSession>(dst, src, patientIds, userIds, conditionIds, painTypeIds);
				var etsSessionIds = SyncSessionTables<EtsSession>(dst, src, patientIds, userIds, conditionIds, painTypeIds);
				var openDisplaySessionIds = SyncSessionTables<OpenDisplaySession>(dst, src, patientIds, userIds, conditionIds, painTypeIds);
				var templatesSessionIds = SyncSessionTables<TemplatesSession>(dst, src, patientIds, userIds, conditionIds, painTypeIds);
				var workRestSessionIds = SyncSessionTables<WorkRestSession>(dst, src, patientIds, userIds, conditionIds, painTypeIds);
				var simplexSessionIds = SyncSessionTables<SimplexSession>(dst, src, patientIds, userIds, conditionIds, painTypeIds);
				var ralveTroSessionIds = SyncSessionTables<RalveTroSession>(dst, src, patientIds, userIds, conditionIds, painTypeIds);

				// An attachment's SessionType indexes this array directly. The position of each
				// map must therefore match the SessionType values: open display 0, ETS 1,
				// templates 2, work-rest 3, device 4, simplex 5, RalveTro 6.
				var mergedSessionIds = new Dictionary<long, long>[]
				{
					openDisplaySessionIds,
					etsSessionIds,
					templatesSessionIds,
					workRestSessionIds,
					deviceSessionIds,
					simplexSessionIds,
					ralveTroSessionIds
				};

				SyncGameSessionTables<GameSession>(dst, src, patientIds, userIds);

				var dstAttachments = dst.QueryAll<Attachment>();
				foreach (var a in src.QueryAll<Attachment>())
				{
					// SessionId is rewritten into destination ids before the duplicate check, so
					// an attachment is skipped only when its remapped session already has one with
					// the same name.
					a.SessionId = mergedSessionIds[a.SessionType][a.SessionId];
					var copy = GetIdentical(dstAttachments, a, (x, y) => x.SessionId == y.SessionId && x.Name == y.Name);
					if (copy == null)
						dst.Insert(a);
				}

				// Destination report links keep their ids, while source links are translated
				// through deviceSessionIds. Both sets are then compared in destination id space.
				var dstDeviceReports = GetDeviceReports(dst, id => id);
				var srcDeviceReports = GetDeviceReports(src, id => deviceSessionIds[id]);
				foreach (var p in srcDeviceReports)
				{
					var report = p.Item1;
					var id = report.Id;
					// A PatientId of 0 is kept as 0 instead of being looked up, because 0 has no
					// entry in the map.
					report.PatientId = report.PatientId == 0 ? 0 : patientIds[report.PatientId];
					var copy = GetIdentical(dstDeviceReports, p, (a, b) => DeviceReportEqual(a.Item1, b.Item1) && ArraysEqual(a.Item2, b.Item2));
					if (copy == null)
					{
						// The link rows take report.Id after Insert, so each one points at the
						// newly inserted destination report rather than the source id.
						dst.Insert(report);
						foreach (var sessionId in p.Item2)
							dst.Insert(new DeviceReportToSession { ReportId = report.Id, SessionId = sessionId });
					}
				}

				var dstProgressReports = GetProgressReports(dst, id => id);
				var srcProgressReports = GetProgressReports(src, id => workRestSessionIds[id]);
				foreach (var p in srcProgressReports)
				{
					var report = p.Item1;
					var id = report.Id;
					// Progress reports remap four foreign keys. Each key is left at 0 when unset,
					// because 0 is never a key in these maps.
					report.PatientId = report.PatientId == 0 ? 0 : patientIds[report.PatientId];
					report.TherapistId = report.TherapistId == 0 ? 0 : userIds[report.TherapistId];
					report.ConditionId = report.ConditionId == 0 ? 0 : conditionIds[report.ConditionId];
					report.ReferrerId = report.ReferrerId == 0 ? 0 : referrerIds[report.ReferrerId];
					var copy = GetIdentical(dstProgressReports, p, (a, b) => ProgressReportEqual(a.Item1, b.Item1) && ArraysEqual(a.Item2, b.Item2));
					if (copy == null)
					{
						dst.Insert(report);
						foreach (var sessionId in p.Item2)
							dst.Insert(new ProgressReportToSession { ProgressReportId = report.Id, SessionId = sessionId });
					}
				}

				// For each patient touched by the merge, sessions of all seven kinds are combined,
				// sorted by date and given strictly increasing Numbers. The first item keeps its
				// number, and each later one is bumped until it exceeds its predecessor. For
				// example, 4, 4, 2 becomes 4, 5, 6. Only items from index 1 on are updated.
				foreach (var i in patientIds.Values)
				{
					var sessions = new IEnumerable<Session>[]
					{
						GetSessionsByPatientId<OpenDisplaySession>(dst, i),
						GetSessionsByPatientId<EtsSession>(dst, i),
						GetSessionsByPatientId<TemplatesSession>(dst, i),
						GetSessionsByPatientId<WorkRestSession>(dst, i),
						GetSessionsByPatientId<DeviceSession>(dst, i),
						GetSessionsByPatientId<SimplexSession>(dst, i),
						GetSessionsByPatientId<RalveTroSession>(dst, i)
					}.SelectMany(x => x).OrderBy(s => s.Date).ToList();
					for (var j = 1; j < sessions.Count; j++)
					{
						while (sessions[j].Number <= sessions[j - 1].Number)
							sessions[j].Number++;
						dst.Update(sessions[j]);
					}

					// Device reports and progress reports are renumbered the same way, each as a
					// separate sequence per patient.
					var deviceReports = dst.Query<DeviceReport>("SELECT * FROM devicereports WHERE patientid=?", i).OrderBy(r => r.Date).ToList();
					for (var j = 1; j < deviceReports.Count; j++)
					{
						while (deviceReports[j].Number <= deviceReports[j - 1].Number)
							deviceReports[j].Number++;
						dst.Update(deviceReports[j]);
					}
					var progressReports = dst.Query<ProgressReport>("SELECT * FROM progressreports WHERE patientid=?", i).OrderBy(r => r.Date).ToList();
					for (var j = 1; j < progressReports.Count; j++)
					{
						while (progressReports[j].Number <= progressReports[j - 1].Number)
							progressReports[j].Number++;
						dst.Update(progressReports[j]);
					}


				}
				// Game sessions form their own numbering sequence and are kept out of the combined
				// session list above.
				foreach (var i in patientIds.Values)
				{
					var gameSessions = GetSessionsByPatientId<GameSession>(dst, i).OrderBy(s => s.Date).ToList();
					for (var j = 1; j < gameSessions.Count; j++)
					{
						while (gameSessions[j].Number <= gameSessions[j - 1].Number)
							gameSessions[j].Number++;
						dst.Update(gameSessions[j]);
					}
				}
				transaction.Commit();
			}
		}

		static IEnumerable<T> GetSessionsByPatientId<T>(Database db, long id) where T : new()
		{
			return db.Query<T>("SELECT * FROM " + db.TableName<T>() + " WHERE patientid=?", id);
		}

		/// <summary>
		/// Returns a map from source id to destination id. A matching destination row reuses its
		/// id. Otherwise the source row goes through beforeInsert and is inserted.
		/// </summary>
		static Dictionary<long, long> SyncTables<T>(Database dst, Database src, Func<T, T, bool> equals, Func<T, long> getId, Action<T> beforeInsert = null) where T : class, new()
		{
			var ids = new Dictionary<long, long>();
			var dstT = dst.QueryAll<T>();
			foreach (var t in src.QueryAll<T>())
			{
				var identical = GetIdentical(dstT, t, equals);
				if (identical != null)
					ids.Add(getId(t), getId(identical));
				else
				{
					// The source id is read before Insert because getId(t) afterwards returns the
					// destination id. Both ids are needed for the map entry.
					var id = getId(t);
					beforeInsert?.Invoke(t);
					dst.Insert(t);
					ids.Add(id, getId(t));
				}
			}
			return ids;
		}

		static Dictionary<long, long> SyncSessionTables<T>(Database dst, Database src, Dictionary<long, long> patientIds, Dictionary<long, long> userIds, Dictionary<long, long> conditionIds, Dictionary<long, long> painTypeIds) where T : Session, new()
		{
			var ids = new Dictionary<long, long>();
			var dstT = dst.QueryAll<T>();
			foreach (var t in src.QueryAll<T>())
			{
				var id = t.Id;
				// Foreign keys are remapped before SessionEqual runs, so the comparison with
				// destination rows uses destination ids.
				t.PatientId = t.PatientId == 0 ? 0 : patientIds[t.PatientId];
				t.TherapistId = t.TherapistId == 0 ? 0 : userIds[t.TherapistId];
				t.ConditionId = t.ConditionId == 0 ? 0 : conditionIds[t.ConditionId];
				t.PainTypeId = t.PainTypeId == 0 ? 0 : painTypeIds[t.PainTypeId];
				var identical = GetIdentical(dstT, t, SessionEqual);
				if (identical != null)
					ids.Add(id, identical.Id);
				else
				{
					// Copy graph
					var graph = src.QueryById<Graph>(t.GraphId);
					if (graph != null)
					{
						dst.Insert(graph);
						var markers = src.Query<GraphMarker>("SELECT * FROM graphmarkers WHERE graphid=?", t.GraphId);
						foreach (var m in markers)
						{
							m.GraphId = graph.Id;
							dst.Insert(m);
						}
						t.GraphId = graph.Id;
					}
					dst.Insert(t);
					ids.Add(id, t.Id);
				}
			}
			return ids;
		}

		/// <summary>
		/// Game sessions only carry patient and therapist references, so only those two are
		/// remapped. Equality ignores comments and protocol.
		/// </summary>
		static Dictionary<long, long> SyncGameSessionTables<T>(Database dst, Database src, Dictionary<long, long> patientIds, Dictionary<long, long> userIds) where T : GameSession, new()
		{
			var ids = new Dictionary<long, long>();
			var dstT = dst.QueryAll<T>();
			foreach (var t in src.QueryAll<T>())
			{
				var id = t.Id;
				t.PatientId = t.PatientId == 0 ? 0 : patientIds[t.PatientId];
				t.TherapistId = t.TherapistId == 0 ? 0 : userIds[t.TherapistId];
				var identical = GetIdentical(dstT, t, GameSessionEqual);
				if (identical != null)
					ids.Add(id, identical.Id);
				else
				{
					dst.Insert(t);
					ids.Add(id, t.Id);
				}
			}
			return ids;
		}

		/// <summary>
		/// Pairs each report with its linked session ids passed through getid. The destination
		/// passes identity, while the source maps into destination ids. ToList materializes the
		/// pairs once so they are not rebuilt on every enumeration.
		/// </summary>
		static IEnumerable<Tuple<DeviceReport, long[]>> GetDeviceReports(Database db, Func<long, long> getid)
		{
			IEnumerable<DeviceReport> dstReports = db.QueryAll<DeviceReport>();
			IEnumerable<DeviceReportToSession> reportToSessions = db.QueryAll<DeviceReportToSession>();
			return dstReports.Select(r => new Tuple<DeviceReport, long[]>(r, reportToSessions.Where(x => x.ReportId == r.Id).Select(x => getid(x.SessionId)).ToArray())).ToList();
		}

		static IEnumerable<Tuple<ProgressReport, long[]>> GetProgressReports(Database db, Func<long, long> getid)
		{
			IEnumerable<ProgressReport> dstReports = db.QueryAll<ProgressReport>();
			IEnumerable<ProgressReportToSession> reportToSessions = db.QueryAll<ProgressReportToSession>();
			return dstReports.Select(r => new Tuple<ProgressReport, long[]>(r, reportToSessions.Where(x => x.ProgressReportId == r.Id).Select(x => getid(x.SessionId)).ToArray())).ToList();
		}

		/// <summary>
		/// Does a linear scan and returns the first element for which equals(item, element) is
		/// true, or null when none matches.
		/// </summary>
		static T GetIdentical<T>(IEnumerable<T> list, T item, Func<T, T, bool> equals) where T : class
		{
			foreach (var il in list)
				if (equals(item, il))
					return il;
			return default(T);
		}

		static bool NotEquals<T>(T a, T b) { return false; }

		/// <summary>
		/// Compares every field shown except Id, because ids differ between the two databases. Both
		/// password fields must match too, so a user whose password changed is copied as a separate
		/// row.
		/// </summary>
		static bool UsersEqual(User a, User b)
		{
			var passEq = a.Password == b.Password && a.PasswordPbkdf2 == b.PasswordPbkdf2;
			return a.Login == b.Login && passEq && a.Name == b.Name && a.IdNumber == b.IdNumber &&
			a.Address == b.Address && a.PostCode == b.PostCode && a.Country == b.Country &&
			a.Phone == b.Phone && a.SecretQuestion == b.SecretQuestion && a.SecretAnswer == b.SecretAnswer;
		}

		static bool ReferrersEqual(Referrer a, Referrer b)
		{
			return a.Name == b.Name && a.Phone == b.Phone && a.Address == b.Address;
		}

		/// <summary>
		/// PatientId and IsDefault are left out of the comparison, so a patient whose PatientId
		/// text was suffixed in an earlier merge still matches its copy.
		/// </summary>
		static bool PatientsEqual(Patient a, Patient b)
		{
			return a.FirstName == b.FirstName && a.Surname == b.Surname && a.PostCode == b.PostCode && a.NhsNumber == b.NhsNumber &&
				a.Notes == b.Notes && a.HomePhone == b.HomePhone && a.WorkPhone == b.WorkPhone && a.Sex == b.Sex &&
				a.HospitalNumber == b.HospitalNumber && a.Country == b.Country && a.DateOfBirth == b.DateOfBirth;
		}

		static bool SessionEqual(Session a, Session b)
		{
			return a.PatientId == b.PatientId && a.Date == b.Date && a.Comments == b.Comments && a.Protocol == b.Protocol && a.TherapistId == b.TherapistId;
		}

		static bool GameSessionEqual(GameSession a, GameSession b)
		{
			return a.PatientId == b.PatientId && a.Date == b.Date && a.TherapistId == b.TherapistId;
		}

		static bool DeviceReportEqual(DeviceReport a, DeviceReport b)
		{
			return a.PatientId == b.PatientId && a.Date == b.Date;
		}
		static bool ProgressReportEqual(ProgressReport a, ProgressReport b)
		{
			return a.PatientId == b.PatientId && a.Date == b.Date && a.TherapistId == b.TherapistId;
		}

		/// <summary>
		/// Compares the arrays as sets, ignoring order and repeats. For example, {1, 2, 2} equals
		/// {2, 1}, and two empty arrays are equal.
		/// </summary>
		static bool ArraysEqual(long[] a, long[] b)
		{
			return a.All(ax => b.Any(bx => ax == bx)) && b.All(bx => a.Any(ax => ax == bx));
		}

		/// <summary>
		/// Two null arrays are equal, while one null and one non-null are not. Otherwise the arrays
		/// must have the same length and be equal element by element under Sample's != operator.
		/// </summary>
		static bool SamplesEqual(Sample[] a, Sample[] b)
		{
			if (a == null && b == null)
				return true;
			else if (a == null || b == null)
				return false;
			else if (a.Length != b.Length)
				return false;
			else
			{
				for (int i = 0; i < a.Length; i++)
				{
					if (a[i] != b[i])
						return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Simple diagnostic logger used by TryOpenDatabaseWithFallback.
		/// Writes the message to the supplied logger, if any, and to Debug output.
		/// </summary>
		private static void Log(string msg, Action<string> logger)
		{
			// The optional logger receives the message first, and Debug output gets it regardless
			// of whether a logger is set.
			logger?.Invoke(msg);
			System.Diagnostics.Debug.Print(msg);
		}
	}
}
