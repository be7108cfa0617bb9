// Stand-in for the Firebase Unity SDK's app and Auth parts (Firebase.FirebaseApp, Firebase.Auth).
// Accounts live in memory; every call answers at once with an already-completed task, and
// sign-in, sign-up and sign-out raise StateChanged on the caller's thread (the game's main loop).
// ResolveToken and Reset are extras for the host, the game-server stand-in and the tests.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Firebase
{
    public enum DependencyStatus
    {
        Available,
        UnavailableDisabled,
        UnavailableInvalid,
        UnavailableMissing,
        UnavailablePermission,
        UnavailableUpdating,
        UnavailableUpdaterequired,
        UnavailableOther
    }

    public class FirebaseException : Exception
    {
        public int ErrorCode { get; }

        public FirebaseException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }

    public class FirebaseApp
    {
        // Nothing to install here: the in-memory service is always there.
        public static Task<DependencyStatus> CheckAndFixDependenciesAsync()
        {
            return Task.FromResult(DependencyStatus.Available);
        }
    }
}

namespace Firebase.Auth
{
    /// <summary>
    /// This enum holds only some of the SDK's error codes, numbered one after another, so these
    /// integer values need not equal the SDK's.
    /// </summary>
    public enum AuthError
    {
        None = 0,
        Failure,
        InvalidEmail,
        WrongPassword,
        UserNotFound,
        WeakPassword,
        EmailAlreadyInUse,
        NetworkRequestFailed
    }

    public class AuthResult
    {
        public FirebaseUser User { get; }

        public AuthResult(FirebaseUser user)
        {
            User = user;
        }
    }

    public class FirebaseUser
    {
        private readonly FirebaseAuth owner;
        private string token;

        internal string Password;

        public string UserId { get; }
        public string Email { get; }

        internal FirebaseUser(FirebaseAuth owner, string userId, string email, string password)
        {
            this.owner = owner;
            UserId = userId;
            Email = email;
            Password = password;
        }

        // An opaque token that the auth service remembers as this user's; a forced refresh makes a new one.
        public Task<string> TokenAsync(bool forceRefresh)
        {
            // The token is cached with no expiry and is replaced only on a forced refresh. The
            // SDK's ID tokens are signed JWTs that expire and are refreshed by the SDK.
            if (token == null || forceRefresh)
            {
                token = owner.IssueToken(this);
            }
            return Task.FromResult(token);
        }

        public Task SendEmailVerificationAsync()
        {
            // This completes at once without sending any mail, unlike the SDK, which asks the
            // service to email a verification link.
            return Task.CompletedTask;
        }
    }

    public class FirebaseAuth
    {
        private static readonly object instanceLock = new object();
        private static FirebaseAuth defaultInstance;

        private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        private readonly Dictionary<string, FirebaseUser> usersByEmail = new Dictionary<string, FirebaseUser>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> uidByToken = new Dictionary<string, string>();

        public event EventHandler StateChanged;

        public FirebaseUser CurrentUser { get; private set; }

        public static FirebaseAuth DefaultInstance
        {
            get
            {
                lock (instanceLock)
                {
                    if (defaultInstance == null) defaultInstance = new FirebaseAuth();
                    return defaultInstance;
                }
            }
        }

        // The uid a token was issued to by the current DefaultInstance, or null.
        public static string ResolveToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            lock (instanceLock)
            {
                if (defaultInstance == null) return null;
                lock (defaultInstance.uidByToken)
                {
                    return defaultInstance.uidByToken.TryGetValue(token, out string uid) ? uid : null;
                }
            }
        }

        // Drops the DefaultInstance: the next one starts with no users.
        public static void Reset()
        {
            lock (instanceLock)
            {
                defaultInstance = null;
            }
        }

        public Task<IEnumerable<string>> FetchProvidersForEmailAsync(string email)
        {
            FirebaseException error = CheckEmail(email);
            if (error != null) return Task.FromException<IEnumerable<string>>(error);

            IEnumerable<string> providers = usersByEmail.ContainsKey(email.Trim()) ? new[] { "password" } : new string[0];
            return Task.FromResult(providers);
        }

        public Task<AuthResult> SignInWithEmailAndPasswordAsync(string email, string password)
        {
            FirebaseException error = CheckEmail(email);
            FirebaseUser user = null;
            if (error == null && !usersByEmail.TryGetValue(email.Trim(), out user))
            {
                error = Error(AuthError.UserNotFound, "There is no user record corresponding to this identifier.");
            }
            if (error == null && user.Password != password)
            {
                error = Error(AuthError.WrongPassword, "The password is invalid.");
            }
            if (error != null) return Task.FromException<AuthResult>(error);

            SetCurrentUser(user);
            return Task.FromResult(new AuthResult(user));
        }

        public Task<AuthResult> CreateUserWithEmailAndPasswordAsync(string email, string password)
        {
            FirebaseException error = CheckEmail(email);
            if (error == null && (password == null || password.Length < 6))
            {
                error = Error(AuthError.WeakPassword, "The password must be 6 characters long or more.");
            }
            if (error == null && usersByEmail.ContainsKey(email.Trim()))
            {
                error = Error(AuthError.EmailAlreadyInUse, "The email address is already in use by another account.");
            }
            if (error != null) return Task.FromException<AuthResult>(error);

            FirebaseUser user = new FirebaseUser(this, NewId(28), email.Trim(), password);
            usersByEmail[user.Email] = user;

            SetCurrentUser(user);
            return Task.FromResult(new AuthResult(user));
        }

        public void SignOut()
        {
            SetCurrentUser(null);
        }

        internal string IssueToken(FirebaseUser user)
        {
            string token = NewId(64);
            lock (uidByToken)
            {
                uidByToken[token] = user.UserId;
            }
            return token;
        }

        private void SetCurrentUser(FirebaseUser user)
        {
            CurrentUser = user;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        private static FirebaseException CheckEmail(string email)
        {
            if (email == null || !EmailPattern.IsMatch(email.Trim())) return Error(AuthError.InvalidEmail, "The email address is badly formatted.");
            return null;
        }

        private static FirebaseException Error(AuthError code, string message)
        {
            return new FirebaseException((int)code, message);
        }

        private static string NewId(int length)
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            char[] chars = new char[length];
            for (int i = 0; i < length; i++)
            {
                chars[i] = alphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(alphabet.Length)];
            }
            return new string(chars);
        }
    }
}
