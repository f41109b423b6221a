// Stand-in for the AWS Cognito sign-in service: where it keeps its users, refresh tokens and signing key.
// A JSON file on this machine, at the path in the ZALSAVEX_COGNITO_STORE environment variable, else
// <LocalApplicationData>/Zalsavex/CognitoStandIn/store.json. Its access tokens are HS256 JWTs signed with the
// store's key, so a backend stand-in that opens the same store can validate them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using Amazon.CognitoIdentityProvider.Model;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Cognito.StandIn;

public sealed class CognitoUserStore
{
    public const string PathVariable = "ZALSAVEX_COGNITO_STORE";

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private CognitoUserStore(string path)
    {
        Path = path;
    }

    public string Path { get; }

    /// <summary>The HMAC-SHA256 key the access tokens are signed with.</summary>
    public byte[] SigningKey => Convert.FromBase64String(Read().SigningKey);

    public static string DefaultPath =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalsavex", "CognitoStandIn", "store.json");

    /// <summary>Opens the store at <paramref name="path"/>, else at the setting's path; a missing store is created
    /// with a new signing key.</summary>
    public static CognitoUserStore Open(string path = null)
    {
        if (string.IsNullOrEmpty(path))
        {
            path = Environment.GetEnvironmentVariable(PathVariable);
        }

        var store = new CognitoUserStore(string.IsNullOrEmpty(path) ? DefaultPath : System.IO.Path.GetFullPath(path));
        store.Update(_ => { }, write: false);
        return store;
    }

    /// <summary>Adds a user, or sets the password and details of an existing one. Returns the user's sub.</summary>
    public string AddUser(string username, string password, string email = null, string name = null)
    {
        string sub = null;
        Update(data =>
        {
            var user = data.Users.Find(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
            if (user == null)
            {
                user = new UserRecord { Username = username, Sub = Guid.NewGuid().ToString() };
                data.Users.Add(user);
            }

            user.Email = email ?? username;
            user.Name = name ?? username;
            user.PasswordSalt = Convert.ToBase64String(RandomBytes(16));
            user.PasswordHash = HashPassword(password, user.PasswordSalt);
            sub = user.Sub;
        });
        return sub;
    }

    /// <summary>Issues a refresh token for a known user and app client, as a sign-in does.</summary>
    public string IssueRefreshToken(string username, string clientId)
    {
        string token = null;
        Update(data =>
        {
            var user = FindUser(data, username) ?? throw new ArgumentException($"Unknown user {username}.", nameof(username));
            token = NewRefreshToken(data, user, clientId);
        });
        return token;
    }

    internal AuthenticationResultType SignIn(string username, string password, string clientId)
    {
        AuthenticationResultType result = null;
        Update(data =>
        {
            var user = FindUser(data, username);
            if (user == null || !FixedTimeEquals(
                    Convert.FromBase64String(user.PasswordHash),
                    Convert.FromBase64String(HashPassword(password, user.PasswordSalt))))
            {
                throw new NotAuthorizedException("Incorrect username or password.");
            }

            result = new AuthenticationResultType
            {
                AccessToken = CreateAccessToken(data, user, clientId),
                RefreshToken = NewRefreshToken(data, user, clientId),
            };
        });
        return result;
    }

    internal AuthenticationResultType Refresh(string refreshToken, string clientId)
    {
        var data = Read();
        var record = data.RefreshTokens.Find(t => t.Token == refreshToken && t.ClientId == clientId);
        if (record == null)
        {
            throw new NotAuthorizedException("Invalid Refresh Token.");
        }

        if (record.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            throw new NotAuthorizedException("Refresh Token has expired.");
        }

        var user = FindUser(data, record.Username) ?? throw new NotAuthorizedException("User does not exist.");
        return new AuthenticationResultType { AccessToken = CreateAccessToken(data, user, clientId) };
    }

    private static UserRecord FindUser(StoreData data, string username) =>
        data.Users.Find(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));

    private static string NewRefreshToken(StoreData data, UserRecord user, string clientId)
    {
        var token = Base64UrlEncoder.Encode(RandomBytes(48));
        data.RefreshTokens.Add(new RefreshTokenRecord
        {
            Token = token,
            Username = user.Username,
            ClientId = clientId,
            ExpiresAt = DateTimeOffset.UtcNow.AddDays(data.RefreshTokenLifetimeDays),
        });
        return token;
    }

    private static string CreateAccessToken(StoreData data, UserRecord user, string clientId)
    {
        var now = DateTime.UtcNow;
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Claims = new Dictionary<string, object>
            {
                ["sub"] = user.Sub,
                ["username"] = user.Username,
                ["email"] = user.Email,
                ["name"] = user.Name,
                ["token_use"] = "access",
                ["client_id"] = clientId,
            },
            IssuedAt = now,
            NotBefore = now,
            Expires = now.AddSeconds(data.AccessTokenLifetimeSeconds),
            SigningCredentials = new SigningCredentials(
                new SymmetricSecurityKey(Convert.FromBase64String(data.SigningKey)), SecurityAlgorithms.HmacSha256),
        });
    }

    private static string HashPassword(string password, string salt) =>
        Convert.ToBase64String(new Rfc2898DeriveBytes(
            password ?? string.Empty, Convert.FromBase64String(salt), 100_000, HashAlgorithmName.SHA256).GetBytes(32));

    /// <summary>Compares in a time that depends on the length alone (.NET Framework has no CryptographicOperations).</summary>
    private static bool FixedTimeEquals(byte[] left, byte[] right)
    {
        var difference = left.Length ^ right.Length;
        for (var i = 0; i < Math.Min(left.Length, right.Length); i++)
        {
            difference |= left[i] ^ right[i];
        }

        return difference == 0;
    }

    private static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        using var random = RandomNumberGenerator.Create();
        random.GetBytes(bytes);
        return bytes;
    }

    private StoreData Read()
    {
        StoreData data = null;
        Update(d => data = d, write: false);
        return data;
    }

    /// <summary>Reads, changes and writes the file under an exclusive lock, so several processes can share it.
    /// A change that throws leaves the file as it was.</summary>
    private void Update(Action<StoreData> change, bool write = true)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
        using var stream = OpenLocked();
        var data = stream.Length == 0 ? null : JsonSerializer.Deserialize<StoreData>(stream, JsonOptions);
        if (data == null)
        {
            data = new StoreData { SigningKey = Convert.ToBase64String(RandomBytes(32)) };
            write = true;
        }

        change(data);
        if (!write)
        {
            return;
        }

        stream.SetLength(0);
        JsonSerializer.Serialize(stream, data, JsonOptions);
    }

    private FileStream OpenLocked()
    {
#if NET
        var options = new FileStreamOptions { Mode = FileMode.OpenOrCreate, Access = FileAccess.ReadWrite, Share = FileShare.None };
        if (!OperatingSystem.IsWindows())
        {
            // The store holds password hashes and the signing key: readable by this user alone.
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }
#endif

        for (var attempt = 0; ; attempt++)
        {
            try
            {
#if NET
                return new FileStream(Path, options);
#else
                return new FileStream(Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
#endif
            }
            catch (IOException) when (attempt < 100)
            {
                Thread.Sleep(50);
            }
        }
    }

    private sealed class StoreData
    {
        public string SigningKey { get; set; }
        public int AccessTokenLifetimeSeconds { get; set; } = 3600;
        public int RefreshTokenLifetimeDays { get; set; } = 30;
        public List<UserRecord> Users { get; set; } = new List<UserRecord>();
        public List<RefreshTokenRecord> RefreshTokens { get; set; } = new List<RefreshTokenRecord>();
    }

    private sealed class UserRecord
    {
        public string Username { get; set; }
        public string Sub { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string PasswordSalt { get; set; }
        public string PasswordHash { get; set; }
    }

    private sealed class RefreshTokenRecord
    {
        public string Token { get; set; }
        public string Username { get; set; }
        public string ClientId { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
    }
}
