using ObnoTec.Models;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec.Repositories
{
  /// <summary>
  /// Provides a database repository of the templates.
  /// </summary>
  public class TemplateRepository : Repository<Template>, ITemplateRepository
  {
    UserRepository repo = new UserRepository();


    /// <summary>
    /// Gets all templates with their authors, including the deleted authors.
    /// </summary>
    /// <returns>The collection of templates.</returns>
    public IEnumerable<Template> GetAllWithAuthors()
    {
      var all = GetAll(); // the gimped version without includes
      var authors = repo.GetAllWithDeleted().ToDictionary(u => u.Id);
      foreach (var t in all)
        t.Author = authors.GetOrDefault(t.AuthorId);
      return all;
    }

    /// <summary>
    /// Determines whether a template with the specified name exists.
    /// </summary>
    /// <param name="name">The template name.</param>
    /// <returns><c>true</c> if a template with the name exists; otherwise, <c>false</c>.</returns>
    public bool NameExists(string name)
    {
      return db.QueryValue<int>($"SELECT COUNT(*) FROM {table} WHERE name=?", name) != 0;
    }

    /// <summary>
    /// Gets the template with the specified name.
    /// </summary>
    /// <param name="name">The template name.</param>
    /// <returns>Template if found; otherwise, <c>null</c>.</returns>
    public Template GetByName(string name)
    {
      return db.QueryRow<Template>($"SELECT * FROM {table} WHERE Name=?", name);
    }

  }
}
