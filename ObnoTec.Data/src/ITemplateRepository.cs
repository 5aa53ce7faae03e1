/*
 * Template storage plus listing with authors, a name check and lookup by name.
 */
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec
{
    public interface ITemplateRepository : IRepository<Template>
    {
        IEnumerable<Template> GetAllWithAuthors();

        bool NameExists(string name);

        Template GetByName(string name);
    }
}
