/*
 * Extends the Attachment repository with listing and removal by session and reading an
 * attachment's stored bytes.
 */
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec
{
    public interface IAttachmentRepository : IRepository<Attachment>
    {
        IEnumerable<Attachment> GetAllForSession(Session session);

        void RemoveAllForSession(Session session);

        byte[] GetContents(Attachment attachment);
    }
}
