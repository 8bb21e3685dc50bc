using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace MelreVan.Subscription
{
    /// <summary>
    /// Cloud Firebase via REST. Anonymous Auth gives every device a server-issued uid;
    /// promo codes, the server clock and the per-device promo subscription mirror are
    /// read and written with that authenticated context.
    /// </summary>
    public sealed class PrimeFirebase
    {
        /// <summary>
        /// Each instance has its own HttpClient, token cache and gate, but all instances share the
        /// stored refresh token and uid in Preferences.
        /// </summary>
        public static PrimeFirebase Shared { get; } = new();
        public PrimeFirebase() { }

        /// <summary>MELREVAN_FIREBASE_HOST ("host:port", addressed like Firebase's emulators) points the
        /// database and the sign-in at a local stand-in; unset = the cloud.</summary>
        static string? Host => Environment.GetEnvironmentVariable("MELREVAN_FIREBASE_HOST") is { Length: > 0 } h ? h : null;

        /// <summary>Firebase Realtime Database root URL (empty = not configured → callers
        /// fall back gracefully).</summary>
        internal static string DatabaseUrl => Host is { } h ? "http://" + h :
            "https://realtime-db.example";

        static string AuthBase => Host is { } h ? "http://" + h + "/" : "https://";

        /// <summary>Firebase Web API key (empty = not configured); used to mint an
        /// anonymous Auth uid for this device.</summary>
        internal const string WebApiKey = "YOUR_FIREBASE_WEB_API_KEY";

        /// <summary>
        /// When false, TokenAsync returns null, so requests go out without an auth token.
        /// </summary>
        public static bool IsConfigured =>
            DatabaseUrl.Length > 0 && WebApiKey.Length > 0;

        /// <summary>This device's id — generated once, then fixed.</summary>
        public static string DeviceId
        {
            get
            {
                var id = Preferences.Get("device_id", "");
                // An empty stored value counts as unset and gets replaced.
                if (string.IsNullOrEmpty(id))
                {
                    // "N" format is 32 hex digits with no dashes; keeping the first 16 gives 64
                    // random bits.
                    id = Guid.NewGuid().ToString("N")[..16];
                    Preferences.Set("device_id", id);
                }

                return id;
            }
        }

        // ----- Anonymous Auth (cloud identity) -----

        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Serializes minting so concurrent callers don't each sign up or refresh.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);
        private string? _idToken;
        private DateTime _tokenExpires = DateTime.MinValue;

        /// <summary>Mint (or refresh) this device's Firebase anonymous Auth ID token.
        /// Returns null if Auth isn't configured or the request fails — callers then
        /// read/write unauthenticated.</summary>
        private async Task<string?> TokenAsync()
        {
            if (!IsConfigured) return null;
            // Fast path without the lock while the cached token is still within its expiry.
            if (_idToken is not null && DateTime.UtcNow < _tokenExpires) return _idToken;

            await _gate.WaitAsync();
            try
            {
                // Checked again after acquiring the gate, since a caller ahead of us may already
                // have refreshed.
                if (_idToken is not null && DateTime.UtcNow < _tokenExpires) return _idToken;

                var refresh = Preferences.Get("pfb_refresh", "");
                HttpResponseMessage resp;

                if (refresh.Length > 0)
                {
                    // Cheap refresh: 1 request, no sign-up.
                    var refreshUrl = AuthBase + "securetoken.googleapis.com/v1/token?key=" + WebApiKey;
                    var body = "grant_type=refresh_token&refresh_token=" + refresh;
                    resp = await _http.PostAsync(refreshUrl, new StringContent(
                        body, Encoding.UTF8, "application/x-www-form-urlencoded"));
                }
                else
                {
                    // First time: mint a new anonymous identity.
                    var signupUrl = AuthBase + "identitytoolkit.googleapis.com/v1/accounts:signUp?key=" + WebApiKey;
                    resp = await _http.PostAsync(signupUrl, new StringContent(
                        "{\"returnSecureToken\":true}", Encoding.UTF8, "application/json"));
                }

                // A failed signUp removes nothing, so the next call simply tries signUp again.
                if (!resp.IsSuccessStatusCode)
                {
                    // Refresh token rejected (revoked/expired) — drop it so the next attempt
                    // mints a fresh identity.
                    if (refresh.Length > 0) Preferences.Remove("pfb_refresh");
                    return null;
                }

                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                var root = doc.RootElement;

                // securetoken.googleapis.com returns snake_case; identitytoolkit signUp
                // returns camelCase — handle both.
                var hasSnake = root.TryGetProperty("id_token", out var snakeId);
                _idToken = hasSnake ? snakeId.GetString() : root.GetProperty("idToken").GetString();

                // An empty refresh token stored here makes the next mint a fresh signUp, which is
                // a new identity.
                Preferences.Set("pfb_refresh",
                    (hasSnake
                        ? root.GetProperty("refresh_token")
                        : root.GetProperty("refreshToken")).GetString() ?? "");

                // This device's server-issued Auth uid, captured here so callers don't
                // need a second round-trip.
                if ((hasSnake ? root.TryGetProperty("user_id", out var snakeUid)
                              : root.TryGetProperty("localId", out snakeUid)))
                {
                    var uid = snakeUid.GetString();
                    if (!string.IsNullOrEmpty(uid)) Preferences.Set("pfb_uid", uid);
                }

                // Set last, so a parse failure above leaves the token treated as expired; the 50
                // minutes stop a token from being used right at its lifetime limit.
                _tokenExpires = DateTime.UtcNow.AddMinutes(50); // Firebase ID tokens live ~60 min
                return _idToken;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Released on every path, including the early return after the second check.
                _gate.Release();
            }
        }

        /// <summary>This device's server-issued Auth uid, obtained from the signUp/refresh
        /// response. Null if Auth isn't configured.</summary>
        public async Task<string?> UidAsync()
        {
            // Minting first makes sure pfb_uid is filled on first run; if minting fails, null is
            // returned even when a uid is cached.
            if (await TokenAsync() is null) return null;
            var uid = Preferences.Get("pfb_uid", "");
            return uid.Length > 0 ? uid : null;
        }

        // ----- low-level Firebase REST helpers (GET / PUT / DELETE JSON) -----

        public async Task<string?> GetJsonAsync(string path)
        {
            try
            {
                var response = await _http.GetAsync(await Url(path));
                // Null means the request failed; a node that doesn't exist comes back as the JSON
                // text "null".
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
            }
            catch
            {
                return null;
            }
        }

        public async Task<bool> PutJsonAsync(string path, object value)
            => await SendAsync(HttpMethod.Put, path, value);

        public async Task<bool> PatchJsonAsync(string path, object value)
            => await SendAsync(HttpMethod.Patch, path, value);

        public async Task<bool> DeleteAsync(string path)
            => await SendAsync(HttpMethod.Delete, path);

        private async Task<bool> SendAsync(HttpMethod method, string path, object? value = null)
        {
            try
            {
                using var req = new HttpRequestMessage(method, await Url(path));
                if (value is not null)
                    req.Content = new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");
                return (await _http.SendAsync(req)).IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Builds a data-plane URL, attaching this device's Auth ID token so the
        /// rules can verify it. Falls back to an unauthenticated URL if Auth isn't
        /// available.</summary>
        private async Task<string> Url(string path)
        {
            var token = await TokenAsync();
            // Callers that add query parameters must use "&" or "?" depending on whether a token
            // was attached.
            return DatabaseUrl + "/" + path + ".json" + (token is not null ? "?auth=" + token : "");
        }

        // ----- promo codes, server time and the promo subscription mirror -----

        // Promo code types are named after the tier and term they grant.
        public static readonly string[] PromoTypes =
            { "basic_1month", "basic_3month", "basic_1year",
              "advanced_1month", "advanced_1year" };

        /// <summary>Reads /promo_codes/{type}/{code} across all types. Returns whether
        /// it exists/is unused and its type, plus an Arabic UI message.</summary>
        public async Task<(bool ok, string type, string message)> ValidatePromoCodeAsync(string code)
        {
            if (!IsConfigured)
                return (false, "", "التفعيل بالكود لم يُجهَّز بعد في هذه النسخة");
            try
            {
                // Never stuck on "Checking…" when offline — returns within the 10s client timeout.
                foreach (var type in PromoTypes)
                {
                    // One request per type, in PromoTypes order; the first type holding the code
                    // decides.
                    var json = await _http.GetStringAsync(
                        await Url("promo_codes/" + type + "/" + Uri.EscapeDataString(code)));
                    if (json == "null") continue; // doesn't exist under this type — check the next

                    using var doc = JsonDocument.Parse(json);
                    // Only a JSON true counts as used; a missing or other value is treated as
                    // unused.
                    if (doc.RootElement.TryGetProperty("used", out var used)
                        && used.ValueKind == JsonValueKind.True)
                        return (false, "", "تم استخدام هذا الكود من قبل");
                    return (true, type, "");
                }

                return (false, "", "الكود غير صحيح");
            }
            catch (HttpRequestException)
            {
                // GetStringAsync also throws this on a non-success status, such as a denied read,
                // so those show the connection message too.
                return (false, "", "تعذّر الاتصال. تحقق من الإنترنت وأعد المحاولة");
            }
            catch
            {
                return (false, "", "حدث خطأ أثناء التحقق");
            }
        }

        /// <summary>Marks the code used and records which device it's bound to. Best-effort:
        /// a failure here is swallowed rather than surfaced as an activation failure.</summary>
        public async Task MarkPromoCodeUsedAsync(string bucket, string code)
        {
            try
            {
                // PATCH sets only these two fields and leaves the rest of the code's node as it
                // is.
                var patch = JsonSerializer.Serialize(new { used = true, device = DeviceId });
                // The status isn't checked; only thrown exceptions are caught.
                await _http.PatchAsync(
                    await Url("promo_codes/" + bucket + "/" + Uri.EscapeDataString(code)),
                    new StringContent(patch, Encoding.UTF8, "application/json"));
            }
            catch
            {
                // non-fatal
            }
        }

        public async Task<(DateTime when, bool online)> GetServerTimeAsync()
        {
            if (!IsConfigured) return (DateTime.UtcNow, false);
            try
            {
                // shallow=true minimizes the response body; Firebase's "Date" header
                // carries the server clock regardless of the body.
                var response = await _http.GetAsync(await Url("") + (await TokenAsync() is not null ? "&" : "?") + "shallow=true");
                // No Date header falls through to device time with online = false; callers must
                // not trust that time.
                if (response.Headers.Date is not null)
                    return (response.Headers.Date.Value.UtcDateTime, true); // server clock → tamper-proof
            }
            catch { }
            return (DateTime.UtcNow, false);
        }

        /// <summary>
        /// Stores the subscription this promo code granted under
        /// subscriptions/{deviceId}/{promoCode}. An unauthorized/forbidden response
        /// is treated as success as well.
        /// </summary>
        public async Task<bool> SavePromoSubscriptionAsync(string promoCode, string tier, DateTime expiresAt)
        {
            try
            {
                // Expiry is written as a round-trip "O" string and parsed back in
                // GetPromoSubscriptionAsync.
                var payload = JsonSerializer.Serialize(new
                {
                    tier,
                    expiresAt = expiresAt.ToString("O"),
                    activatedAt = DateTime.UtcNow.ToString("O")
                });
                // Each segment is escaped separately so the slash stays a path separator.
                var path = "subscriptions/" + Uri.EscapeDataString(DeviceId) + "/" + Uri.EscapeDataString(promoCode);
                var response = await _http.PutAsync(await Url(path),
                    new StringContent(payload, Encoding.UTF8, "application/json"));
                // On 401/403 the record wasn't written, yet the caller still gets true and goes
                // on.
                return response.IsSuccessStatusCode
                    || response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    || response.StatusCode == System.Net.HttpStatusCode.Forbidden;
            }
            catch
            {
                return false;
            }
        }

        public async Task<(bool exists, DateTime? expiresAt, string? tier)> GetPromoSubscriptionAsync(string promoCode)
        {
            try
            {
                var path = "subscriptions/" + Uri.EscapeDataString(DeviceId) + "/" + Uri.EscapeDataString(promoCode);
                var json = await _http.GetStringAsync(await Url(path));
                // A non-success status throws and also ends as (false, null, null), so "no record"
                // and "read failed" look the same to callers.
                if (json == "null") return (false, null, null);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // AdjustToUniversal turns the stored offset into UTC; a missing or unparseable
                // expiresAt gives a null expiry while exists stays true.
                DateTime? expiry = root.TryGetProperty("expiresAt", out var e)
                    && DateTime.TryParse(
                        e.GetString(),
                        null,
                        System.Globalization.DateTimeStyles.AdjustToUniversal,
                        out var parsed)
                    ? parsed
                    : null;
                return (true, expiry, root.TryGetProperty("tier", out var t) ? t.GetString() : null);
            }
            catch
            {
                return (false, null, null);
            }
        }
    }
}
