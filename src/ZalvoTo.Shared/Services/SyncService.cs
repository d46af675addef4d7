/*
 * Copies a board's locally stored embeddings to a Supabase table when cloud storage is enabled by
 * configuration and a client was supplied. SyncVectorsAsync checks that, then resolves the
 * signed-in user's Guid from the NameIdentifier claim, loads the board's vectors from the local
 * database, converts each blob to a bracketed number list and upserts the rows. Every outcome,
 * failures included, comes back as a status string rather than an exception. The same file holds a
 * static helper that saves and loads SystemSettings as JSON in a fixed file under the user's
 * Documents folder.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.IO;
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Services;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Models.Supabase;
using Supabase;
using Microsoft.Extensions.Configuration;
using Supabase.Gotrue;
using Supabase.Postgrest.Interfaces;

namespace ZalvoTo.Shared.Services
{
    public class SyncService
    {
        private readonly IDatabaseService _localDb;
        private readonly Supabase.Client _supabaseClient;
        private readonly AuthenticationStateProvider _authProvider;
        private readonly bool _cloudProjectStorageEnabled;

        /// <summary>
        /// Both the Supabase client and the configuration are optional; without configuration, the
        /// policy receives two null values.
        /// </summary>
        public SyncService(IDatabaseService localDb, AuthenticationStateProvider authProvider, Supabase.Client supabaseClient = null, IConfiguration configuration = null)
        {
            _localDb = localDb;
            _authProvider = authProvider;
            _supabaseClient = supabaseClient;
            _cloudProjectStorageEnabled = ProjectCloudStoragePolicy.IsEnabled(
                configuration?["ProjectStorage:Mode"],
                configuration?["ProjectStorage:CloudProjectsEnabled"]);
        }

        /// <summary>
        /// True only when the policy allows cloud storage and a client exists; SyncVectorsAsync
        /// repeats this check itself.
        /// </summary>
        public bool IsCloudEnabled => _cloudProjectStorageEnabled && _supabaseClient != null;

        public async Task<string> SyncVectorsAsync(Guid boardId)
        {
            if (!_cloudProjectStorageEnabled || _supabaseClient == null) return "Local Mode: Sync is disabled.";

            try
            {
                // 1. Get Current User
                var authState = await _authProvider.GetAuthenticationStateAsync();
                var user = authState.User;
                if (user.Identity?.IsAuthenticated != true) return "Login required for sync.";

                var sub = user.FindFirst(ClaimTypes.NameIdentifier)?.Value;
                // The cloud rows need a Guid owner, so a missing or non-Guid claim stops the sync
                // before any local read.
                if (!Guid.TryParse(sub, out var userId)) return "Invalid User ID.";

                // 2. Get Local Vectors
                var localVectors = await _localDb.GetVectorsByBoardAsync(boardId);
                if (!localVectors.Any()) return "No local vectors to sync.";

                // 3. Transform for Cloud
                var cloudVectors = localVectors.Select(v => new ProjectEmbedding
                {
                    Id = v.Id,
                    UserId = userId,
                    BoardId = boardId,
                    Content = v.Content,
                    Embedding = VectorToString(v.EmbeddingBlob)
                }).ToList();

                // 4. Upload to Supabase
                await _supabaseClient.From<ProjectEmbedding>().Upsert(cloudVectors);

                return $"Successfully synced {cloudVectors.Count} vectors to Cloud.";
            }
            catch (Exception ex)
            {
                // Any exception, from auth, the local read, conversion or upload, becomes this
                // message.
                return $"Sync failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Reads the blob's bytes as 4-byte floats in the machine's native layout; for example, an
        /// 8-byte blob gives two floats and text like "[0.5,1.25]".
        /// </summary>
        private string VectorToString(byte[] blob)
        {
            // A null or empty blob becomes an empty list, "[]", instead of failing.
            if (blob == null || blob.Length == 0) return "[]";
            var floats = new float[blob.Length / 4];
            Buffer.BlockCopy(blob, 0, floats, 0, blob.Length);
            // InvariantCulture keeps "." as the decimal separator, so a comma-decimal locale
            // cannot break the comma-separated list.
            return "[" + string.Join(",", floats.Select(f => f.ToString(CultureInfo.InvariantCulture))) + "]";
        }
    }

    internal static class SystemSettingsFileStore
    {
        private const string FileName = "SystemSettings.json";

        public static string GetDefaultPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "ZalvoTo",
                "Workspace",
                FileName);
        }

        public static bool TrySave(SystemSettings settings)
        {
            try
            {
                var path = GetDefaultPath();
                var directory = Path.GetDirectoryName(path);
                // CreateDirectory also creates missing parent folders and does nothing if the
                // folder already exists.
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var json = JsonSerializer.Serialize(settings);
                // Overwrites any earlier settings file entirely.
                File.WriteAllText(path, json);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the file exists and holds a non-null object; on false, settings
        /// is always null.
        /// </summary>
        public static bool TryLoad(out SystemSettings? settings)
        {
            settings = null;

            try
            {
                var path = GetDefaultPath();
                if (!File.Exists(path))
                {
                    return false;
                }

                var json = File.ReadAllText(path);
                settings = JsonSerializer.Deserialize<SystemSettings>(json);
                // A file containing the JSON literal null deserializes to null and is reported as
                // a failed load.
                return settings is not null;
            }
            catch
            {
                settings = null;
                return false;
            }
        }
    }
}
