/*
 * Creates, updates and signs in users, and each call opens its own short-lived AppDbContext.
 * Passwords are stored only as BCrypt hashes and are checked with BCrypt.Verify. Every method
 * returns a success flag with a Spanish message instead of throwing. Database exceptions are
 * logged, and their message is passed back to the caller. LoginAsync also loads the user's agency,
 * so an inactive agency can block sign-in even when the user is active.
 */
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using TalleTro.ScannerApp.Data;
using TalleTro.ScannerApp.Models;

namespace TalleTro.ScannerApp.Services;

public class AuthenticationService
{
    /// <summary>
    /// Username, password and full name are checked before the database is opened. Email may be
    /// null. agencyId, role and createdByUserId are stored as given, with no checks in this method.
    /// </summary>
    public async Task<(bool Success, string Message)> CreateUserAsync(string username, string password, string fullName, string? email, int agencyId, UserRole role, int createdByUserId)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            return (false, "El nombre de usuario es requerido");
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            return (false, "La contraseña es requerida");
        }

        if (string.IsNullOrWhiteSpace(fullName))
        {
            return (false, "El nombre completo es requerido");
        }

        try
        {
            using var context = new AppDbContext();

            // Check if username already exists
            var exists = await context.Users.AnyAsync(u => u.Username == username);
            if (exists)
            {
                return (false, "El nombre de usuario ya existe");
            }

            var user = new User
            {
                Username = username,
                PasswordHash = BCrypt.Net.BCrypt.HashPassword(password),
                FullName = fullName,
                Email = email,
                Role = role,
                IsActive = true,
                AgencyId = agencyId,
                CreatedByUserId = createdByUserId,
                CreatedAt = System.DateTime.UtcNow
            };

            context.Users.Add(user);
            await context.SaveChangesAsync();

            LoggerService.Success($"User created: {username} ({role}) for agency {agencyId}");
            return (true, "Usuario creado exitosamente");
        }
        catch (System.Exception ex)
        {
            LoggerService.Error($"Error creating user: {ex.Message}", ex);
            return (false, $"Error al crear usuario: {ex.Message}");
        }
    }

    /// <summary>
    /// The username cannot be changed here, and unlike CreateUserAsync, fullName is not checked for
    /// blanks. Role and active flag are overwritten on every call.
    /// </summary>
    public async Task<(bool Success, string Message)> UpdateUserAsync(int userId, string fullName, string? email, UserRole role, bool isActive, string? newPassword)
    {
        try
        {
            using var context = new AppDbContext();

            // FindAsync looks up the primary key and returns null for an unknown id, which gives
            // the "not found" result.
            var user = await context.Users.FindAsync(userId);
            if (user == null)
            {
                return (false, "Usuario no encontrado");
            }

            user.FullName = fullName;
            user.Email = email;
            user.Role = role;
            user.IsActive = isActive;

            // The hash is replaced only when newPassword has non-whitespace text, so passing null
            // or spaces keeps the current password.
            if (!string.IsNullOrWhiteSpace(newPassword))
            {
                user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword);
            }

            await context.SaveChangesAsync();

            LoggerService.Success($"User updated: {user.Username}");
            return (true, "Usuario actualizado exitosamente");
        }
        catch (System.Exception ex)
        {
            LoggerService.Error($"Error updating user: {ex.Message}", ex);
            return (false, $"Error al actualizar usuario: {ex.Message}");
        }
    }

    public async Task<(bool Success, string Message, User? User)> LoginAsync(string username, string password)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            return (false, "Ingresa usuario y contraseña", null);
        }

        try
        {
            using var context = new AppDbContext();

            // Agency is included so the agency's active flag can be checked below and the caller
            // gets it already loaded.
            var user = await context.Users
                .Include(u => u.Agency)
                .FirstOrDefaultAsync(u => u.Username == username);

            // An unknown user and a wrong password return the same message. Verify is only reached
            // when a user was found.
            if (user == null || !BCrypt.Net.BCrypt.Verify(password, user.PasswordHash))
            {
                LoggerService.Log($"Failed login attempt for user: {username}");
                return (false, "Usuario o contraseña incorrectos", null);
            }

            // The active flags are checked only after the password verifies, so the inactive
            // messages appear only to someone with correct credentials.
            if (!user.IsActive)
            {
                return (false, "El usuario está inactivo", null);
            }

            // A user with no agency is let through; login is blocked only when an agency is
            // present and marked inactive.
            if (user.Agency != null && !user.Agency.IsActive)
            {
                return (false, "La agencia del usuario está inactiva", null);
            }

            LoggerService.Success($"User logged in: {username}");
            return (true, "Inicio de sesión exitoso", user);
        }
        catch (System.Exception ex)
        {
            LoggerService.Error($"Error during login: {ex.Message}", ex);
            return (false, $"Error al iniciar sesión: {ex.Message}", null);
        }
    }
}
