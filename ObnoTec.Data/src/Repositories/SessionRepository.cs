using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec.Repositories
{
  /// <summary>
  /// Provides a database repository of the therapy sessions.
  /// </summary>
  public class SessionRepository : ISessionRepository
  {
    protected Database db { get { return Database.Instance; } }
    IGraphRepository graphRepo = new GraphRepository();
    IProgressReportRepository progressRepo = new ProgressReportRepository();
    IDeviceReportRepository deviceRepo = new DeviceReportRepository();
    IConditionRepository conditionRepo = new ConditionRepository();
    IPainTypeRepository painTypeRepo = new PainTypeRepository();
    IAttachmentRepository attachmentRepo = new AttachmentRepository();
    IElectrodePlacementRepository elecRepo = new ElectrodePlacementRepository();

    /// <summary>
    /// Gets all sessions for all patients.
    /// </summary>
    /// <returns>The collection of all sessions.</returns>
    public IEnumerable<Session> GetAllWithPatients()
    {
      var all = new IEnumerable<Session>[] {
        GetAll<OpenDisplaySession>(),
        GetAll<EtsSession>(),
        GetAll<TemplatesSession>(),
        GetAll<WorkRestSession>(),
        GetAll<DeviceSession>(),
        GetAll<SimplexSession>(),
        GetAll<RalveTroSession>(),
      }.SelectMany(x => x).OrderBy(s => s.Date).ToList();
      var patients = db.QueryAll<Patient>().ToDictionary(p => p.Id);
      foreach (var session in all) {
        if (patients.TryGetValue(session.PatientId, out var patient)) session.Patient = patient;
      }
      SetupAttachments(all);
      return all;
    }

    /// <summary>
    /// Gets all sessions for a patient.
    /// </summary>
    /// <param name="patientId">The patient ID.</param>
    /// <returns>The collection of all sessions for the given patient.</returns>
    public IEnumerable<Session> GetAllForPatient(long patientId)
    {
      var all = new IEnumerable<Session>[] {
        GetAllByPatientId<OpenDisplaySession>(patientId),
        GetAllByPatientId<EtsSession>(patientId),
        GetAllByPatientId<TemplatesSession>(patientId),
        GetAllByPatientId<WorkRestSession>(patientId),
        GetAllByPatientId<DeviceSession>(patientId),
        GetAllByPatientId<SimplexSession>(patientId),
        GetAllByPatientId<RalveTroSession>(patientId),
      }.SelectMany(x => x).OrderBy(s => s.Date).ToList();
      SetupAttachments(all);
      return all;
    }

    /// <summary>
    /// Gets all device sessions for a patient.
    /// </summary>
    /// <param name="patientId">The patient ID.</param>
    /// <returns>The collection of device sessions.</returns>
    public IEnumerable<DeviceSession> GetAllDeviceSessionsForPatient(long patientId)
    {
      var all = GetAllByPatientId<DeviceSession>(patientId).OrderBy(s => s.Date).ToList();
      SetupAttachments(all);
      return all;
    }

    /// <summary>
    /// Gets all device sessions for a device report.
    /// </summary>
    /// <param name="reportId">The device report ID.</param>
    /// <returns>The collection of all device sessions.</returns>
    public IEnumerable<DeviceSession> GetAllDeviceSessionsForReport(long reportId)
    {
      var sessionTable = db.TableName<DeviceSession>();
      var containTable = db.TableName<DeviceReportToSession>();
      var all = db.Query<DeviceSession>(
        $"SELECT s.* FROM {sessionTable} s INNER JOIN {containTable} r ON s.id=r.sessionid WHERE r.reportid=?",
        reportId
      ).OrderBy(s => s.Date).ToList();
      SetupAttachments(all);
      return all;
    }

    /// <summary>
    /// Gets the lowest available unique number for patient sessions.
    /// </summary>
    /// <param name="patientId">The patient ID.</param>
    /// <returns>Next unique session number.</returns>
    public int GetNextSessionNumber(long patientId)
    {
      var numbers = new[] {
        GetMaxNumberByPatientId<OpenDisplaySession>(patientId),
        GetMaxNumberByPatientId<EtsSession>(patientId),
        GetMaxNumberByPatientId<TemplatesSession>(patientId),
        GetMaxNumberByPatientId<WorkRestSession>(patientId),
        GetMaxNumberByPatientId<DeviceSession>(patientId),
        GetMaxNumberByPatientId<SimplexSession>(patientId),
        GetMaxNumberByPatientId<RalveTroSession>(patientId),
      };
      return numbers.Max() + 1;
    }

    /// <summary>
    /// Gets the condition that is currently assigned to the patient.
    /// </summary>
    /// <param name="patientId">The patient ID.</param>
    /// <returns>Condition ID if found; otherwise, default condition.</returns>
    public long GetDefaultConditionId(long patientId)
    {
      var sessions = new Session[] {
        GetLastByPatientId<OpenDisplaySession>(patientId),
        GetLastByPatientId<EtsSession>(patientId),
        GetLastByPatientId<TemplatesSession>(patientId),
        GetLastByPatientId<WorkRestSession>(patientId),
        GetLastByPatientId<DeviceSession>(patientId),
        GetLastByPatientId<SimplexSession>(patientId),
        GetLastByPatientId<RalveTroSession>(patientId),
      }.Where(s => s != null).OrderBy(s => s.Date).ToList();
      return sessions.Count == 0 ? 0 : sessions.Last().ConditionId;
    }

    /// <summary>
    /// Adds a new session to database.
    /// </summary>
    /// <param name="session">The session.</param>
    public void Add(Session session)
    {
      using (var t = db.BeginTransaction()) {
        if (session.Graph != null) {
          graphRepo.Add(session.Graph);
          session.GraphId = session.Graph.Id;
        }
        db.Insert(session);
        t.Commit();
      }
    }

    /// <summary>
    /// Updates the session.
    /// </summary>
    /// <param name="session">The session.</param>
    public void Update(Session session)
    {
      using (var t = db.BeginTransaction()) {
        db.Update(session);
        if (session.Graph != null) graphRepo.Update(session.Graph);
        t.Commit();
      }
    }

    /// <summary>
    /// Deletes a session.
    /// </summary>
    /// <param name="session">The session.</param>
    public void Remove(Session session)
    {
      using (var t = db.BeginTransaction()) {
        if (IsSessionInUse(session)) {
          // see ProgressReportRepository.Remove(WorkRestSession)
          // for the explanation
          session.PatientId = 0;
          db.Update(session);
        } else {
          // delete the sessions own graph
          graphRepo.Remove(session.GraphId);
          // delete the session itself
          db.Delete(session);
        }
        attachmentRepo.RemoveAllForSession(session);
        elecRepo.RemoveAllForSession(session);

        t.Commit();
      }
    }

    /// <summary>
    /// Deletes all sessions for a patient.
    /// </summary>
    /// <param name="patientId">The patient ID.</param>
    public void RemoveAllForPatient(long patientId)
    {
      using (var t = db.BeginTransaction()) {
        var sessions = GetAllForPatient(patientId);
        // first delete the graphs
        foreach (var session in sessions) {
          attachmentRepo.RemoveAllForSession(session);
          elecRepo.RemoveAllForSession(session);
          graphRepo.Remove(session.GraphId);
        }
        // next delete the sessions
        foreach (var table in Database.GetSessionTables()) {
          db.Execute($"DELETE FROM {table} WHERE patientid=?", patientId);
        }
        t.Commit();
      }
    }

    int GetMaxNumberByPatientId<T>(long id) where T : new()
    {
      return db.QueryValue<int>($"SELECT MAX(number) FROM {db.TableName<T>()} WHERE patientid=?", id);
    }

    T GetLastByPatientId<T>(long id) where T : new()
    {
      return db.QueryRow<T>($"SELECT * FROM {db.TableName<T>()} WHERE patientid=? ORDER BY id DESC LIMIT 1", id);
    }

    IEnumerable<T> GetAllByPatientId<T>(long id) where T : new()
    {
      return db.Query<T>($"SELECT * FROM {db.TableName<T>()} WHERE patientid=?", id);
    }

    IEnumerable<T> GetAll<T>() where T : new()
    {
      return db.Query<T>($"SELECT * FROM {db.TableName<T>()} WHERE patientid!=0");
    }

    bool IsSessionInUse(Session session)
    {
      if (session is DeviceSession ds && deviceRepo.IsSessionInUse(ds)) return true;
      if (session is WorkRestSession wr && progressRepo.IsSessionInUse(wr)) return true;
      return false;
    }

    void SetupAttachments(IEnumerable<Session> sessions)
    {
      var attachmentTable = db.QueryAll<Attachment>()
        .GroupBy(a => a.SessionType).ToDictionary(
          g => g.Key,
          g => g.GroupBy(a => a.SessionId).ToDictionary(
            gg => gg.Key
          )
        );
      foreach (var s in sessions) {
        var type = Database.GetSessionType(s);
        if (attachmentTable.ContainsKey(type) && attachmentTable[type].ContainsKey(s.Id))
          s.Attachments = attachmentTable[type][s.Id].ToArray();
      }
    }
  }
}
