using ObnoTec.Models;
using System;
using System.Collections.Generic;

namespace ObnoTec.Repositories
{
  /// <summary>
  /// Provides a database repository of the user accounts.
  /// </summary>
  public class UserRepository : Repository<User>, IUserRepository
  {
    /// <summary>
    /// Determines if there are any user accounts.
    /// </summary>
    /// <returns><c>true</c> if there is at least one user account; otherwise, <c>false</c>.</returns>
    public bool HasAny()
    {
      return db.QueryValue<int>($"SELECT COUNT(*) FROM {table} WHERE password IS NOT NULL OR password_pbkdf2 IS NOT NULL") > 0;
    }

    /// <summary>
    /// Gets the user with the specified login.
    /// </summary>
    /// <param name="login">The login.</param>
    /// <returns>User object if found; otherwise, <c>null</c>.</returns>
    public User GetByLogin(string login)
    {
      // don't account for deleted users
      var user = db.QueryRow<User>($"SELECT * FROM {table} WHERE login=? AND (password IS NOT NULL OR password_pbkdf2 IS NOT NULL)", login);
      // we might not actually hit this code but it's better to still have it
      if (user == null) {
        var users = GetAllWithDeleted();
        login = login.Trim();
        foreach (var u in users) {
          if ((!string.IsNullOrEmpty(u.Password) || !string.IsNullOrEmpty(u.PasswordPbkdf2)) && string.Equals(u.Login.Trim(), login, StringComparison.OrdinalIgnoreCase)) {
            user = u;
            break;
          }
        }
      }
      return user;
    }

    /// <summary>
    /// Gets the user with the specified ID, including the deleted ones.
    /// </summary>
    /// <param name="id">The user ID.</param>
    /// <returns>The user object if found; otherwise, <c>null</c>.</returns>
    public override User GetById(long id)
    {
      return db.QueryById<User>(id);
    }

    /// <summary>
    /// Gets all users, excluding the deleted ones.
    /// </summary>
    /// <returns>The collection of users.</returns>
    public override IEnumerable<User> GetAll()
    {
      return db.Query<User>($"SELECT * FROM {table} WHERE password IS NOT NULL OR password_pbkdf2 IS NOT NULL");
    }

    /// <summary>
    /// Gets all users, including the deleted ones.
    /// </summary>
    /// <returns>The collection of users.</returns>
    public IEnumerable<User> GetAllWithDeleted()
    {
      return db.QueryAll<User>();
    }

    /// <summary>
    /// Adds a new user to database.
    /// </summary>
    /// <param name="user">The user.</param>
    public override void Add(User user)
    {
      db.Insert(user);
    }

    /// <summary>
    /// Updates the user.
    /// </summary>
    /// <param name="user">The user.</param>
    public override void Update(User user)
    {
      db.Update(user);
    }

    /// <summary>
    /// Deletes a user.
    /// </summary>
    /// <param name="userId">The user ID.</param>
    public override void Remove(long userId)
    {
      db.Execute($"UPDATE {table} SET password=NULL, password_pbkdf2=NULL WHERE id=?", userId);
    }
  }

}
