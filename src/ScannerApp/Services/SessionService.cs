/*
 * Keeps one process-wide SessionService that holds the logged-in user. SetCurrentUser and
 * ClearSession change CurrentUser, and every role and agency property is read from it, so they all
 * reflect the latest call.
 */
using TalleTro.ScannerApp.Models;

namespace TalleTro.ScannerApp.Services
{
    public class SessionService
    {
        private static SessionService? _instance;
        private static readonly object _lock = new object();

        public User? CurrentUser { get; private set; }

        private SessionService() { }

        public static SessionService Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists,
                // and the inner check stops two racing threads from each creating one.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new SessionService();
                        }
                    }
                }
                return _instance;
            }
        }

        public void SetCurrentUser(User user)
        {
            CurrentUser = user;
            LoggerService.Log($"Session started for user: {user.Username} (Role: {user.Role}, Agency: {user.Agency?.Name ?? "N/A"})");
        }

        public void ClearSession()
        {
            // The name is read before clearing so the log can still show it. It is null if no one
            // was logged in.
            var username = CurrentUser?.Username;
            CurrentUser = null;
            LoggerService.Log($"Session cleared for user: {username}");
        }

        public bool IsAuthenticated => CurrentUser != null;

        public bool IsSuperAdmin => CurrentUser?.Role == UserRole.SuperAdmin;

        public bool IsAgencyAdmin => CurrentUser?.Role == UserRole.AgencyAdmin;

        public bool IsUser => CurrentUser?.Role == UserRole.User;

        public int? CurrentAgencyId => CurrentUser?.AgencyId;

        public string CurrentUserName => CurrentUser?.FullName ?? "Unknown";

        public bool HasPermission(UserRole requiredRole)
        {
            if (CurrentUser == null)
            {
                return false;
            }

            if (CurrentUser.Role == UserRole.SuperAdmin)
            {
                return true;
            }

            // SuperAdmin has already passed above. Other roles are compared by enum value, so a
            // role passes when its value is at or below requiredRole, and the result depends on
            // the order UserRole declares.
            return CurrentUser.Role <= requiredRole;
        }
    }
}
