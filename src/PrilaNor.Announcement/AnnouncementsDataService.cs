/*
 * Exposes HTTP handlers that list, read, create, replace, partially update and delete
 * announcements, each stored as one announcement row plus child data-reference and condition rows
 * keyed by AnnouncementId. Each handler opens its own connection from the configuration service,
 * disposes it when the method returns, and answers with JSON through GlobalWebServer. Any
 * exception becomes a 500 plain-text reply carrying the exception message. Successful writes raise
 * the matching created, changed or deleted event after the database work and before the response
 * is sent, so subscribers only hear about saved changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using EmbedIO;
using LinqToDB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrilaNor.Announcement.Model;
using PrilaNor.Configuration;
using PrilaNor.Helper;
using PrilaNor.Web;

namespace PrilaNor.Announcement
{
    /// <summary>
    /// Handlers share the signature (context, route parameters) and keep no per-request state in
    /// fields; only the connection source and the three events are shared.
    /// </summary>
    public class AnnouncementsDataService
    {
        /// <summary>
        /// Source of database connections; every handler calls CreateConnection on it and owns the
        /// result for the rest of that request.
        /// </summary>
        private readonly ConfigurationDataService _configurationDataService;
        public object OnAnnouncementUpdated { get; internal set; }

        /// <summary>
        /// Created and changed carry the saved model, with its final Id already set; deleted
        /// carries only the removed Id.
        /// </summary>
        public readonly BehaviorEvent<AnnouncementModel> OnAnnouncementChanged = new BehaviorEvent<AnnouncementModel>();
        public readonly BehaviorEvent<AnnouncementModel> OnAnnouncementCreated = new BehaviorEvent<AnnouncementModel>();
        public readonly BehaviorEvent<int> OnAnnouncementDeleted = new BehaviorEvent<int>();

        public AnnouncementsDataService(ConfigurationDataService configurationDataService)
        {
            _configurationDataService = configurationDataService;
        }

        /// <summary>
        /// The route parameters are ignored, and every announcement is returned in one JSON array.
        /// </summary>
        public async Task GetAllHandler(IHttpContext ctx, Dictionary<string, string> _)
        {
            try
            {
                using var db = _configurationDataService.CreateConnection();
                // LoadWith pulls DataRefs and Conditions in the same query, so each item in the
                // reply already holds its child lists.
                var announcements = db.GetTable<AnnouncementModel>()
                    .LoadWith(a => a.DataRefs)
                    .LoadWith(a => a.Conditions)
                    .ToList();

                await GlobalWebServer.Json(ctx, announcements);
            }
            catch (Exception ex)
            {
                // The status is set before the body is sent, since it cannot change once the
                // response has started.
                ctx.Response.StatusCode = 500;
                await ctx.SendStringAsync("Error retrieving announcements: " + ex.Message, "text/plain", Encoding.UTF8);
            }
        }

        /// <summary>
        /// Returns one announcement with its child lists, answering 400 for a bad id and 404 when
        /// no row matches.
        /// </summary>
        public async Task GetAnnouncementHandler(IHttpContext ctx, Dictionary<string, string> parameters)
        {
            try
            {
                // A missing key, non-numeric text or a value of zero or below all give 400; for
                // example "abc", "0" and "-3" fail, while "12" goes on to the query.
                if (!parameters.TryGetValue("id", out var idStr) || !int.TryParse(idStr, out var id) || id <= 0)
                {
                    ctx.Response.StatusCode = 400;
                    await ctx.SendStringAsync("Missing or invalid ID in route", "text/plain", Encoding.UTF8);
                    return;
                }

                using var db = _configurationDataService.CreateConnection();
                var announcement = db.GetTable<AnnouncementModel>()
                    .LoadWith(a => a.DataRefs)
                    .LoadWith(a => a.Conditions)
                    .FirstOrDefault(a => a.Id == id);

                if (announcement == null)
                {
                    ctx.Response.StatusCode = 404;
                    await ctx.SendStringAsync("Announcement not found", "text/plain", Encoding.UTF8);
                    return;
                }

                await GlobalWebServer.Json(ctx, announcement);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                await ctx.SendStringAsync("Error retrieving announcement: " + ex.Message, "text/plain", Encoding.UTF8);
            }
        }

        /// <summary>
        /// Saves a whole announcement: an Id of 0 inserts a new row, and any other Id overwrites
        /// the existing row and rebuilds its child rows from the body.
        /// </summary>
        public async Task PostHandler(IHttpContext ctx, Dictionary<string, string> _)
        {
            try
            {
                var announcement = await GlobalWebServer.ReadJsonBodyAsync<AnnouncementModel>(ctx);
                if (announcement == null)
                {
                    ctx.Response.StatusCode = 400;
                    await ctx.SendStringAsync("Invalid announcement data", "text/plain", Encoding.UTF8);
                    return;
                }

                using var db = _configurationDataService.CreateConnection();
                // The Id sent by the client decides the path, so a client that wants a new record
                // must send 0 or leave Id out.
                bool created = announcement.Id == 0;

                if (created)
                {
                    // The identity generated by the database is written back onto the model so
                    // that the child rows below and the JSON reply use it.
                    announcement.Id = await db.InsertWithInt32IdentityAsync(announcement);
                }
                else
                {
                    await db.UpdateAsync(announcement);
                    // Old children are removed before the new ones are inserted, so the saved set
                    // is exactly the one in the body; a null list therefore clears that kind of
                    // child.
                    await db.GetTable<AnnouncementDataModel>().Where(x => x.AnnouncementId == announcement.Id).DeleteAsync();
                    await db.GetTable<AnnuncementConditionModel>().Where(x => x.AnnouncementId == announcement.Id).DeleteAsync();
                }

                // Each child is stamped with the parent Id before insert, so Ids the client sent
                // on the child are overwritten.
                if (announcement.DataRefs != null)
                {
                    foreach (var d in announcement.DataRefs)
                    {
                        d.AnnouncementId = announcement.Id;
                        await db.InsertAsync(d);
                    }
                }

                if (announcement.Conditions != null)
                {
                    foreach (var c in announcement.Conditions)
                    {
                        c.AnnouncementId = announcement.Id;
                        await db.InsertAsync(c);
                    }
                }

                (created ? OnAnnouncementCreated : OnAnnouncementChanged)?.Emit(announcement);
                // The reply echoes the saved model, which now carries the Id assigned on insert.
                await GlobalWebServer.Json(ctx, announcement);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                await ctx.SendStringAsync("Error saving announcement: " + ex.Message, "text/plain", Encoding.UTF8);
            }
        }

        /// <summary>
        /// Merges only the fields present in the body onto the stored row, leaving other columns as
        /// they are.
        /// </summary>
        public async Task PatchHandler(IHttpContext ctx, Dictionary<string, string> parameters)
        {
            try
            {
                var body = await GlobalWebServer.ReadJsonBodyAsync<JObject>(ctx);
                var patch = body?.ToObject<AnnouncementModel>();
                // The body must have a non-zero Id, and the route must have a numeric id; a
                // missing "id" key makes the indexer throw, which ends in the 500 branch.
                if (patch == null || patch.Id == 0 || !int.TryParse(parameters["id"], out var id))
                {
                    ctx.Response.StatusCode = 400;
                    await ctx.SendStringAsync("Missing or invalid Id for update", "text/plain", Encoding.UTF8);
                    return;
                }

                using var db = _configurationDataService.CreateConnection();
                // The stored row is read without LoadWith, so child lists come only from what the
                // body fills in.
                var existing = db.GetTable<AnnouncementModel>().FirstOrDefault(x => x.Id == id);
                if (existing == null)
                {
                    ctx.Response.StatusCode = 404;
                    await ctx.SendStringAsync("Announcement not found", "text/plain", Encoding.UTF8);
                    return;
                }

                // PopulateObject copies the body's JSON properties over the loaded values, so the
                // update writes the stored values plus the changes.
                JsonConvert.PopulateObject(body.ToString(), existing);
                // The route id wins over the body's Id; a call to /7 with Id 3 in the body still
                // updates row 7.
                existing.Id = id;
                patch = existing;
                await db.UpdateAsync(patch);

                // Unlike the full save, a null list leaves the existing children untouched; only a
                // supplied list, even an empty one, replaces them.
                if (patch.DataRefs != null)
                {
                    await db.GetTable<AnnouncementDataModel>().Where(x => x.AnnouncementId == patch.Id).DeleteAsync();
                    foreach (var d in patch.DataRefs)
                    {
                        d.AnnouncementId = patch.Id;
                        await db.InsertAsync(d);
                    }
                }

                if (patch.Conditions != null)
                {
                    await db.GetTable<AnnuncementConditionModel>().Where(x => x.AnnouncementId == patch.Id).DeleteAsync();
                    foreach (var c in patch.Conditions)
                    {
                        c.AnnouncementId = patch.Id;
                        await db.InsertAsync(c);
                    }
                }

                OnAnnouncementChanged?.Emit(patch);
                await GlobalWebServer.Json(ctx, patch);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                await ctx.SendStringAsync("Error updating announcement: " + ex.Message, "text/plain", Encoding.UTF8);
            }
        }

        /// <summary>
        /// Removes an announcement and all its children, with separate 400 replies for a missing id
        /// and a badly formed one.
        /// </summary>
        public async Task DeleteHandler(IHttpContext ctx, Dictionary<string, string> parameters)
        {
            try
            {
                if (!parameters.TryGetValue("id", out var idStr))
                {
                    ctx.Response.StatusCode = 400;
                    await ctx.SendStringAsync("Missing ID in route", "text/plain", Encoding.UTF8);
                    return;
                }

                if (!int.TryParse(idStr, out var id) || id <= 0)
                {
                    ctx.Response.StatusCode = 400;
                    await ctx.SendStringAsync("Invalid ID format", "text/plain", Encoding.UTF8);
                    return;
                }

                using var db = _configurationDataService.CreateConnection();
                // Existence is checked first so that an unknown id returns 404 instead of a silent
                // success.
                var existing = db.GetTable<AnnouncementModel>().FirstOrDefault(x => x.Id == id);
                if (existing == null)
                {
                    ctx.Response.StatusCode = 404;
                    await ctx.SendStringAsync("Announcement not found", "text/plain", Encoding.UTF8);
                    return;
                }

                // Children go first and the parent last, so no data or condition row is left
                // pointing at a removed announcement.
                await db.GetTable<AnnouncementDataModel>().Where(x => x.AnnouncementId == id).DeleteAsync();
                await db.GetTable<AnnuncementConditionModel>().Where(x => x.AnnouncementId == id).DeleteAsync();
                await db.GetTable<AnnouncementModel>().Where(x => x.Id == id).DeleteAsync();

                // Subscribers receive only the Id because the row no longer exists.
                OnAnnouncementDeleted?.Emit(id);
                await GlobalWebServer.Json(ctx, new { status = "deleted" });
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                await ctx.SendStringAsync("Error deleting announcement: " + ex.Message, "text/plain", Encoding.UTF8);
            }
        }
    }
}
