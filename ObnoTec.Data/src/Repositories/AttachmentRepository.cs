/*
 * Attachment queries scoped to one session: rows match on both the session id and the type that
 * Database.GetSessionType gives for that session.
 */
using System.Collections.Generic;

using ObnoTec.Models;

namespace ObnoTec.Repositories
{
    public class AttachmentRepository : Repository<Attachment>, IAttachmentRepository
    {
        public IEnumerable<Attachment> GetAllForSession(Session session)
        {
            // The ids are bound as ? parameters; only the table name is put into the SQL text.
            return db.Query<Attachment>($"SELECT * FROM {table} WHERE sessionid=? AND sessiontype=?", session.Id, Database.GetSessionType(session));
        }

        public void RemoveAllForSession(Session session)
        {
            db.Execute($"DELETE FROM {table} WHERE sessionid=? AND sessiontype=?", session.Id, Database.GetSessionType(session));
        }

        /// <summary>
        /// Reads only the contents column of the attachment's row, selected by its id.
        /// </summary>
        public byte[] GetContents(Attachment attachment)
        {
            return db.QueryValue<byte[]>($"SELECT contents FROM {table} WHERE id=?", attachment.Id);
        }
    }
}
