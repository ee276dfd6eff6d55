using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Helpers;
using VeldeVia.Shared.Models;

namespace VeldeVia.Client.Services;

public sealed class AuthService
{
    /// <summary>
    /// One file per Windows user under roaming AppData; read, written and deleted only through this
    /// path.
    /// </summary>
    private static readonly string TokenFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VeldeVia", "auth.token");

    private readonly string _serverBase;
    private readonly ILogger<AuthService> _logger;
    private UserSessionDto? _session;

    /// <summary>
    /// Expiry is checked on every read, so this turns false on its own once the expiration passes,
    /// with no call needed.
    /// </summary>
    public bool IsLoggedIn => _session is not null && _session.Expiration > DateTime.UtcNow;
    public string? CurrentEmail => _session?.Email;
    public string? CurrentToken => _session?.Token;

    public AuthService(ServerConfig server, ILogger<AuthService> logger)
    {
        _serverBase = server.BaseUrl;
        _logger = logger;
    }

    /// <summary>False when the user is not signed in. Reads DPAPI-encrypted, falls back to plain.</summary>
    public bool TryAutoLogin()
    {
        // Every failure path returns false; exceptions while reading or parsing are logged, never
        // thrown to the caller.
        try
        {
            if (!File.Exists(TokenFile))
            {
                _logger.LogInformation("No saved sign-in at {Path} - sign-in required", TokenFile);
                return false;
            }
            var raw = File.ReadAllText(TokenFile);
            var json = UserSecret.Unprotect(raw, _logger, "The saved sign-in");
            // Null or empty means the record could not be decrypted for this Windows account.
            if (string.IsNullOrEmpty(json))
            {
                // Written by a DIFFERENT Windows account - DPAPI (CurrentUser) cannot
                // decrypt it, and no machine-wide fallback is possible. The only way to
                // get the account back is to log in again, which writes a fresh record.
                try { File.Delete(TokenFile); } catch { /* ignore */ }
                return false;
            }

            var session = JsonSerializer.Deserialize<UserSessionDto>(json);
            if (session is null)
            {
                _logger.LogWarning("The saved sign-in at {Path} could not be read - sign-in required", TokenFile);
                return false;
            }
            // Five-minute margin: a record expiring at 10:04 is refused at 10:00. The file is left
            // in place, not deleted.
            if (session.Expiration <= DateTime.UtcNow.AddMinutes(5))
            {
                _logger.LogInformation("The saved sign-in expired at {Expiry:u} (now {Now:u}) - sign-in required",
                    session.Expiration, DateTime.UtcNow);
                return false;
            }

            // Set before the re-write, so a failed re-protect still leaves the user signed in for
            // this run.
            _session = session;
            _logger.LogInformation("Auto-login succeeded for {Email}, valid until {Expiry:u}",
                session.Email, session.Expiration);

            // A record that could not be encrypted was written as plain JSON.
            // This re-writes the record encrypted whenever it is read, so a
            // one-off failure self-heals on the next launch instead of leaving
            // the account readable on disk. A record that is already protected
            // is left unchanged.
            if (!UserSecret.IsProtected(raw))
            {
                _logger.LogInformation("Re-writing the saved sign-in encrypted for this Windows account");
                PersistToken(session);
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Auto-login failed");
            return false;
        }
    }

    public async Task<(bool ok, string? error)> LoginAsync(string email, string password)
    {
        try
        {
            // A new client per call, disposed when the call ends.
            using var http = new HttpClient { BaseAddress = new Uri(_serverBase) };
            var response = await http.PostAsJsonAsync("/api/auth/login", new { email, password });
            // The server's error body is passed back verbatim inside the message.
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                return (false, $"Login failed: {body}");
            }
            // Assigned before the null check, so a null body also clears any earlier session in
            // memory while the file keeps the old record.
            _session = await response.Content.ReadFromJsonAsync<UserSessionDto>();
            if (_session is null)
                return (false, "Empty response from server");
            // A save failure is only logged; the login still reports success.
            PersistToken(_session);
            _logger.LogInformation("Login successful for {Email}", email);
            return (true, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Login error");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Stored and persisted as given, with no expiry check.
    /// </summary>
    public void SetSession(UserSessionDto session)
    {
        _session = session;
        PersistToken(session);
    }

    public string ServerBase => _serverBase;

    public void Logout()
    {
        // Cleared before the delete, so the user is signed out in memory even if the delete fails;
        // a file left behind would be picked up by the next auto-login.
        _session = null;
        try
        {
            if (File.Exists(TokenFile))
                File.Delete(TokenFile);
        }
        catch { /* ignore */ }
        _logger.LogInformation("Logged out");
    }

    /// <summary>
    /// Fires after the server has refused a <em>stored</em> session.
    /// <see cref="InvalidateIfCurrent"/> drops the sign-in and clears the file, but
    /// the copy of that session the rest of the app already holds is left
    /// untouched rather than reaching into them - so without a signal they go on
    /// presenting it. Those report the refusal as exactly <em>"host not found"</em> -
    /// precisely what a host that really is offline would say - while nothing was
    /// wrong with the host at all.
    /// <para>Fired only for a <em>stored</em> session being rejected - the one kind
    /// of loss a holder cannot otherwise work out, because it fetched its copy
    /// itself and so still believes it to be valid. Not fired by <see cref="Logout"/>:
    /// the holder handed it over expecting exactly this.</para>
    /// </summary>
    public event Action? SessionRejected;

    /// <summary>
    /// Drops a stored session the server has refused - but only if it is
    /// <paramref name="rejectedToken"/> that is still stored.
    /// <para>A token is a JWT carrying its own expiry, so an install can present
    /// a token the client believes valid while the server no longer accepts it.
    /// Without this the client goes on saying "signed in" while hosts stay out of
    /// reach with exactly the error an offline host gives - "host not found".</para>
    /// <para>Gated on the token actually presented. A refusal is asynchronous,
    /// and the user may have signed in again in the meantime; a late refusal
    /// must not discard the session that just replaced it.</para>
    /// </summary>
    /// <returns>true when the token was the one stored and has been dropped</returns>
    public bool InvalidateIfCurrent(string? rejectedToken)
    {
        // A missing token never matches, so nothing is dropped.
        if (string.IsNullOrEmpty(rejectedToken))
            return false;
        // Also false when nothing is stored: a null token never equals a non-empty one.
        if (_session?.Token != rejectedToken)
            return false;

        _logger.LogWarning(
            "The server refused the saved sign-in for {Email} even though it does not expire until {Expiry:u}. "
            + "A token can stop being accepted without expiring - the server's signing key changed, this "
            + "account signed in elsewhere, or issued tokens were revoked - so it is being discarded "
            + "rather than presented again. Sharing continues on an anonymous token; signing in again "
            + "restores the account.",
            _session.Email, _session.Expiration);
        // Memory first, so a failed delete still ends this session.
        _session = null;
        try
        {
            if (File.Exists(TokenFile))
                File.Delete(TokenFile);
        }
        catch { /* already gone, or being read - either way the session itself is dropped */ }

        // After the local drop, so a holder that rebuilds its state on this signal
        // reads a session that is already gone.
        try { SessionRejected?.Invoke(); }
        // A throwing subscriber must not escape into the caller that reported the
        // refusal; the failure is noted and the drop still counts.
        catch (Exception ex) { Suppressed.Note("AuthService.SessionRejected", ex); }
        return true;
    }

    /// <summary>
    /// Failures are logged and swallowed; the in-memory session stays valid for this run.
    /// </summary>
    private void PersistToken(UserSessionDto session)
    {
        try
        {
            // TokenFile always has a directory part, so the result is not null.
            var dir = Path.GetDirectoryName(TokenFile)!;
            Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(session);
            // Encrypted for the current Windows account alone.
            File.WriteAllText(TokenFile, UserSecret.Protect(json, _logger, "the saved sign-in"));
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not save the sign-in to {Path} - it will not survive a restart", TokenFile); }
    }
}
